/*
 * Runs the whole preparation of a shared location against an IDocumentStore and records every
 * finding in a ValidationReport. The checks come first: option values, store state, the location's
 * type and content, the two names loaded from the Path and Domain options, and any existing share.
 * Any Error or Fatal entry stops the run at the next checkpoint. It then creates the location,
 * compares and writes its access rules, creates or corrects the share and its permissions, and
 * sets a flag bit, reading each write back. When options.Recursive() is true, the same path logs
 * Info entries for what would change and writes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace App.Commands
{
    // Construit le compte rendu de préparation : validation des options,
    // vérifications, application optionnelle puis vérification finale.
    public static class ReportBuilder
    {
        /// <summary>
        /// Returns early wherever HasBlockingMessages is true at a checkpoint, so later steps can
        /// assume every earlier check passed. Exceptions accepted by IsHandledError become report
        /// entries; any other exception leaves the method.
        /// </summary>
        public static ValidationReport BuildReport(CommandOptions options, IDocumentStore store)
        {
            ValidationReport report = new ValidationReport(options.Recursive());
            // The null tests below use options.Server() rather than this normalized value, so
            // their outcome does not depend on what NormalizePath does with null.
            string server = SecurityHelpers.NormalizePath(options.Server());
            string share = options.Share() ?? Resources.Messages.a();
            report.AddNote(Localizer.Format(Resources.Messages.aIQ(), new object[] { options.Server() == null ? Localizer.Translate(Resources.Messages.aIq()) : server, options.Share() ?? Localizer.Translate(Resources.Messages.aIq()) }));
            // All three input problems are collected before the first checkpoint, so a single run
            // reports every invalid option at once.
            string error = SecurityHelpers.ResolvePath(options.Server() == null ? null : server, store.ListNames());
            if (error != null)
            {
                report.AddMessage(Severity.Error, error);
            }
            error = SecurityHelpers.ValidateName(options.Share());
            if (error != null)
            {
                report.AddMessage(Severity.Error, error);
            }
            if (options.Path() == null)
            {
                report.AddMessage(Severity.Error, MessageText.NoteText);
            }
            if (report.HasBlockingMessages())
            {
                return report;
            }
            if (!store.IsOpen())
            {
                report.AddMessage(Severity.Error, MessageText.WarningText);
                return report;
            }
            string location = store.GetPath();
            report.AddNote(Localizer.Format(Resources.Messages.aIR(), new object[] { location }));
            Access.TypeSupport status = store.ReadStatus(server);
            // Both named location types are refused with one message, and any other non-default
            // status with another. Only the default status goes on to the content check.
            if (status == Access.TypeSupport.Reseau || status == Access.TypeSupport.Amovible)
            {
                report.AddMessage(Severity.Error, MessageText.ItemText(server));
            }
            else if (status != default(Access.TypeSupport))
            {
                report.AddMessage(Severity.Error, MessageText.ItemNotice(server));
            }
            else
            {
                string content = store.ReadContent(server);
                // Null content or either of two resource values is accepted; any other content is
                // reported together with the value found.
                if (content != null && !string.Equals(content, Resources.Messages.aIr(), StringComparison.OrdinalIgnoreCase) && !string.Equals(content, Resources.Messages.aIS(), StringComparison.OrdinalIgnoreCase))
                {
                    report.AddMessage(Severity.Error, MessageText.PairNotice(server, content));
                }
            }
            string source = store.LoadText(options.Path());
            if (source == null)
            {
                report.AddMessage(Severity.Error, MessageText.PairWarning(Localizer.Translate(Resources.Messages.aIs()), options.Path()));
            }
            // Without a Domain option a fixed resource value is used instead of a lookup, so only
            // an explicit Domain can fail to load.
            string target = ((options.Domain() == null) ? Resources.Messages.aIT() : store.LoadText(options.Domain()));
            if (target == null)
            {
                report.AddMessage(Severity.Error, MessageText.PairWarning(Localizer.Translate(Resources.Messages.aIt()), options.Domain()));
            }
            // Both names are needed for the conflict check and the rule set. The run stops here if
            // either failed to load, after both failures have been reported.
            if (source == null || target == null)
            {
                return report;
            }
            string sourceName = DisplayName(store, source);
            string targetName = DisplayName(store, target);
            error = SecurityHelpers.BuildConflictMessage(source, target, sourceName, targetName);
            if (error != null)
            {
                report.AddMessage(Severity.Error, error);
            }
            report.AddNote(Localizer.Format(Resources.Messages.aIU(), new object[] { sourceName, source }));
            report.AddNote(Localizer.Format(Resources.Messages.aIu(), new object[] { targetName, target, (options.Domain() == null) ? Localizer.Translate(Resources.Messages.aIV()) : Resources.Messages.a() }));
            // Later steps run only if the block below ran, so from then on a null entry means
            // Resolve found no share.
            EntryInfo entry = null;
            if (!report.HasBlockingMessages())
            {
                try
                {
                    entry = store.Resolve(share);
                }
                catch (Exception ex) when (IsHandledError(ex))
                {
                    report.AddMessage(Severity.Error, MessageText.JoinText(Localizer.Format(Resources.Messages.aIv(), new object[] { share }), ex.Message));
                    return report;
                }
                // An existing share must be valid and must point at the same location as the
                // Server option. The comparison goes through AreSamePaths instead of plain string
                // equality.
                if (entry != null && !entry.IsValid)
                {
                    report.AddMessage(Severity.Error, MessageText.PathError(share));
                }
                else if (entry != null && !SecurityHelpers.AreSamePaths(entry.Description, server))
                {
                    report.AddMessage(Severity.Error, MessageText.TripleText(share, entry.Description, server));
                }
                if (store.IsLocked(server))
                {
                    report.AddMessage(Severity.Error, MessageText.ItemWarning(server));
                }
            }
            if (report.HasBlockingMessages())
            {
                return report;
            }
            // From here on, problems that do not stop the run are logged as Warning entries.
            if (store.IsDirty())
            {
                report.AddMessage(Severity.Warning, MessageText.CautionText);
            }
            if (!SecurityHelpers.IsHiddenShare(share))
            {
                report.AddMessage(Severity.Warning, MessageText.RepeatedNameText(share));
            }
            // simulate is the Recursive option. pending is the level for changes: Info when they
            // are only planned, Debug when they are actually made.
            bool simulate = options.Recursive();
            Severity pending = (simulate ? Severity.Info : Severity.Debug);
            // Creating the location is the first write. In simulation a missing location is only
            // announced with an Info entry.
            if (store.Exists(server))
            {
                report.AddMessage(Severity.Trace, MessageText.AccountText(server));
            }
            else if (simulate)
            {
                report.AddMessage(Severity.Info, MessageText.AccountWarning(server));
            }
            else
            {
                try
                {
                    store.Create(server);
                }
                catch (Exception ex) when (IsHandledError(ex))
                {
                    report.AddMessage(Severity.Fatal, MessageText.JoinText(Localizer.Format(Resources.Messages.aIW(), new object[] { server }), ex.Message));
                    return report;
                }
                report.AddMessage(Severity.Debug, MessageText.AccountNotice(server));
            }
            IReadOnlyList<Record> rules = SecurityHelpers.BuildAccessRules(source, target);
            DescripteurDossier existing = null;
            if (store.Exists(server))
            {
                try
                {
                    existing = store.Lookup(server);
                }
                catch (Exception ex) when (IsHandledError(ex))
                {
                    report.AddMessage(Severity.Fatal, MessageText.JoinText(Localizer.Format(Resources.Messages.aIw(), new object[] { server }), ex.Message));
                    return report;
                }
            }
            RecordSet plan = ComparaisonRegles.Comparer(existing, rules);
            report.SetExitCode(plan.Extras.Count);
            if (!simulate && !plan.IsEmpty)
            {
                try
                {
                    store.Store(server, rules);
                    // The rules are read back and compared again. A non-empty difference after
                    // writing ends the run as Fatal.
                    if (!ComparaisonRegles.Comparer(store.Lookup(server), rules).IsEmpty)
                    {
                        report.AddMessage(Severity.Fatal, MessageText.AccountError(server));
                        return report;
                    }
                }
                catch (Exception ex) when (IsHandledError(ex))
                {
                    report.AddMessage(Severity.Fatal, MessageText.JoinText(Localizer.Format(Resources.Messages.aIX(), new object[] { server }), ex.Message));
                    return report;
                }
            }
            // When plan.Flagged is set, the line carries plan.Limit at the pending level, worded
            // for simulation or for an applied change. Otherwise a fixed InfoText line is logged
            // at Trace.
            report.AddMessage((plan.Flagged ? pending : Severity.Trace), plan.Flagged ? (simulate ? MessageText.CountNotice(plan.Limit) : MessageText.CountSummary(plan.Limit)) : MessageText.InfoText);
            // Each wanted rule is logged at Trace if the same Record instance appears in
            // plan.Primary, and at the pending level otherwise. The match is by reference, so only
            // instances taken from rules can match.
            foreach (Record rule in rules)
            {
                bool present = false;
                foreach (Record item in plan.Primary)
                {
                    if (ReferenceEquals(item, rule))
                    {
                        present = true;
                    }
                }
                report.AddMessage((!present) ? pending : Severity.Trace, MessageText.RecordText(DisplayName(store, rule.Name), rule));
            }
            // granted means some extra entry names the reserved account. previouslyGranted means
            // the existing rules held a flagged entry for it, and it is only checked when the plan
            // is flagged. DetailText is skipped when granted; otherwise it is logged at the
            // pending level if previouslyGranted, and at Trace if not.
            bool granted = false;
            foreach (Record extra in plan.Extras)
            {
                if (IsReservedAccount(extra))
                {
                    granted = true;
                }
            }
            bool previouslyGranted = false;
            if (existing != null && plan.Flagged)
            {
                foreach (Record item in existing.Entrees())
                {
                    if (item.Flagged && IsReservedAccount(item))
                    {
                        previouslyGranted = true;
                    }
                }
            }
            if (!granted)
            {
                report.AddMessage((previouslyGranted ? pending : Severity.Trace), MessageText.DetailText);
            }
            foreach (Record extra in plan.Extras)
            {
                // An entry with an empty name gets a translated placeholder instead of a
                // display-name lookup.
                string name = ((extra.Name.Length == 0) ? Localizer.Translate(Resources.Messages.aIx()) : DisplayName(store, extra.Name));
                report.AddMessage(pending, simulate ? MessageText.RecordWarning(name, extra) : MessageText.RecordNotice(name, extra));
            }
            // The share's own permissions are always these fixed base rules, whatever rules were
            // written to the location above.
            IReadOnlyList<Record> shareRules = SecurityHelpers.GetBaseAccessRules();
            bool applied = false;
            if (entry == null)
            {
                if (simulate)
                {
                    report.AddMessage(Severity.Info, MessageText.LinkText(share, server));
                }
                else
                {
                    try
                    {
                        store.SaveRecord(share, server, SecurityHelpers.GetDefaultFolder(), RecordCodec.Encode(shareRules));
                    }
                    catch (Exception ex) when (IsHandledError(ex))
                    {
                        report.AddMessage(Severity.Fatal, MessageText.JoinText(Localizer.Format(Resources.Messages.aIY(), new object[] { share }), ex.Message));
                        return report;
                    }
                    report.AddMessage(Severity.Debug, MessageText.PairError(share, server));
                    applied = true;
                }
            }
            else
            {
                // An unreadable descriptor takes the else branch, so it is rewritten with the base
                // rules and described with a fixed resource text.
                IReadOnlyList<Record> current = TryDecode(entry.Descriptor, out var readable);
                if (readable && ComparaisonRegles.MemesEntrees(current, shareRules))
                {
                    report.AddMessage(Severity.Trace, MessageText.LinkNotice(share, entry.Description));
                }
                else
                {
                    string description = DescribeRecords(store, current, readable);
                    if (simulate)
                    {
                        report.AddMessage(Severity.Info, MessageText.LinkError(share, description));
                    }
                    else
                    {
                        try
                        {
                            store.SaveBytes(share, RecordCodec.Encode(shareRules));
                        }
                        catch (Exception ex) when (IsHandledError(ex))
                        {
                            report.AddMessage(Severity.Fatal, MessageText.JoinText(Localizer.Format(Resources.Messages.aIy(), new object[] { share }), ex.Message));
                            return report;
                        }
                        report.AddMessage(Severity.Debug, MessageText.LinkWarning(share, description));
                        applied = true;
                    }
                }
            }
            // In simulation, a share that does not exist yet has no flags to read, so the flag
            // step is announced directly.
            if (entry == null && simulate)
            {
                report.AddMessage(Severity.Info, MessageText.LabelText);
            }
            else
            {
                try
                {
                    // Flags come from the share resolved earlier. If the share was just created,
                    // it is resolved again to read its current value, and a missing share counts
                    // as 0.
                    int flags = entry?.Index ?? 0;
                    if (entry == null)
                    {
                        flags = store.Resolve(share)?.Index ?? 0;
                    }
                    // If bit 2048 is already set there is nothing to do. Otherwise the flags are
                    // written back with that bit added and every other bit kept; for example, 0x1
                    // becomes 0x801.
                    if ((flags & 2048) != 0)
                    {
                        report.AddMessage(Severity.Trace, MessageText.ErrorText);
                    }
                    else if (simulate)
                    {
                        report.AddMessage(Severity.Info, MessageText.LabelText);
                    }
                    else
                    {
                        store.SaveVersion(share, flags | 2048);
                        report.AddMessage(Severity.Debug, MessageText.HintText);
                        applied = true;
                    }
                }
                catch (Exception ex) when (IsHandledError(ex))
                {
                    report.AddMessage(Severity.Fatal, MessageText.JoinText(Localizer.Format(Resources.Messages.aIZ(), new object[] { share }), ex.Message));
                    return report;
                }
            }
            // The share is read back only after a real write. It must exist, point at the
            // location, carry exactly the base rules and report IsLimited, or the run ends as
            // Fatal.
            if (applied)
            {
                try
                {
                    EntryInfo check = store.Resolve(share);
                    IReadOnlyList<Record> checkRules = ((check == null) ? null : TryDecode(check.Descriptor, out _));
                    if (check == null || !SecurityHelpers.AreSamePaths(check.Description, server) || !ComparaisonRegles.MemesEntrees(checkRules, shareRules) || !check.IsLimited)
                    {
                        report.AddMessage(Severity.Fatal, MessageText.GroupText(share));
                        return report;
                    }
                }
                catch (Exception ex) when (IsHandledError(ex))
                {
                    report.AddMessage(Severity.Fatal, MessageText.JoinText(Localizer.Format(Resources.Messages.aIz(), new object[] { share }), ex.Message));
                    return report;
                }
            }
            // Details is set only when the run reaches this point, so ToText prints this block
            // only for a run that finished.
            report.Details = SecurityHelpers.BuildUncPath(location, share);
            return report;
        }

        /// <summary>
        /// This is the filter for the catch clauses above. The listed exception types, including
        /// their subclasses since "is" is used, become report entries. Any other exception passes
        /// through BuildReport to its caller.
        /// </summary>
        public static bool IsHandledError(Exception value)
        {
            if (!(value is DecodeException) && !(value is UnauthorizedAccessException) && !(value is IOException) && !(value is ArgumentException) && !(value is InvalidOperationException) && !(value is NotSupportedException) && !(value is System.Security.SecurityException) && !(value is System.Runtime.InteropServices.ExternalException))
            {
                return value is System.Security.Principal.IdentityNotMappedException;
            }
            return true;
        }

        /// <summary>
        /// Compares the name with one resource value, ignoring case.
        /// </summary>
        private static bool IsReservedAccount(Record record)
        {
            return string.Equals(record.Name, Resources.Messages.aiA(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A localized name from SecurityHelpers takes priority; the store is asked only when that
        /// returns null.
        /// </summary>
        private static string DisplayName(IDocumentStore store, string name)
        {
            return SecurityHelpers.GetLocalizedAccountName(name) ?? store.ReadName(name);
        }

        /// <summary>
        /// readable becomes false only when decoding throws FormatException or ArgumentException.
        /// Null data returns null with readable still true, so a missing descriptor can be told
        /// apart from an undecodable one.
        /// </summary>
        private static IReadOnlyList<Record> TryDecode(byte[] data, out bool readable)
        {
            readable = true;
            if (data == null)
            {
                return null;
            }
            try
            {
                return RecordCodec.Decode(data);
            }
            catch (FormatException)
            {
                readable = false;
                return null;
            }
            catch (ArgumentException)
            {
                readable = false;
                return null;
            }
        }

        /// <summary>
        /// The order of checks decides the text: unreadable first, then missing, then empty.
        /// Otherwise each record becomes its name, a space, a marker when it is not Visible, and a
        /// short code label, with a separator resource between records.
        /// </summary>
        private static string DescribeRecords(IDocumentStore store, IReadOnlyList<Record> records, bool readable)
        {
            if (!readable)
            {
                return Resources.Messages.aia();
            }
            if (records == null)
            {
                return Localizer.Translate(Resources.Messages.aiB());
            }
            if (records.Count == 0)
            {
                return Localizer.Translate(Resources.Messages.aib());
            }
            StringBuilder builder = new StringBuilder();
            foreach (Record record in records)
            {
                if (builder.Length > 0)
                {
                    builder.Append(Resources.Messages.fL());
                }
                builder.Append(record.Name.Length == 0 ? Localizer.Translate(Resources.Messages.aIx()) : DisplayName(store, record.Name))
                    .Append(' ')
                    .Append(record.Visible ? Resources.Messages.a() : Localizer.Translate(Resources.Messages.aiC()))
                    .Append(CodeLabels.DescribeShort(record.Id));
            }
            return builder.ToString();
        }
    }
}
