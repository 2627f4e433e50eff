/*
 * Moves an account entry, found by GUID, into a target container and can then rename it. It
 * returns the final DN paired with either null or, when the requested name is taken, a localized
 * label instead of a rename. Name clashes count only entries with a different GUID under the
 * container. Moving a locked entry requires auto-send to be enabled and first unprotects the
 * entry's DACL. Each directory call is bracketed by SetExceptionInfo, so a failure is recorded
 * against the Rename operation.
 */
using System;
using System.Collections.Generic;

namespace Reporting
{
    internal static class AccountRenamer
    {
        /// <summary>
        /// When the parent differs from container: resolve a clash on the current CN by renaming to
        /// a suffixed name, unprotect a locked entry, move, and re-read. Afterwards, rename to
        /// cnFinal if it differs and is free.
        /// </summary>
        public static KeyValuePair<string, string> RenameAccount(ErrorReport report, Guid id, string container, string cnFinal, string suffix)
        {
            global::Directory.SearchEntry entry = PageValidator.FindPage(report, id) ?? throw new global::Core.ServiceException(global::Resources.Messages.pJ(), global::Advisor.AdErrorMessages.LookupMessageByTag(global::Resources.Messages.pJ()), 200, null);
            string dn = entry.DistinguishedName();
            string value = null;
            // The DN's RemainingAfterComma part is compared with container ignoring case. A match
            // skips the whole move, including the lock check.
            if (!global::Core.StringEscaper.AreEqualIgnoreCase(global::Core.StringEscaper.RemainingAfterComma(dn), container))
            {
                bool locked = PageValidator.IsLocked(report, entry);
                if (locked && !report.IsAutoSendEnabled())
                {
                    throw new global::Core.ServiceException(global::Resources.Messages.pW(), global::Advisor.AdErrorMessages.LookupMessageByTag(global::Resources.Messages.pW()), 200, null);
                }
                string cn = DirectoryHelper2.GetDisplayName(entry);
                // Another account with the same CN in the destination forces a rename to
                // BuildDisplayName's suffixed name before the move.
                if (AccountRenamer.HasConflictingAccount(report, container, cn, id))
                {
                    string newName = AccountRenamer.BuildDisplayName(DirectoryHelper2.GetAttributeValue(entry, global::Resources.Messages.mD()), cn, suffix);
                    report.AddMessage(global::Resources.Messages.pw(), new Guid?(id));
                    report.SetExceptionInfo(DirectoryOperation.Rename);
                    // RenameEntry returns the new DN, which the move then uses.
                    dn = report.GetUserAccount().RenameEntry(dn, global::Resources.Messages.Oe() + global::Core.StringEscaper.EscapeDnValue(newName));
                }
                if (locked)
                {
                    report.AddMessage(global::Resources.Messages.pX(), new Guid?(id));
                    report.GetUserAccount().SetDaclProtected(id, false);
                }
                report.AddMessage(global::Resources.Messages.px(), new Guid?(id));
                report.SetExceptionInfo(DirectoryOperation.Rename);
                dn = report.GetUserAccount().MoveEntry(dn, container, null);
                report.SetExceptionInfo(DirectoryOperation.None);
                // Re-reads the entry after the move, so the CN and DN below reflect the
                // directory's result. An entry that can no longer be found throws.
                entry = PageValidator.FindPage(report, id) ?? throw new global::Core.ServiceException(global::Resources.Messages.pJ(), global::Advisor.AdErrorMessages.LookupMessageByTag(global::Resources.Messages.pJ()), 200, null);
                dn = entry.DistinguishedName();
            }
            string currentCn = DirectoryHelper2.GetDisplayName(entry);
            // Skipped when cnFinal is null or empty, or equal to the current CN ordinally; a
            // change of case alone still renames.
            if (!string.IsNullOrEmpty(cnFinal) && !string.Equals(currentCn, cnFinal, StringComparison.Ordinal))
            {
                if (AccountRenamer.HasConflictingAccount(report, container, cnFinal, id))
                {
                    // A clash does not throw: the DN is returned unchanged, with this label as the
                    // pair's value. On success the value stays null.
                    value = AccountRenamer.GetProviderLabel();
                }
                else
                {
                    report.AddMessage(global::Resources.Messages.pY(), new Guid?(id));
                    report.SetExceptionInfo(DirectoryOperation.Rename);
                    dn = report.GetUserAccount().RenameEntry(dn, global::Resources.Messages.Oe() + global::Core.StringEscaper.EscapeDnValue(cnFinal));
                    report.SetExceptionInfo(DirectoryOperation.None);
                }
            }
            return new KeyValuePair<string, string>(dn, value);
        }
        public static string GetProviderLabel() { return global::App.Commands.Localizer.Translate(global::Resources.Messages.pv()); }
        /// <summary>
        /// Uses nomAffiche, or cn when it is blank, then appends the EB, suffix and Eb tail,
        /// cutting the name so the total stays within 64 characters. With a 10-character tail, a
        /// 70-character name is cut to 54 and trailing whitespace trimmed. A tail of 64 or more
        /// leaves no name, and the result is the tail alone.
        /// </summary>
        public static string BuildDisplayName(string nomAffiche, string cn, string suffix)
        {
            string name = (string.IsNullOrEmpty(nomAffiche) ? cn : nomAffiche);
            string tail = global::Resources.Messages.EB() + suffix + global::Resources.Messages.Eb();
            int available = 64 - tail.Length;
            if (name.Length > available)
            {
                name = name.Substring(0, Math.Max(0, available)).TrimEnd(Array.Empty<char>());
            }
            return name + tail;
        }

        /// <summary>
        /// Searches under searchBase with the name filter and returns true on the first hit whose
        /// GUID differs from id, so the entry itself never counts as a clash.
        /// </summary>
        public static bool HasConflictingAccount(ErrorReport report, string searchBase, string name, Guid id)
        {
            IReadOnlyList<global::Directory.SearchEntry> entries = report.GetUserAccount().SearchEntries(new ChannelRequest(searchBase, global::Directory.ResultCode.Warning, global::Advisor.LdapFilters.BuildNameFilter(name), DirectoryHelper2.ToAttributeArray(Array.Empty<string>()), 500, SecurityDescriptorMode.None));
            using (IEnumerator<global::Directory.SearchEntry> enumerator = entries.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    if (enumerator.Current.ObjectGuid() != id)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
