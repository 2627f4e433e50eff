/*
 * Turns advice messages into the summaries attached to a submission, then checks a user's
 * confirmations before the submission is applied. ApplyMessages counts priority links and builds
 * summary texts from specific message codes. Validate reads the messages ApplyMessages attached,
 * compares the typed confirmations with the expected ones, and decides whether remaining errors
 * need an acknowledgement.
 */
namespace Advisor
{
    [global::Annotations.ByteTag(1)]
    [global::Annotations.Bytes(0)]
    public static class ValidationRules
    {
        public static global::App.Accounts.Submission ApplyMessages(global::App.Accounts.Submission submission, global::System.Collections.Generic.IReadOnlyList<global::Models.ValidationMessage> messages)
        {
            // Codes are collected once, so the rule lookups below do not depend on how often a
            // code occurs.
            global::System.Collections.Generic.HashSet<string> codes = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal);
            foreach (global::Models.ValidationMessage message in messages)
            {
                codes.Add(message.Code);
            }
            int mandatoryCount = 0, optionalCount = 0;
            global::System.Collections.Generic.List<string> findings;
            // Only priority links count: Disable owners are mandatory and Expire owners optional,
            // and other owners are ignored.
            foreach (global::App.Accounts.Dossier item in submission.Links())
            {
                if (item.IsPriority())
                {
                    if (item.Owner() == global::Access.JobType.Disable)
                    {
                        mandatoryCount++;
                    }
                    else if (item.Owner() == global::Access.JobType.Expire)
                    {
                        optionalCount++;
                    }
                }
            }
            // Linked submissions get the messages but no summaries.
            if (submission.Status() == global::Access.ItemType.Linked)
            {
                return submission.WithAttachments(messages, null, null);
            }
            findings = new global::System.Collections.Generic.List<string>();
            if (mandatoryCount > 0)
            {
                // The mandatory count is reported only when one of the three mandatory rule codes
                // is present. For example, 2 Disable-owned priority links plus a MandatoryRule2
                // message give one finding showing 2.
                if (global::Advisor.TextUtilities.ContainsItem(codes, global::Resources.Messages.MandatoryRule1()) || global::Advisor.TextUtilities.ContainsItem(codes, global::Resources.Messages.MandatoryRule2()) || global::Advisor.TextUtilities.ContainsItem(codes, global::Resources.Messages.MandatoryRule3()))
                {
                    findings.Add(global::App.Commands.Localizer.Format(global::Resources.Messages.MandatoryCountFormat(), new object[]
                    {
                mandatoryCount.ToString(global::System.Globalization.CultureInfo.InvariantCulture)
                    }));
                }
            }
            // Each CountRule or LimitRule message adds its own finding, in message order, with its
            // detail number; a message without details shows 0.
            foreach (global::Models.ValidationMessage message in messages)
            {
                int count;
                if (global::System.String.Equals(message.Code, global::Resources.Messages.CountRule(), global::System.StringComparison.Ordinal))
                {
                    count = message.Details?.GetInt(global::Resources.Messages.CountDetailKey(), 0) ?? 0;
                    findings.Add(global::App.Commands.Localizer.Format(global::Resources.Messages.CountRuleFormat(), new object[] { count.ToString(global::System.Globalization.CultureInfo.InvariantCulture) }));
                }
                else if (global::System.String.Equals(message.Code, global::Resources.Messages.LimitRule(), global::System.StringComparison.Ordinal))
                {
                    count = message.Details?.GetInt(global::Resources.Messages.LimitDetailKey(), 0) ?? 0;
                    findings.Add(global::App.Commands.Localizer.Format(global::Resources.Messages.LimitRuleFormat(), new object[] { count.ToString(global::System.Globalization.CultureInfo.InvariantCulture) }));
                }
            }
            // Findings are joined with the translated separator. The summary is null when there
            // are none, and the optional summary is null when no Expire link counted.
            string summary = (findings.Count > 0) ? string.Join(global::App.Commands.Localizer.Translate(global::Resources.Messages.MessageSeparator()), findings.ToArray()) : null;
            string optionalSummary = (optionalCount > 0) ? global::App.Commands.Localizer.Format(global::Resources.Messages.OptionalCountFormat(), new object[]
            {
                optionalCount.ToString(global::System.Globalization.CultureInfo.InvariantCulture)
            }) : null;
            return submission.WithAttachments(messages, summary, optionalSummary);
        }
        public static global::ActiveDirectorySync.ConstraintList Validate(global::App.Accounts.Submission submission, [global::Annotations.Bytes(2)] string saisie, [global::Annotations.Bytes(2)] string saisieSuppression, bool acknowledged)
        {
            global::System.Collections.Generic.List<global::ActiveDirectorySync.ExpectedValueAssertion> assertions = new global::System.Collections.Generic.List<global::ActiveDirectorySync.ExpectedValueAssertion>();
            // A missing expected confirmation is treated as empty, which switches its check off.
            string expected = (submission.ExpectedConfirmation ?? global::Resources.Messages.Empty());
            string expectedDeletion = (submission.DeletionConfirmation ?? global::Resources.Messages.Empty());
            string[][] checks = new string[][]
            {
                new string[] { global::Resources.Messages.ConfirmationField(), expected, (saisie ?? global::Resources.Messages.Empty()) },
                new string[] { global::Resources.Messages.DeletionConfirmationField(), expectedDeletion, (saisieSuppression ?? global::Resources.Messages.Empty()) }
            };
            foreach (string[] check in checks)
            {
                // A mismatch is reported together with the expected text, and a null input is
                // compared as an empty string.
                if (check[1].Length != 0 && !global::App.Commands.TextNormalizer.AreSameName(check[2], check[1]))
                {
                    assertions.Add(new global::ActiveDirectorySync.ExpectedValueAssertion(check[0], check[1], global::App.Commands.Localizer.Format(global::Resources.Messages.ConfirmationMismatchFormat(), new object[] { check[1] })));
                }
            }
            // problemCount counts errors and warnings, and blocked is set by any error that no
            // expected confirmation covers.
            bool blocked = false;
            int problemCount = 0;
            foreach (global::Models.ValidationMessage message in submission.Attachments())
            {
                if (message.Severity == global::Access.MessageSeverity.Error || message.Severity == global::Access.MessageSeverity.Warning)
                {
                    problemCount++;
                }
                if (message.Severity == global::Access.MessageSeverity.Error)
                {
                    bool confirmable = false;
                    foreach (string ruleId in global::Advisor.AdviceBuilder.RuleIds)
                    {
                        if (global::System.String.Equals(ruleId, message.Code, global::System.StringComparison.Ordinal))
                        {
                            confirmable = true;
                        }
                    }
                    // An error is covered when its code is one of AdviceBuilder.RuleIds and a
                    // confirmation is expected, or when it is the deletion rule and a deletion
                    // confirmation is expected. Covering only needs an expectation; whether the
                    // typed text matched is reported by the checks above.
                    if (!confirmable || expected.Length <= 0)
                    {
                        if (!global::System.String.Equals(message.Code, global::Resources.Messages.DeletionRule(), global::System.StringComparison.Ordinal) || expectedDeletion.Length <= 0)
                        {
                            blocked = true;
                        }
                    }
                }
            }
            // For linked submissions, any error or warning blocks.
            if (submission.Status() == global::Access.ItemType.Linked && problemCount > 0)
            {
                blocked = true;
            }
            // A block becomes an assertion only without acknowledgement, and that assertion
            // carries no expected value.
            if (blocked && !acknowledged)
            {
                assertions.Add(new global::ActiveDirectorySync.ExpectedValueAssertion(global::Resources.Messages.AcknowledgementField(), null, global::App.Commands.Localizer.Translate(global::Resources.Messages.AcknowledgementRequired())));
            }
            // The list is valid exactly when no assertion was added.
            return new global::ActiveDirectorySync.ConstraintList(assertions.Count == 0, assertions);
        }
    }
}
