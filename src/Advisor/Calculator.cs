/*
 * Turns pupil documents and a directory snapshot into a Submission in one of three ways: fresh
 * from a catalog, from an existing plan id, or by recalculating a stored submission with a
 * caller's rule profile. Each way validates the dossier, settings and record, builds a PlanBuilder
 * and ends in Finish, which builds the submission, runs AdviceBuilder and applies
 * ValidationRules.ApplyMessages. The catalog and recalculation ways turn the builder's first note
 * into a ServiceException instead of a result. Adjustments travel as CookieData: ToCookieData
 * copies a profile's keys as given, while PrepareState starts from the submission's stored options
 * and re-keys the profile's link identifiers to source labels from DescribeSource.
 */
namespace Advisor
{
    [global::Annotations.ByteTag(1)]
    [global::Annotations.Bytes(0)]
    public static class Calculator
    {
        public const int DefaultLimit = 60;
        public static global::App.Accounts.Submission Compute(global::System.Collections.Generic.IReadOnlyList<global::Models.Document2> eleves, global::App.Accounts.Catalog catalog, global::Models.Dossier dossier, global::Models.RootSettings settings, global::Access.PlanMode mode, [global::Annotations.Bytes(2)] global::Models.RuleProfile ajustements, global::Models.DocumentRecord record)
        {
            // ToCookieData turns a null profile into an empty CookieData, so the overload below
            // still receives options.
            return Compute(eleves, catalog, dossier, settings, mode, ToCookieData(ajustements), record);
        }
        public static global::App.Accounts.Submission Compute(global::System.Collections.Generic.IReadOnlyList<global::Models.Document2> eleves, global::App.Accounts.Catalog catalog, global::Models.Dossier dossier, global::Models.RootSettings settings, global::Access.PlanMode mode, [global::Annotations.Bytes(2)] global::Advisor.CookieData ajustements, global::Models.DocumentRecord record)
        {
            // Arguments are checked before the catalog, so a missing dossier, settings or record
            // is reported ahead of a missing catalog.
            ValidateArguments(dossier, settings, record);
            if ((object)catalog == null)
            {
                throw new global::System.ArgumentNullException(global::Resources.Messages.CatalogArgument());
            }
            // A null adjustments value is replaced by an empty CookieData, so PlanBuilder always
            // receives options.
            global::Advisor.PlanBuilder builder = global::Advisor.PlanBuilder.Create(eleves, catalog, dossier, settings, mode, ajustements ?? new global::Advisor.CookieData(), record);
            // Only the first note is reported. Its Key and Alias go into the details, and its
            // Value and Comment fill the same argument slots that Recalculate fills with a code
            // and a translated message.
            if (builder.notes.Count > 0)
            {
                global::Advisor.NameBundle note = builder.notes[0];
                global::Core.DataBag details = new global::Core.DataBag();
                details[global::Resources.Messages.KeyField()] = note.Key;
                details[global::Resources.Messages.AliasField()] = note.Alias;
                throw new global::Core.ServiceException(note.Value, note.Comment, 200, details);
            }
            return Finish(builder, dossier, settings, record);
        }
        public static global::App.Accounts.Submission Compute(string planId, global::Models.Dossier dossier, global::Models.RootSettings settings, global::Models.DocumentRecord record)
        {
            ValidateArguments(dossier, settings, record);
            // Rebuilds from a plan id with empty options; unlike the catalog way, builder notes
            // are not turned into an exception here.
            return Finish(global::Advisor.PlanBuilder.CreateFromPlanId(planId, dossier, settings, record, new global::Advisor.CookieData()), dossier, settings, record);
        }
        public static global::App.Accounts.Submission Recalculate(global::App.Accounts.Submission submission, global::Models.RuleProfile profile, global::System.Collections.Generic.IReadOnlyList<global::Models.Document2> eleves, global::Models.Dossier dossier, global::Models.RootSettings settings, global::Models.DocumentRecord record)
        {
            // A missing submission is reported as a ServiceException with a translated message,
            // before the other arguments are checked.
            if ((object)submission == null)
            {
                throw new global::Core.ServiceException(global::Resources.Messages.MissingSubmissionCode(), global::App.Commands.Localizer.Translate(global::Resources.Messages.MissingSubmissionMessage()), 200, null);
            }
            ValidateArguments(dossier, settings, record);
            // PrepareState merges the profile into the submission's stored options and can itself
            // throw InvalidAdjustment for unknown or duplicate entries.
            global::Advisor.Calculator.CalculationState state = PrepareState(submission, profile);
            // The new record keeps the caller's record fields but takes the submission's
            // reference, creation time and version plus one, so a submission at version 3 yields a
            // record at version 4. Source and FileFingerprint fall back to the submission's parent
            // and fingerprint only when the caller gave none and the submission's status is the
            // default ItemType.
            global::Models.DocumentRecord nextRecord = new global::Models.DocumentRecord(submission.Reference(), submission.Version() + 1, record.Kind(), record.Code(), record.Label(), record.Hash(), record.Period(), record.Index(), record.IsActive(), record.IsHidden(), record.Retires, record.Source ?? (submission.Status() == default(global::Access.ItemType) ? submission.Parent() : null), record.FileFingerprint ?? (submission.Status() == default(global::Access.ItemType) ? submission.FileFingerprint : null), new global::System.Nullable<global::System.DateTimeOffset>(submission.CreatedAt()), record.EndDate());
            global::Advisor.PlanBuilder builder;
            // A linked submission is rebuilt from the plan id held in its parent's Comment; any
            // other status rebuilds a catalog from the current pupils.
            if (submission.Status() == global::Access.ItemType.Linked)
            {
                builder = global::Advisor.PlanBuilder.CreateFromPlanId(submission.Parent().Comment(), dossier, settings, nextRecord, state.Options);
            }
            else
            {
                // The catalog is built with state Invalid when the new record is active, and Valid
                // otherwise.
                global::App.Accounts.Catalog catalog = global::Advisor.RuleHelper.BuildCatalog(eleves, dossier, settings, nextRecord.IsActive() ? global::Advisor.ValidationState.Invalid : global::Advisor.ValidationState.Valid);
                // The mode is looked up from the option path, which PrepareState fills from the
                // profile's culture or, when the path is empty, from the submission's level; a
                // path with no matching code gives the default PlanMode.
                global::Access.PlanMode mode = (global::Access.EnumLabels.LabelsForLowerH.FindCode(state.Options.GetPath()) ?? default(global::Access.PlanMode));
                builder = global::Advisor.PlanBuilder.Create(eleves, catalog, dossier, settings, mode, state.Options, nextRecord);
            }
            if (builder.notes.Count > 0)
            {
                global::Advisor.NameBundle note = builder.notes[0];
                string view = null;
                string found;
                // Here the note's key is a source label. NameMap gives back the identifier the
                // caller used for it; failing that, MessagePairs are searched by label and the
                // last matching pair's identifier is kept. If neither matches, the name detail
                // stays null.
                if (state.NameMap.TryGetValue(note.Key, out found))
                    view = found;
                else
                {
                    foreach (global::System.Collections.Generic.KeyValuePair<string, string> pair in state.MessagePairs)
                    {
                        if (global::System.String.Equals(pair.Value, note.Key, global::System.StringComparison.Ordinal))
                        {
                            view = pair.Key;
                        }
                    }
                }
                global::Core.DataBag details = new global::Core.DataBag();
                details[global::Resources.Messages.NameField()] = view;
                details[global::Resources.Messages.AliasField()] = note.Alias;
                throw new global::Core.ServiceException(note.Value, note.Comment, 200, details);
            }
            // Finish receives the rebuilt record, whose end date is the caller's, so the result
            // date follows the same rule as in Compute.
            return Finish(builder, dossier, settings, nextRecord);
        }
        /// <summary>
        /// Throws ArgumentNullException for the first missing argument in the order dossier,
        /// settings, record, then ArgumentException when the record's name is null or empty.
        /// </summary>
        private static void ValidateArguments(global::Models.Dossier dossier, global::Models.RootSettings settings, global::Models.DocumentRecord record)
        {
            if ((object)dossier == null)
            {
                throw new global::System.ArgumentNullException(global::Resources.Messages.DossierArgument());
            }
            if ((object)settings == null)
            {
                throw new global::System.ArgumentNullException(global::Resources.Messages.SettingsArgument());
            }
            if ((object)record == null)
            {
                throw new global::System.ArgumentNullException(global::Resources.Messages.RecordArgument());
            }
            if (global::System.String.IsNullOrEmpty(record.Name()))
            {
                throw new global::System.ArgumentException(global::Resources.Messages.RecordNameRequired(), global::Resources.Messages.RecordArgument());
            }
        }
        /// <summary>
        /// Uses the record's end date when it has one, else the dossier's date. It builds the
        /// submission for that date, builds advice against the submission's parent with no user
        /// account, and returns the submission with those messages and their summaries applied.
        /// </summary>
        private static global::App.Accounts.Submission Finish(global::Advisor.PlanBuilder builder, global::Models.Dossier dossier, global::Models.RootSettings settings, global::Models.DocumentRecord record)
        {
            global::System.DateTimeOffset date;
            global::App.Accounts.Submission submission;
            global::System.Collections.Generic.IReadOnlyList<global::Models.ValidationMessage> messages;
            global::System.Nullable<global::System.DateTimeOffset> endDate = record.EndDate();
            date = (endDate.HasValue ? endDate.GetValueOrDefault() : dossier.Date());
            submission = builder.BuildResult(date);
            messages = global::Advisor.AdviceBuilder.BuildAdvice(submission, dossier, submission.Parent(), settings, (global::Models.UserAccount)null, date);
            return global::Advisor.ValidationRules.ApplyMessages(submission, messages);
        }
        /// <summary>
        /// Copies a rule profile into fresh options using the profile's keys exactly as given; a
        /// null profile yields empty options.
        /// </summary>
        private static global::Advisor.CookieData ToCookieData([global::Annotations.Bytes(2)] global::Models.RuleProfile profile)
        {
            global::Advisor.CookieData data = new global::Advisor.CookieData();
            if ((object)profile == null)
            {
                return data;
            }
            foreach (string key in profile.AllowedCharacters)
            {
                data.GetFlags()[key] = false;
            }
            // Required keys are written after allowed ones, so a key present in both lists ends up
            // flagged true.
            foreach (string key in profile.RequiredCharacters)
            {
                data.GetFlags()[key] = true;
            }
            // Metadata texts are stored trimmed; non-string values and texts that are empty after
            // trimming are skipped.
            foreach (global::System.Collections.Generic.KeyValuePair<string, object> entry in profile.Metadata)
            {
                if (entry.Value is string text && text.Trim().Length > 0)
                {
                    data.GetTexts()[entry.Key] = text.Trim();
                }
            }
            // Extensions keep any non-empty string untrimmed, so a value made only of spaces is
            // kept here, unlike in Metadata.
            foreach (global::System.Collections.Generic.KeyValuePair<string, object> entry in profile.Extensions)
            {
                if (entry.Value is string text && text.Length > 0)
                {
                    data.GetNested()[entry.Key] = text;
                }
            }
            // Inherited rules that are unset leave the defaults of the new options in place.
            if (profile.InheritedRules.AllowSpaces.HasValue)
            {
                data.SetSecure(profile.InheritedRules.AllowSpaces);
            }
            if (profile.InheritedRules.AllowUnicode.HasValue)
            {
                data.SetEnabled(profile.InheritedRules.AllowUnicode.Value);
            }
            foreach (string word in profile.InheritedRules.ForbiddenWords)
            {
                data.GetTags().Add(word);
            }
            foreach (string character in profile.InheritedRules.ForbiddenCharacters)
            {
                data.GetRoles().Add(character);
            }
            // The culture's label is stored in the option path, the same path Recalculate reads
            // its plan mode from.
            if (profile.Culture.HasValue)
            {
                data.SetPath(global::Access.EnumLabels.GetLabel(profile.Culture.Value));
            }
            return data;
        }
        /// <summary>
        /// Labels a linked dossier by its holder's first value, or an empty string when that value
        /// is null. Without a holder it uses IdPrefix plus the beneficiary's id, and with neither
        /// it returns an empty string. PrepareState keys the options by these labels and skips an
        /// entry with an empty label when setting flags, texts, tags and roles.
        /// </summary>
        public static string DescribeSource(global::App.Accounts.Dossier dossier)
        {
            if (dossier.Holder() != null)
            {
                return (dossier.Holder().FirstValue ?? global::Resources.Messages.Empty());
            }
            if (dossier.Beneficiary() != null)
            {
                return (global::Resources.Messages.IdPrefix() + global::Advisor.TextUtilities.GuidToString(dossier.Beneficiary().Id()));
            }
            return global::Resources.Messages.Empty();
        }
        /// <summary>
        /// Builds, without throwing, the exception for a rejected adjustment; the caller's
        /// identifier goes into the details so the user can see which entry failed.
        /// </summary>
        private static global::Core.ServiceException InvalidAdjustment([global::Annotations.Bytes(2)] string vue, string message)
        {
            global::Core.DataBag details = new global::Core.DataBag();
            details[global::Resources.Messages.NameField()] = vue;
            return new global::Core.ServiceException(global::Resources.Messages.InvalidAdjustmentCode(), message, 200, details);
        }
        /// <summary>
        /// Starts from the options stored for the submission, re-keys every profile entry from a
        /// link identifier to that link's source label, and records in the state how to map labels
        /// back to identifiers for error details.
        /// </summary>
        private static global::Advisor.Calculator.CalculationState PrepareState(global::App.Accounts.Submission submission, global::Models.RuleProfile profile)
        {
            // Options registered through MethodBodyInfo take precedence; otherwise they are read
            // from the submission's access data, or start empty when there is none.
            global::Advisor.CookieData source = global::Advisor.MethodBodyInfo.Lookup(submission)?.Counter;
            if ((object)source == null)
            {
                source = ((submission.Access != null) ? global::Advisor.CookieData.FromStore(submission.Access.GetData()) : new global::Advisor.CookieData());
            }
            global::Advisor.CookieData options = source.Encode();
            global::Core.DataBag nestedCopy = new global::Core.DataBag();
            global::Advisor.Calculator.CalculationState state;
            global::System.Collections.Generic.Dictionary<string, global::App.Accounts.Dossier> dossiers;
            global::System.Collections.Generic.Dictionary<string, string> labels, owners;
            global::Models.CharacterRules rules;
            // Each nested entry is replaced by a clone of its bag, and an entry that is not a
            // DataBag becomes an empty bag. The copy is taken first because the nested map is
            // emptied and then refilled from it.
            foreach (global::System.Collections.Generic.KeyValuePair<string, object> entry in options.GetNested())
            {
                global::Core.DataBag bag = entry.Value as global::Core.DataBag;
                nestedCopy[entry.Key] = (bag != null) ? bag.Clone() : new global::Core.DataBag();
            }
            options.GetNested().Remove(global::Resources.Messages.Empty());
            foreach (string key in new global::System.Collections.Generic.List<string>(options.GetNested().Keys()))
            {
                options.GetNested().Remove(key);
            }
            foreach (global::System.Collections.Generic.KeyValuePair<string, object> entry in nestedCopy)
            {
                options.GetNested()[entry.Key] = entry.Value;
            }
            state = new global::Advisor.Calculator.CalculationState
            {
                Options = options
            };
            dossiers = new global::System.Collections.Generic.Dictionary<string, global::App.Accounts.Dossier>(global::System.StringComparer.OrdinalIgnoreCase);
            labels = new global::System.Collections.Generic.Dictionary<string, string>(global::System.StringComparer.OrdinalIgnoreCase);
            // Identifiers and labels are matched case-insensitively. A later link with the same
            // identifier replaces the earlier one in both maps, but still adds its own pair to
            // MessagePairs.
            foreach (global::App.Accounts.Dossier item in submission.Links())
            {
                dossiers[item.Identifier] = item;
                labels[item.Identifier] = DescribeSource(item);
                state.MessagePairs.Add(new global::System.Collections.Generic.KeyValuePair<string, string>(item.Identifier, labels[item.Identifier]));
            }
            // Identifiers with no link, or whose link has an empty label, are ignored for flags;
            // required ones are written last and win over allowed ones for the same label.
            foreach (string id in profile.AllowedCharacters)
            {
                if (labels.TryGetValue(id, out string label) && label.Length > 0)
                {
                    options.GetFlags()[label] = false;
                }
            }
            foreach (string id in profile.RequiredCharacters)
            {
                if (labels.TryGetValue(id, out string label) && label.Length > 0)
                {
                    options.GetFlags()[label] = true;
                }
            }
            // A metadata value that trims to nothing deletes the label's text instead of storing
            // it; either way the label is mapped back to the caller's identifier.
            foreach (global::System.Collections.Generic.KeyValuePair<string, object> entry in profile.Metadata)
            {
                if (labels.TryGetValue(entry.Key, out string label) && label.Length != 0)
                {
                    string text = global::Advisor.TextUtilities.TrimValue(entry.Value as string);
                    if (text.Length == 0)
                    {
                        options.GetTexts().Remove(label);
                    }
                    else
                    {
                        options.GetTexts()[label] = text;
                    }
                    state.NameMap[label] = entry.Key;
                }
            }
            // Unlike the other lists, an extension whose identifier has no link, or whose link has
            // no question, throws.
            foreach (global::System.Collections.Generic.KeyValuePair<string, object> entry in profile.Extensions)
            {
                string id = entry.Key;
                global::App.Accounts.Question question;
                global::App.Accounts.Dossier found;
                question = dossiers.TryGetValue(id, out found) ? found.History() : null;
                if (question == null)
                {
                    throw InvalidAdjustment(id, global::App.Commands.Localizer.Format(global::Resources.Messages.UnknownEntryFormat(), new object[] { id }));
                }
                // The label's answers bag is created on demand, and each answer is stored under
                // the question's subject label.
                string label = labels[id];
                string subject = global::Access.EnumLabels.GetLabel(question.Subject());
                global::Core.DataBag answers = options.GetNested().GetBag(label);
                if (answers == null)
                {
                    answers = new global::Core.DataBag();
                    options.GetNested()[label] = answers;
                }
                // A blank or non-string value clears the subject's answer.
                if (!(entry.Value is string value && value.Trim().Length != 0))
                {
                    answers.Remove(subject);
                }
                else
                {
                    // The value must resolve to one of the question's parties; a value that does
                    // not resolve throws.
                    string resolved = global::Advisor.PlanBuilder.ResolveChoice(question.Parties(), question.IsRequired(), value);
                    if (resolved == null)
                    {
                        throw InvalidAdjustment(id, global::App.Commands.Localizer.Format(global::Resources.Messages.UnknownEntryFormat(), new object[] { id }));
                    }
                    answers[subject] = resolved;
                    state.NameMap[label] = id;
                }
            }
            // No IdPrefix account answer may belong to two different labels. For example, if label
            // A answers IdPrefix plus an id and label B later gives the same answer, the error
            // names B's identifier, or A's when B has none in NameMap. Repeats within one label
            // are allowed.
            owners = new global::System.Collections.Generic.Dictionary<string, string>(global::System.StringComparer.OrdinalIgnoreCase);
            foreach (string label in new global::System.Collections.Generic.List<string>(options.GetNested().Keys()))
            {
                global::Core.DataBag answers = options.GetNested().GetBag(label);
                if (answers != null)
                {
                    foreach (string subject in new global::System.Collections.Generic.List<string>(answers.Keys()))
                    {
                        string value = (answers.Get(subject, null) as string ?? global::Resources.Messages.Empty());
                        if (value.StartsWith(global::Resources.Messages.IdPrefix(), global::System.StringComparison.OrdinalIgnoreCase))
                        {
                            if (owners.TryGetValue(value, out string owner) && !global::System.String.Equals(owner, label, global::System.StringComparison.Ordinal))
                            {
                                string view, otherView;
                                throw InvalidAdjustment(state.NameMap.TryGetValue(label, out view) ? view : (state.NameMap.TryGetValue(owner, out otherView) ? otherView : null), global::App.Commands.Localizer.Translate(global::Resources.Messages.DuplicateValueMessage()));
                            }
                            owners[value] = label;
                        }
                    }
                }
            }
            rules = profile.InheritedRules;
            // AllowSpaces is passed on as the nullable value itself.
            if (rules.AllowSpaces.HasValue)
            {
                options.SetSecure(rules.AllowSpaces);
            }
            // When the Unicode setting changes, the flags of links owned by Expire are dropped by
            // their source labels before the new value is stored.
            if (rules.AllowUnicode.HasValue)
            {
                bool enabled = (rules.AllowUnicode ?? default(bool));
                if (enabled != options.GetEnabled())
                {
                    foreach (global::App.Accounts.Dossier item in submission.Links())
                    {
                        if (item.Owner() == global::Access.JobType.Expire)
                        {
                            options.GetFlags().Remove(DescribeSource(item));
                        }
                    }
                }
                options.SetEnabled(enabled);
            }
            // Tags and roles are rebuilt from the profile alone, so stored entries absent from the
            // profile are not kept; unknown identifiers and empty labels are skipped.
            options.GetTags().Clear();
            foreach (string id in rules.ForbiddenWords)
            {
                if (labels.TryGetValue(id, out string label) && label.Length > 0)
                {
                    options.GetTags().Add(label);
                }
            }
            options.GetRoles().Clear();
            foreach (string id in rules.ForbiddenCharacters)
            {
                if (labels.TryGetValue(id, out string label) && label.Length > 0)
                {
                    options.GetRoles().Add(label);
                }
            }
            // The profile's culture wins; otherwise an empty path takes the submission's level
            // label, and a non-empty stored path is kept.
            if (profile.Culture.HasValue)
            {
                options.SetPath(global::Access.EnumLabels.GetLabel(profile.Culture.Value));
            }
            else if (options.GetPath().Length == 0)
            {
                options.SetPath(global::Access.EnumLabels.GetLabel(submission.Level()));
            }
            return state;
        }

        /// <summary>
        /// Carries the merged options and the two lookups Recalculate uses to turn a note's label
        /// back into the caller's identifier.
        /// </summary>
        [global::Annotations.Bytes(0)]
        private sealed class CalculationState
        {
            public global::Advisor.CookieData Options = new global::Advisor.CookieData();

            /// <summary>
            /// Maps a source label to the profile identifier that set it, ignoring case; only
            /// metadata entries and resolved extension entries fill it.
            /// </summary>
            public global::System.Collections.Generic.Dictionary<string, string> NameMap = new global::System.Collections.Generic.Dictionary<string, string>(global::System.StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Each link's identifier and label, in link order and including duplicates, searched
            /// by label when NameMap has no entry.
            /// </summary>
            [global::Annotations.Bytes(new byte[]
            {
            1,
            0,
            1,
            1
            })]
            public global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, string>> MessagePairs = new global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, string>>();
        }
    }
}
