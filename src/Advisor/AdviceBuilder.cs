/*
 * Builds the list of advice findings for a submission from its links, references, optional
 * precomputed body info, and the optional dossier, ticket, settings and account. BuildAdvice first
 * reads thresholds from the settings and derives counts. It takes these counts from a tally
 * (rebuilt by TallyRecords from dossier headers, or taken from the body) and from the submission's
 * priority links. It then appends findings in a fixed order, and many of them apply only while the
 * submission is open. AddUnlistedNamesAdvice and AddDisabledRightsAdvice add two of the findings.
 * PrefixFindings then orders everything by severity and code.
 */
namespace Advisor;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Access;
using App.Accounts;
using App.Commands;
using Core;
using Models;
using Dossier = Models.Dossier;
using AccountDossier = App.Accounts.Dossier;
using Messages = Resources.Messages;

public static class AdviceBuilder
{
    /// <summary>
    /// Translated text used as the message of the archived-plan notice in BuildAdvice.
    /// </summary>
    public static string Headline()
        => Localizer.Translate(Messages.Tb());

    /// <summary>
    /// Translated text used as the start of the draft-plan info message, to which a depth phrase
    /// may be appended.
    /// </summary>
    public static string Footer()
        => Localizer.Translate(Messages.TC());

    /// <summary>
    /// Codes of five of the warning findings BuildAdvice can produce: main share, unlisted names,
    /// restricted main count, transfers and removals. The pending warning uses a different code and
    /// is not listed here.
    /// </summary>
    public static readonly IReadOnlyList<string> RuleIds = new[] { Messages.eR(), Messages.er(), Messages.eS(), Messages.es(), Messages.eT() };

    /// <summary>
    /// Supplies the cutoff for the validity check. It is the dossier's date when a dossier is
    /// given; otherwise it is one hour before the plan's last update. For example, an update at
    /// 12:00 gives a cutoff of 11:00.
    /// </summary>
    public static IReadOnlyList<ValidationMessage> BuildAdvice(
        Submission plan,
        Dossier? dossier,
        Ticket? ticket,
        RootSettings? settings,
        UserAccount? account)
        => BuildAdvice(plan, dossier, ticket, settings, account, dossier?.Date() ?? plan.UpdatedAt().AddMinutes(-60));

    public static IReadOnlyList<ValidationMessage> BuildAdvice(
        Submission plan,
        Dossier? dossier,
        Ticket? ticket,
        RootSettings? settings,
        UserAccount? account,
        DateTimeOffset cutoff)
    {
        // The plan is the only required argument, because every later step reads its status, links
        // and references.
        if (plan is null) throw new ArgumentNullException(Messages.Tc());

        var findings = new List<ValidationMessage>();
        // Any status other than Linked counts as open, and most findings below are added only for
        // open plans.
        var isOpen = plan.Status() != ItemType.Linked;
        // When this lookup finds body info, its stored counts and lists take precedence over the
        // values recomputed from links, ticket and dossier further down.
        var body = MethodBodyInfo.Lookup(plan);
        var dossiers = plan.Links();
        var records = plan.References();
        var mode = plan.Level();
        // Without an explicit ticket, the plan's parent ticket is used for the category, summary,
        // body and subject checks.
        ticket ??= plan.Parent();

        // Each threshold falls back to a default when settings or their timing section are
        // missing. All of them except maxCount are percentages fed to IsAboveThreshold; maxCount
        // is an absolute number of main items.
        var timing = settings?.Timing;
        var minShare = timing?.StartDelay ?? 10;
        var maxCount = timing?.EndDelay ?? 50;
        var warnShare = timing?.RetryCount ?? 25;
        var errorShare = timing?.Timeout ?? 60;
        var columnShare = timing?.Interval ?? 5;
        var transferShare = timing?.MaxWait ?? 30;
        var removalShare = timing?.MinWait ?? 20;
        // The retention value only appears in the text of the pending warning; no decision depends
        // on it.
        var retentionDays = settings?.Limits.MaxCount ?? 90;

        // The reference date drives the school-year check and the age check of the ticket body
        // date. It comes from the body when one exists, else from the plan's creation time.
        var referenceDate = body?.Method ?? CalendarDate.FromDateTimeOffset(plan.CreatedAt());
        // A fresh tally is filled from the dossier's headers when a dossier is given. Otherwise
        // the body itself serves as the tally, so its slots and StartLine are used directly.
        var tally = new MethodBodyInfo();
        if (dossier is not null)
            TallyRecords(dossier, tally);
        else if (body is not null)
            tally = body;
        var total = tally.StartLine;

        // Named keys keep the holder names as normalized, while alias keys first reduce each name
        // to its class label. Both use the body's lists instead when those are present.
        var namedKeys = CollectKeys(body?.Locals, dossiers, stripAlias: false);
        var aliasKeys = CollectKeys(body?.Sources, dossiers, stripAlias: true);

        // In ByClass or ByLevel mode, an open plan's total is recounted from only the slots whose
        // key the plan actually covers. For example, named slots a:3, b:4, c:2 with named keys {a,
        // c} give a total of 5.
        var restricted = isOpen && (mode == PlanMode.ByClass || mode == PlanMode.ByLevel);
        if (restricted)
        {
            total = 0;
            // ByClass matches named slots against namedKeys, and ByLevel matches indexed (alias)
            // slots against aliasKeys.
            if (mode == PlanMode.ByClass)
            {
                foreach (var entry in tally.NamedSlots)
                    if (namedKeys.Contains(entry.Key)) total += entry.Value.Index;
            }
            else
            {
                foreach (var entry in tally.IndexedSlots)
                    if (aliasKeys.Contains(entry.Key)) total += entry.Value.Index;
            }
        }

        var mainIds = new List<string>();
        var pendingCount = 0;
        var flaggedIds = new List<string>();
        var markedMainIds = new List<string>();
        var markedOtherIds = new List<string>();
        // Only priority links are counted here. Disable owners become main items and Pending
        // owners are counted separately; the two pastille checks are independent of the owner.
        foreach (var item in dossiers)
        {
            if (!item.IsPriority()) continue;
            var hasOperations = item.Operations.Count > 0;
            if (item.Owner() == JobType.Disable) mainIds.Add(item.Identifier);
            else if (item.Owner() == JobType.Pending) pendingCount++;
            // A link is flagged only when it carries the pastille and also has at least one
            // operation.
            if (ContainsOrdinal(item.Pastilles, Messages.F()) && hasOperations) flaggedIds.Add(item.Identifier);
            // Marked links are split by owner so that the marked message can report Disable owners
            // and other owners separately.
            if (ContainsOrdinal(item.Pastilles, Messages.G()))
            {
                if (item.Owner() == JobType.Disable) markedMainIds.Add(item.Identifier);
                else markedOtherIds.Add(item.Identifier);
            }
        }

        var mainCount = mainIds.Count;
        var stepCount = 0;
        // Sync and delete records always count as steps. A rename record counts only when its
        // limit value under the given key is the boolean true; null or any other value is ignored.
        foreach (var record in records)
        {
            if (record.Domain() == ActionKind.SyncObject || record.Domain() == ActionKind.DeletePage) stepCount++;
            else if (record.Domain() == ActionKind.RenamePage)
            {
                var value = record.Limit().Get(Messages.Rl(), null);
                if (value is true) stepCount++;
            }
        }

        var secret = account?.Secret;
        // The account secret is compared exactly with two fixed values, and at most one of the two
        // errors is added.
        if (string.Equals(secret, Messages.TD(), StringComparison.Ordinal))
            findings.Add(new ValidationMessage(Messages.hP(), MessageSeverity.Error, Localizer.Translate(Messages.Td()), null));
        else if (string.Equals(secret, Messages.TE(), StringComparison.Ordinal))
            findings.Add(new ValidationMessage(Messages.hp(), MessageSeverity.Error, Localizer.Translate(Messages.Te()), null));

        var scope = body?.Scope;
        // The scope error needs an open, non-draft plan with scope data. It also needs a positive
        // total, a second counter of at least 20, a third counter under a tenth of the total and a
        // fourth counter over half of it. For example, total 100, third 9 and fourth 51 trigger
        // it.
        if (isOpen && !plan.IsDraft() && scope is not null)
        {
            int scopeTotal = scope.GetInt(Messages.sZ(), 0);
            if (scopeTotal > 0 && scope.GetInt(Messages.TB(), 0) >= 20
                && scope.GetInt(Messages.sz(), 0) * 10 < scopeTotal
                && scope.GetInt(Messages.TA(), 0) * 2 > scopeTotal)
            {
                int scopeCount = scope.GetInt(Messages.Ta(), 0);
                findings.Add(new ValidationMessage(Messages.TF(), MessageSeverity.Error,
                    Localizer.Format(Localizer.IsSingular(scopeCount) ? Messages.TG() : Messages.Tf(), FormatNumber(scopeCount)), null));
            }
        }

        var validity = dossier?.State?.Secret;
        if (validity is not null)
        {
            DateTimeOffset validUntil = validity.ValidUntil();
            // The validity entry is checked only when it is still valid after the cutoff, with
            // both instants compared in UTC.
            if (validUntil.UtcDateTime > cutoff.UtcDateTime)
            {
                var groupName = account?.Group()?.Name ?? Messages.a();
                // An empty group name falls back to the plan description, and to Messages.a when
                // that is null.
                if (groupName.Length == 0) groupName = plan.Description() ?? Messages.a();
                // The error is raised when either the code differs from the plan's owner name or
                // the label differs from the group name, ignoring case.
                if (!string.Equals(validity.Code(), plan.OwnerName(), StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(validity.Label(), groupName, StringComparison.OrdinalIgnoreCase))
                {
                    // The period text uses invariant-culture formatting. The details repeat the
                    // code and label along with both dates formatted by DateTimeFormatting, and
                    // carry a false flag.
                    string period = Localizer.Format(Messages.Tg(),
                        validity.ValidFrom().ToString(Messages.TH(), CultureInfo.InvariantCulture),
                        validity.ValidUntil().ToString(Messages.Th(), CultureInfo.InvariantCulture));
                    var details = new DataBag();
                    details[Messages.fV()] = validity.Code();
                    details[Messages.En()] = validity.Label();
                    details[Messages.GG()] = DateTimeFormatting.Format(validity.ValidFrom(), true);
                    details[Messages.pM()] = DateTimeFormatting.Format(validity.ValidUntil(), true);
                    details[Messages.pm()] = false;
                    findings.Add(new ValidationMessage(Messages.kb(), MessageSeverity.Error,
                        Localizer.Format(Messages.TI(), validity.Code(), validity.Label(), period), details));
                }
            }
        }

        if (isOpen)
        {
            var category = TextUtilities.TrimValue(ticket?.Category());
            var expectedCategory = TextUtilities.TrimValue(settings?.Metadata.Identifier);
            // Both the ticket category and the expected identifier are trimmed and must be
            // non-empty before a case-insensitive mismatch counts as an error.
            if (category.Length > 0 && expectedCategory.Length > 0 && !string.Equals(category, expectedCategory, StringComparison.OrdinalIgnoreCase))
            {
                var details = new DataBag();
                details[Messages.Ge()] = category;
                findings.Add(new ValidationMessage(Messages.Ti(), MessageSeverity.Error,
                    Localizer.Format(Messages.TJ(), category), details));
            }

            var summary = TextUtilities.TrimValue(ticket?.Summary());
            // Only summaries whose first four characters are ASCII digits are read as a year. That
            // guarantees int.Parse with NumberStyles.None succeeds.
            if (summary.Length >= 4 && StartsWithDigits(summary, 4))
            {
                int year = int.Parse(summary.Substring(0, 4),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture);
                // Months before August belong to the year that started the previous calendar year.
                // March 2024 gives 2023, while September 2024 gives 2024.
                int currentYear = referenceDate.Month < 8 ? referenceDate.Year - 1 : referenceDate.Year;
                if (year != currentYear)
                {
                    string yearLabel = FormatNumber(year) + Messages.hM() + FormatNumber(year + 1);
                    // A summary one year ahead is only informational from June through August; any
                    // other mismatch is a warning. For example, a reference date in July 2024
                    // makes 2023 current, so a summary of 2024 gives info.
                    if (year == currentYear + 1 && referenceDate.Month >= 6 && referenceDate.Month <= 8)
                        findings.Add(new ValidationMessage(Messages.Tj(), MessageSeverity.Info,
                            Localizer.Format(Messages.TK(), yearLabel), null));
                    else
                        findings.Add(new ValidationMessage(
                            Messages.Tk(), MessageSeverity.Warning,
                            Localizer.Format(Messages.TL(), yearLabel), null));
                }
            }

            var bodyDate = global::Core.CalendarDate.TryParse(ticket?.Body());
            // A notice is added when the parsed body date is more than 30 days away from the
            // reference date as measured by DaysUntil.
            if (bodyDate.HasValue && bodyDate.Value.DaysUntil(referenceDate) > 30)
                findings.Add(new ValidationMessage(
                    Messages.Tl(), MessageSeverity.Notice,
                    Localizer.Format(Messages.TM(), TextUtilities.FormatDate(bodyDate.Value)), null));

            // Line and covered counts come from the body, then from the ticket's retry counters,
            // then zero. The column count exists only in the body.
            var lineCount = body?.EndLine ?? ticket?.Retries() ?? 0;
            var coveredCount = body?.StartColumn ?? ticket?.MaxRetries() ?? 0;
            var columnCount = body?.EndColumn ?? 0;
            // The error fires when columns exceed columnShare percent of lines. For example, 11 of
            // 200 with the default 5 gives 1100 > 1000, and the message shows round(5.5) = 6.
            if (lineCount > 0 && IsAboveThreshold(columnCount, lineCount, columnShare))
            {
                var detail = (body?.ILOffset ?? 0) > 0 ? Localizer.Translate(Messages.TN()) : Localizer.Translate(Messages.Tm());
                findings.Add(new ValidationMessage(Messages.Tn(), MessageSeverity.Error,
                    Localizer.Format(Messages.TO(), FormatNumber(PercentOf(columnCount, lineCount)), detail), null));
            }

            // The body's stored size wins over counting the plan's schedule. Exactly one entry
            // uses a fixed text, and larger counts use the formatted plural.
            var scheduledCount = body?.ILSize ?? plan.Schedule().Count();
            if (scheduledCount > 0)
            {
                string text = scheduledCount == 1 ? Localizer.Translate(Messages.TP()) : Localizer.Format(Messages.To(), FormatNumber(scheduledCount));
                findings.Add(new ValidationMessage(Messages.Tp(), MessageSeverity.Info, text, null));
            }

            var unanswered = new List<string>();
            // Body labels are taken as the unanswered list as-is. Otherwise a link qualifies when
            // its history is a pending question with no response whose text starts with the given
            // prefix.
            if (body is not null)
                unanswered.AddRange(body.Labels);
            else
                foreach (var item in dossiers)
                {
                    var question = item.History();
                    if (question is not null && question.Subject() == DetailKind.Pending && question.Response is null && (question.Text() ?? Messages.a()).StartsWith(Messages.TQ(), StringComparison.Ordinal))
                        unanswered.Add(item.Identifier);
                }
            if (unanswered.Count > 0)
            {
                var details = new DataBag();
                details[Messages.Tq()] = TextUtilities.ToObjectList(unanswered);
                // The choice between the two text variants depends on whether every unanswered
                // link's history text starts with a second prefix. Identifiers that match no link
                // leave the flag true.
                var allPrefixed = true;
                foreach (var item in dossiers)
                    if (unanswered.Contains(item.Identifier) && !(item.History()?.Text() ?? Messages.a()).StartsWith(Messages.TR(), StringComparison.Ordinal))
                        allPrefixed = false;
                string text = allPrefixed
                    ? (unanswered.Count == 1 ? Localizer.Translate(Messages.TS()) : Localizer.Format(Messages.Tr(), FormatNumber(unanswered.Count)))
                    : (unanswered.Count == 1 ? Localizer.Translate(Messages.TT()) : Localizer.Format(Messages.Ts(), FormatNumber(unanswered.Count)));
                findings.Add(new ValidationMessage(Messages.Sa(), MessageSeverity.Notice, text, details));
            }

            int versionCount = body?.Version ?? 0;
            if (versionCount > 0)
                findings.Add(new ValidationMessage(
                    Messages.sD(), MessageSeverity.Notice,
                    Localizer.Format(Localizer.IsSingular(versionCount) ? Messages.TU() : Messages.Tt(), FormatNumber(versionCount)), null));

            // In an open ByClass plan, restricted is true, so total here is the recounted sum of
            // covered named slots.
            if (mode == PlanMode.ByClass)
            {
                // The error needs more than 40 lines, exactly one named key, and at least three
                // named slots in the tally.
                if (lineCount > 40 && namedKeys.Count == 1 && tally.NamedSlots.Count >= 3)
                    findings.Add(new ValidationMessage(
                        Messages.Tu(), MessageSeverity.Error,
                        Localizer.Translate(Messages.TV()), null));

                // Coverage is too low when at least 20 are expected and fewer than half are
                // covered. For example, 14 of 30 gives 1400 < 1500; the long products avoid
                // overflow.
                if (total >= 20 && coveredCount * 100L < total * 50L)
                    findings.Add(new ValidationMessage(
                        Messages.Tv(), MessageSeverity.Error,
                        Localizer.Format(Localizer.IsSingular(coveredCount) ? Messages.Tw() : Messages.TW(), FormatNumber(coveredCount), FormatNumber(total)), null));

                AddUnlistedNamesAdvice(findings, tally, namedKeys, aliasKeys, dossiers);
            }

            // A LocalCount of -1 marks that no body exists, so job, transfer and removal counts
            // are rebuilt from the links.
            var jobCount = body?.LocalCount ?? -1;
            var transferCount = body?.ParamCount ?? 0;
            var removalCount = body?.Flags ?? 0;
            if (jobCount < 0)
            {
                jobCount = 0; transferCount = 0; removalCount = 0;
                foreach (var item in dossiers)
                {
                    // Every link with both a holder and a beneficiary and one of the listed owner
                    // types counts as a job. Only priority links add to the transfer (Move) and
                    // removal (Rename) counts.
                    if (item.Holder() is null || item.Beneficiary() is null) continue;
                    var owner = item.Owner();
                    if (owner != JobType.Move && owner != JobType.Rename && owner != JobType.Update && owner != JobType.Rename && owner != JobType.Move && owner != JobType.Reactivate) continue;
                    jobCount++;
                    if (!item.IsPriority()) continue;
                    if (owner == JobType.Move) transferCount++;
                    else if (owner == JobType.Rename) removalCount++;
                }
            }
            // The transfer warning needs at least 10 jobs and a share above transferShare. For
            // example, 4 of 12 with the default 30 gives 400 > 360 and reports 33 percent.
            if (jobCount >= 10 && transferCount > 0 && IsAboveThreshold(transferCount, jobCount, transferShare))
            {
                var details = new DataBag();
                details[Messages.IC()] = transferCount;
                details[Messages.Kg()] = jobCount;
                findings.Add(new ValidationMessage(
                    Messages.es(), MessageSeverity.Warning,
                    Localizer.Format(Localizer.IsSingular(transferCount) ? Messages.Tx() : Messages.TX(), FormatNumber(transferCount), FormatNumber(jobCount), FormatNumber(PercentOf(transferCount, jobCount))), details));
            }

            // The removal warning works the same way but uses removalShare, which defaults to 20.
            if (jobCount >= 10 && removalCount > 0 && IsAboveThreshold(removalCount, jobCount, removalShare))
            {
                var details = new DataBag();
                details[Messages.ID()] = removalCount;
                details[Messages.Kg()] = jobCount;
                findings.Add(new ValidationMessage(
                    Messages.eT(), MessageSeverity.Warning,
                    Localizer.Format(Localizer.IsSingular(removalCount) ? Messages.Ty() : Messages.TY(), FormatNumber(removalCount), FormatNumber(jobCount), FormatNumber(PercentOf(removalCount, jobCount))), details));
            }

            if (restricted && mainCount > 0)
            {
                var details = new DataBag();
                details[Messages.Fc()] = mainCount;
                details[Messages.Kg()] = total;
                findings.Add(new ValidationMessage(
                    Messages.eS(), MessageSeverity.Warning,
                    Localizer.Format(Localizer.IsSingular(mainCount) ? Messages.Tz() : Messages.TZ(), FormatNumber(mainCount), FormatNumber(total)), details));
            }

            // The notice is the lowest tier and is suppressed once a warning or error tier
            // applies. For example, with 100 total and the default shares, 15 main items give only
            // the notice, 30 give the warning, and 70 give both warning and error.
            var escalated = mainCount > 0 && (restricted || IsAboveThreshold(mainCount, total, warnShare) || IsAboveThreshold(mainCount, total, errorShare));
            if (mainCount > 0 && !escalated && (IsAboveThreshold(mainCount, total, minShare) || mainCount > maxCount))
                findings.Add(new ValidationMessage(
                    Messages.tA(), MessageSeverity.Notice,
                    Localizer.Format(Localizer.IsSingular(mainCount) ? Messages.tB() : Messages.ta(), FormatNumber(mainCount)), null));

            // With a total of zero or less, IsAboveThreshold returns true for any main item, so
            // both the warning and the error apply.
            if (mainCount > 0 && IsAboveThreshold(mainCount, total, warnShare))
            {
                var details = new DataBag();
                details[Messages.Fc()] = mainCount;
                details[Messages.Kg()] = total;
                findings.Add(new ValidationMessage(
                    Messages.eR(), MessageSeverity.Warning,
                    Localizer.Format(Localizer.IsSingular(mainCount) ? Messages.tC() : Messages.tb(), FormatNumber(mainCount), FormatNumber(PercentOf(mainCount, total))), details));
            }

            if (mainCount > 0 && IsAboveThreshold(mainCount, total, errorShare))
            {
                var details = new DataBag();
                details[Messages.Fc()] = mainCount;
                details[Messages.Kg()] = total;
                findings.Add(new ValidationMessage(
                    Messages.tc(), MessageSeverity.Error,
                    Localizer.Format(Localizer.IsSingular(mainCount) ? Messages.td() : Messages.tD(), FormatNumber(mainCount), FormatNumber(PercentOf(mainCount, total))), details));
            }

            if (plan.IsArchived())
                findings.Add(new ValidationMessage(
                    Messages.tE(), MessageSeverity.Notice, Headline(), null));

            if (plan.IsDraft())
            {
                var text = Footer();
                // The depth phrase is appended to the footer text only when the body reports a
                // positive depth.
                var depth = body?.Depth ?? 0;
                if (depth > 0)
                    text += Localizer.Format(Localizer.IsSingular(depth) ? Messages.tF() : Messages.te(), FormatNumber(depth));

                findings.Add(new ValidationMessage(Messages.tf(), MessageSeverity.Info, text, null));
            }

            if (string.Equals(ticket?.Subject(), Messages.sB(), StringComparison.Ordinal))
                findings.Add(new ValidationMessage(
                    Messages.tG(), MessageSeverity.Info,
                    Localizer.Translate(Messages.tg()), null));
        }

        // Pending links are reported whether or not the plan is open. The follow-up notice is
        // added when there is no account or its extra flag is not true.
        if (pendingCount > 0)
        {
            findings.Add(new ValidationMessage(
                Messages.et(), MessageSeverity.Warning,
                Localizer.Format(Localizer.IsSingular(pendingCount) ? Messages.th() : Messages.tH(), FormatNumber(pendingCount), FormatNumber(retentionDays)), null));

            if (account?.ExtraFlag() != true)
                findings.Add(new ValidationMessage(
                    Messages.jb(), MessageSeverity.Notice,
                    Localizer.Translate(Messages.tI()), null));
        }

        if (flaggedIds.Count > 0)
        {
            int count = flaggedIds.Count;
            var details = new DataBag();
            details[Messages.Tq()] = TextUtilities.ToObjectList(flaggedIds);
            // The flagged message has two wordings, chosen by whether the plan's location is
            // enabled, and each comes in singular and plural forms.
            var text = plan.Location().IsEnabled()
                ? Localizer.Format(Localizer.IsSingular(count) ? Messages.tK() : Messages.tj(), FormatNumber(count))
                : Localizer.Format(Localizer.IsSingular(count) ? Messages.tJ() : Messages.ti(), FormatNumber(count));
            findings.Add(new ValidationMessage(Messages.tk(), MessageSeverity.Notice, text, details));
        }

        AddDisabledRightsAdvice(findings, records, account);

        if (account?.Enabled() == true && mainCount > 0)
            findings.Add(new ValidationMessage(
                Messages.jd(), MessageSeverity.Notice,
                Localizer.Translate(Messages.tL()), null));

        // The step info is shown only with an account. It also requires an extras mode of 0 (also
        // used without settings) and an account level of 0 or above 10.
        if (stepCount > 0 && account is not null)
        {
            var extrasMode = settings is not null ? (int)settings.Names.Kind : 0;
            int level = account.Level();
            if (extrasMode == 0 && (level == 0 || level > 10))
                findings.Add(new ValidationMessage(
                    Messages.je(), MessageSeverity.Info,
                    Localizer.Translate(Messages.tl()), null));
        }

        if (account?.Locked() == true)
            findings.Add(new ValidationMessage(Messages.Jy(), MessageSeverity.Notice,
                Localizer.Translate(Messages.tM()), null));

        if (account?.Group() is not null && !account.Group().IsAdmin)
            findings.Add(new ValidationMessage(Messages.ja(), MessageSeverity.Info,
                Localizer.Translate(Messages.tm()), null));

        // One part is built for Disable-owned marked links and one for the rest. The details list
        // the Disable identifiers first.
        if (markedMainIds.Count > 0 || markedOtherIds.Count > 0)
        {
            var parts = new List<string>();
            int count = markedMainIds.Count;
            if (count > 0) parts.Add(Localizer.Format(Localizer.IsSingular(count) ? Messages.tn() : Messages.tN(), FormatNumber(count)));

            count = markedOtherIds.Count;
            if (count > 0) parts.Add(Localizer.Format(Localizer.IsSingular(count) ? Messages.to() : Messages.tO(), FormatNumber(count)));

            var details = new DataBag();
            var allIds = new List<string>(markedMainIds);
            allIds.AddRange(markedOtherIds);
            details[Messages.Tq()] = TextUtilities.ToObjectList(allIds);
            findings.Add(new ValidationMessage(Messages.tP(), MessageSeverity.Info,
                string.Join(Messages.EF(), parts.ToArray()), details));
        }

        var children = body?.Children ?? new List<DataBag>();
        if (children.Count > 0)
        {
            var details = new DataBag();
            var items = new List<object>();
            foreach (var child in children)
                items.Add(child);
            details[Messages.eW()] = items;

            string hint = Localizer.Translate(Messages.tp());
            string text;
            // A single child is described with three of its fields plus the translated hint.
            // Several children become one line each, joined together and followed by a different
            // translated hint.
            if (children.Count == 1)
            {
                var first = children[0];
                text = Localizer.Format(Messages.tQ(), first.GetString(Messages.dX()), first.GetString(Messages.hs()), first.GetString(Messages.sJ()), hint);
            }
            else
            {
                var lines = new List<string>();
                foreach (var child in children)
                    lines.Add(child.GetString(Messages.dX()) + Messages.EB() + child.GetString(Messages.hs()) + Messages.Eb());
                text = Localizer.Format(Messages.tq(), FormatNumber(children.Count), string.Join(Messages.fL(), lines.ToArray()), Localizer.Translate(Messages.tR()));
            }
            findings.Add(new ValidationMessage(Messages.tr(), MessageSeverity.Notice, text, details));
        }

        var comments = body?.Comments ?? new List<string>();
        if (comments.Count > 0)
        {
            var details = new DataBag();
            details[Messages.eW()] = TextUtilities.ToObjectList(comments);
            int count = comments.Count;
            // Each comment string is an error entry; all of them are joined into one message and
            // also kept as a list in the details.
            findings.Add(new ValidationMessage(Messages.tS(), MessageSeverity.Error,
                Localizer.Format(Localizer.IsSingular(count) ? Messages.tT() : Messages.ts(), global::App.Columns.ImportHelpers.JoinValues(comments)), details));
        }

        var nested = body?.Nested ?? new List<DataBag>();
        // At most the first 10 nested names appear in the text, with a suffix when there are more,
        // while the details hold every entry. For example, 13 entries show 10 names and the count
        // 13.
        if (isOpen && nested.Count > 0)
        {
            var names = new List<string>();
            foreach (var entry in nested)
                if (names.Count < 10) names.Add(entry.GetString(Messages.hs()) ?? Messages.a());
            string joined = string.Join(Messages.fL(), names.ToArray());
            if (nested.Count > 10) joined += Messages.tt();
            var details = new DataBag();
            var items = new List<object>();
            foreach (var entry in nested)
                items.Add(entry);
            details[Messages.fi()] = items;
            int count = nested.Count;
            findings.Add(new ValidationMessage(Messages.tU(), MessageSeverity.Info,
                Localizer.Format(Localizer.IsSingular(count) ? Messages.tV() : Messages.tu(), FormatNumber(count), joined), details));
        }
        var participantCount = plan.Participants().Count;
        if (participantCount > 0)
            findings.Add(new ValidationMessage(
                Messages.tv(), MessageSeverity.Info,
                Localizer.Format(Localizer.IsSingular(participantCount) ? Messages.tw() : Messages.tW(), FormatNumber(participantCount)), null));

        // A plan with no references gets an informational entry.
        if (records.Count == 0)
            findings.Add(new ValidationMessage(
                Messages.IG(), MessageSeverity.Info,
                Localizer.Translate(Messages.tX()), null));

        return PrefixFindings(findings);
    }

    /// <summary>
    /// Builds one sort key per finding from a severity prefix, a separator and the finding's code.
    /// Findings of the same severity therefore share a key prefix and differ by code. Unknown
    /// severities use a fifth prefix.
    /// </summary>
    public static IReadOnlyList<ValidationMessage> PrefixFindings(
        IReadOnlyList<ValidationMessage> findings)
    {
        var keys = new List<string>();
        foreach (var finding in findings)
        {
            string prefix =
                finding.Severity == MessageSeverity.Error ? Messages.ng() :
                finding.Severity == MessageSeverity.Warning ? Messages.QB() :
                finding.Severity == MessageSeverity.Notice ? Messages.rf() :
                finding.Severity == MessageSeverity.Info ? Messages.rF() : Messages.re();
            keys.Add(prefix + Messages.rd() + finding.Code);
        }

        return CollectionHelpers.SortByKeys(findings, keys);
    }

    /// <summary>
    /// Lists tallied titles with at least 5 occurrences that the plan's keys do not cover. Alias
    /// slots are checked first; a named slot whose class label already matched as an alias is
    /// skipped, so one class is not listed twice. The warning is added only if some priority
    /// Disable link's beneficiary belongs to a listed name or alias.
    /// </summary>
    private static void AddUnlistedNamesAdvice(
        List<ValidationMessage> findings,
        MethodBodyInfo tally,
        HashSet<string> namedKeys,
        HashSet<string> aliasKeys,
        IReadOnlyList<AccountDossier> dossiers)
    {
        var names = new List<string>();
        var matchedAliases = CollectionHelpers.CreateIgnoreCaseSet();
        int aliasMatches = 0;
        var matchedNames = CollectionHelpers.CreateIgnoreCaseSet();

        var aliasSlots = new Dictionary<string, SlotInfo>(StringComparer.OrdinalIgnoreCase);
        var aliasOrder = new List<string>();
        foreach (var entry in tally.IndexedSlots)
        {
            aliasSlots[entry.Key] = entry.Value;
            aliasOrder.Add(entry.Key);
        }
        // Keys are sorted ordinally so the listed names come out in a stable order regardless of
        // tally order.
        aliasOrder.Sort(StringComparer.Ordinal);
        foreach (var key in aliasOrder)
        {
            var slot = aliasSlots[key];
            if (slot.Index < 5 || aliasKeys.Contains(key)) continue;
            names.Add(TextUtilities.PadSingleDigit(slot.Tag));
            matchedAliases.Add(key);
            aliasMatches++;
        }

        var nameSlots = new Dictionary<string, SlotInfo>(StringComparer.OrdinalIgnoreCase);
        var nameOrder = new List<string>();
        foreach (var entry in tally.NamedSlots)
        {
            nameSlots[entry.Key] = entry.Value;
            nameOrder.Add(entry.Key);
        }
        nameOrder.Sort(StringComparer.Ordinal);
        foreach (var key in nameOrder)
        {
            var slot = nameSlots[key];
            if (slot.Index < 5 || namedKeys.Contains(key)) continue;
            if (matchedAliases.Contains(TextHelpers.Normalize(global::App.Commands.TextNormalizer.GetClassLabel(slot.Tag)))) continue;
            names.Add(slot.Tag);
            matchedNames.Add(key);
        }

        if (names.Count == 0) return;

        var mainCount = 0;
        var transferCount = 0;
        foreach (var item in dossiers)
        {
            // Links without a beneficiary, or whose classification normalizes to an empty key,
            // cannot match a listed name.
            if (item.Beneficiary() is not { } beneficiary) continue;
            var name = beneficiary.Classification ?? Messages.a();
            var key = TextHelpers.Normalize(name);
            if (key.Length == 0) continue;
            if (!matchedNames.Contains(key) &&
                !matchedAliases.Contains(TextHelpers.Normalize(global::App.Commands.TextNormalizer.GetClassLabel(name)))) continue;
            // Only priority Disable links count as main items, while Move links count as transfers
            // whatever their priority.
            if (item.Owner() == JobType.Disable)
            {
                if (item.IsPriority()) mainCount++;
            }
            else if (item.Owner() == JobType.Move) transferCount++;
        }

        if (mainCount == 0) return;

        var hint = Localizer.Translate(Messages.tx());
        // The specific hint naming the entry is used only when a single name was listed and it
        // came from the alias pass.
        if (names.Count == 1 && aliasMatches == 1) hint = Localizer.Format(Messages.tY(), names[0]);

        var transferText = transferCount > 0
            ? Localizer.Format(Localizer.IsSingular(transferCount) ? Messages.tZ() : Messages.ty(), FormatNumber(transferCount))
            : Messages.a();

        var details = new DataBag();
        details[Messages.tz()] = TextUtilities.ToObjectList(names);
        details[Messages.fi()] = mainCount;
        details[Messages.IC()] = transferCount;

        findings.Add(new ValidationMessage(
            Messages.er(), MessageSeverity.Warning,
            Localizer.Format(Localizer.IsSingular(mainCount) ? Messages.Ua() : Messages.UA(),
                string.Join(Localizer.Translate(Messages.UB()), names.ToArray()),
                FormatNumber(mainCount), transferText, hint),
            details));
    }

    private static void AddDisabledRightsAdvice(
        List<ValidationMessage> findings,
        IReadOnlyList<App.Accounts.Record> records,
        UserAccount? environnement)
    {
        // Without an account or rights data there is nothing to check.
        if (environnement?.RightsData is null) return;

        // Each record domain maps to a rights kind: sync and rename to one kind, group updates to
        // a second, page edits to a third. Only rights entries of these kinds are examined.
        var kinds = CollectionHelpers.CreateIgnoreCaseSet();
        foreach (var record in records)
        {
            if (record.Domain() == ActionKind.SyncObject || record.Domain() == ActionKind.RenamePage)
                kinds.Add(Messages.iQ());
            else if (record.Domain() == ActionKind.UpdateGroup)
                kinds.Add(Messages.ir());
            else if (record.Domain() == ActionKind.EditPage)
                kinds.Add(Messages.@is());
        }

        // The rights data is serialized and read back as generic JSON so that each entry can be
        // read as a DataBag. If the result is not a list, no advice is added.
        if (Json.DeserializeAny(Json.Serialize(environnement.RightsData, false)) is not IReadOnlyList<object?> entries)
            return;

        foreach (var entry in entries)
        {
            if (entry is not DataBag rights) continue;
            var kind = rights.GetString(Messages.PL()) ?? Messages.a();
            if (!kinds.Contains(kind)) continue;
            // Entries without this flag are treated as active, because the default passed is true.
            if (!rights.GetBool(Messages.Pl(), true)) continue;
            string key, label;
            if (string.Equals(kind, Messages.@is(), StringComparison.Ordinal))
            {
                key = Messages.Pm();
                label = Messages.eW();
            }
            else
            {
                key = Messages.PM();
                label = Messages.fi();
            }
            // Only a stored boolean false raises the error; a missing or null value does not.
            if (rights.Get(key, null) is false)
            {
                var details = new DataBag();
                details[Messages.Im()] = rights.GetString(Messages.Im()) ?? Messages.a();
                details[Messages.PL()] = kind;
                findings.Add(new ValidationMessage(
                    Messages.Ub(), MessageSeverity.Error,
                    Localizer.Format(Messages.UC(), label, TextUtilities.ExtractName(rights.GetString(Messages.Im()))),
                    details));
            }
        }
    }

    /// <summary>
    /// This resets the tally and rebuilds it from the headers. StartLine counts every header with
    /// status 0, the Managed scope (the pupils' containers, as CatalogBuilder counts them) and a
    /// Primary or Secondary type, even one with an empty title. Each slot's
    /// Index counts occurrences of its key.
    /// </summary>
    internal static void TallyRecords(
        Dossier dossier,
        MethodBodyInfo tally)
    {
        // Titles are cached by their raw trimmed text, so the four derived forms are computed once
        // per distinct title. The forms are the normalized collapsed title, the collapsed title,
        // its class label, and the normalized label.
        var named = new Dictionary<string, SlotInfo>(StringComparer.OrdinalIgnoreCase);
        var aliased = new Dictionary<string, SlotInfo>(StringComparer.OrdinalIgnoreCase);
        var variants = new Dictionary<string, string[]>(StringComparer.Ordinal);

        tally.StartLine = 0;
        tally.NamedSlots.Clear();
        tally.IndexedSlots.Clear();
        foreach (var account in dossier.Headers())
        {
            if (account.GetStatus() != 0 || account.GetScope() != ScopeKind.Managed) continue;
            var accountType = account.GetAccountType();
            // Root is compared directly, while the Named test reads a null type as the enum's
            // default value.
            if (accountType != AccountIdKind.Root && accountType.GetValueOrDefault() != AccountIdKind.Named) continue;

            tally.StartLine++;
            string title = TextUtilities.TrimValue(account.GetTitle());
            if (title.Length == 0) continue;

            if (!variants.TryGetValue(title, out var forms))
            {
                string collapsed = TextHelpers.WhitespacePattern.Replace(title, Messages.EF());
                string normalized = global::App.Commands.TextNormalizer.GetClassLabel(collapsed);
                forms = new[] { TextHelpers.Normalize(collapsed), collapsed, normalized, TextHelpers.Normalize(normalized) };
                variants[title] = forms;
            }

            // Keys are matched ignoring case, so titles differing only in case share one slot and
            // keep the tag of the first one seen. New slots are appended in order of first
            // appearance.
            if (!named.TryGetValue(forms[0], out var namedSlot))
            {
                namedSlot = new SlotInfo { Tag = forms[1] };
                named[forms[0]] = namedSlot;
                tally.NamedSlots.Add(new KeyValuePair<string, SlotInfo>(forms[0], namedSlot));
            }
            namedSlot.Index++;

            // Titles whose normalized class label is empty get a named slot but no indexed slot.
            if (forms[3].Length == 0) continue;
            if (!aliased.TryGetValue(forms[3], out var aliasSlot))
            {
                aliasSlot = new SlotInfo { Tag = forms[2] };
                aliased[forms[3]] = aliasSlot;
                tally.IndexedSlots.Add(new KeyValuePair<string, SlotInfo>(forms[3], aliasSlot));
            }
            aliasSlot.Index++;
        }
    }

    /// <summary>
    /// Returns the given source's non-empty entries unchanged when a source exists, even an empty
    /// one, without looking at the links. Otherwise it normalizes each holder's FourthValue,
    /// reducing it to its class label when stripAlias is set.
    /// </summary>
    private static HashSet<string> CollectKeys(
        List<string>? source,
        IReadOnlyList<AccountDossier> dossiers,
        bool stripAlias)
    {
        var keys = CollectionHelpers.CreateIgnoreCaseSet();
        if (source is not null)
        {
            foreach (var key in source)
                if (key.Length > 0) keys.Add(key);
            return keys;
        }

        foreach (var item in dossiers)
        {
            if (item.Holder() is not { } holder) continue;
            string name = holder.FourthValue ?? Messages.a();
            if (stripAlias) name = global::App.Commands.TextNormalizer.GetClassLabel(name);
            string encoded = TextHelpers.Normalize(name);
            if (encoded.Length > 0) keys.Add(encoded);
        }

        return keys;
    }

    /// <summary>
    /// Strictly greater than percent of total, so exactly reaching it does not count. For example,
    /// 3 of 10 at 30 gives 300 &gt; 300, which is false. A non-positive total is exceeded by any
    /// positive count, and long arithmetic avoids overflow.
    /// </summary>
    public static bool IsAboveThreshold(
        int count,
        int total,
        int percent)
    {
        if (total <= 0) return count > 0;

        return (long)count * 100 > (long)percent * total;
    }

    /// <summary>
    /// Rounds half away from zero, so 1 of 8 (12.5) gives 13. A non-positive total yields 100 when
    /// anything was counted and 0 otherwise.
    /// </summary>
    public static int PercentOf(
        int count,
        int total)
        => total <= 0
            ? (count > 0 ? 100 : 0)
            : (int)System.Math.Round(
                100.0 * count / total,
                MidpointRounding.AwayFromZero);

    private static string FormatNumber(int value)
        => TextHelpers.FormatInt(value);

    /// <summary>
    /// A linear scan with exact, case-sensitive comparison.
    /// </summary>
    private static bool ContainsOrdinal(
        IReadOnlyList<string> values,
        string value)
    {
        foreach (var candidate in values)
            if (string.Equals(candidate, value, StringComparison.Ordinal)) return true;

        return false;
    }

    /// <summary>
    /// Checks only ASCII '0' to '9' and assumes the text has at least length characters, which the
    /// caller ensures before calling.
    /// </summary>
    private static bool StartsWithDigits(string text, int length)
    {
        for (int index = 0; index < length; index++)
            if (text[index] is < '0' or > '9') return false;

        return true;
    }
}
