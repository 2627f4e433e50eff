/*
 * Exports person entries from a directory session into a single-table document: a header row from
 * ExportAttributes, then one row per entry sorted by DN ignoring case. Entries with flag bit 2 set
 * are skipped unless includeDisabled, and the skipped count becomes a note. More than MaxResults
 * data rows aborts with a 400 ServiceException. Connect, WrapError and NormalizeServerName are
 * small helpers for opening a credentialed session, converting directory errors and choosing a
 * server name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Reporting
{
    public static class DirectoryExporter
    {
        /// <summary>
        /// Wraps the connector's credential-based connection, made with the settings' server and
        /// enabled flag, in a ManagedSession.
        /// </summary>
        public static IDirectorySession Connect(CredentialSettings settings) { return new global::ActiveDirectorySync.ManagedSession(new global::Advisor.LdapConnector().ConnectWithCredential(settings.GetServer(), settings.IsEnabled(), settings.ToCredential())); }
        /// <summary>
        /// Only DirectoryException is converted; any other exception is returned as it is.
        /// </summary>
        public static Exception WrapError(Exception error, string server) { return error is global::Directory.DirectoryException ? DirectoryHelper2.ToDirectoryException(error, server, false) : error; }
        /// <summary>
        /// A blank or whitespace server falls back to the session source's DNS host name; otherwise
        /// the trimmed value is used.
        /// </summary>
        public static string NormalizeServerName(IDirectorySession session, string server) { return ((server.Trim().Length > 0) ? server.Trim() : session.GetSource().DnsHostName()); }
        public const int MaxResults = 20000;
        public const string DirectoryLabel = "Annuaire";
        public static readonly string[] ExportAttributes = new string[]
        {
            global::Resources.Messages.pE(),
            global::Resources.Messages.pe(),
            global::Resources.Messages.pF(),
            global::Resources.Messages.pf()
        };
        /// <summary>
        /// Per-entry attributes: the two text columns, the name attribute me and the flag integer
        /// mi, alongside lw and mO.
        /// </summary>
        private static readonly string[] SearchAttributes = new string[]
        {
            global::Resources.Messages.lw(),
            global::Resources.Messages.mO(),
            global::Resources.Messages.md(),
            global::Resources.Messages.mE(),
            global::Resources.Messages.me(),
            global::Resources.Messages.mi()
        };
        public static global::App.Accounts.Document ExportPersons(IDirectorySession session, string searchBase, NameMode nameMode, bool includeDisabled)
        {
            IReadOnlyList<global::Directory.SearchEntry> entries = session.Query(new ChannelRequest(searchBase, global::Directory.ResultCode.Failure, global::Resources.Messages.Ph(), DirectoryExporter.SearchAttributes, 500, SecurityDescriptorMode.None));
            List<string[]> rows = new List<string[]>
            {
                DirectoryExporter.ExportAttributes.ToArray<string>()
            };
            int skipped = 0;
            // Sorting by DN gives a row order that does not depend on the order the directory
            // returns.
            foreach (global::Directory.SearchEntry entry in entries.OrderBy(t => t.DistinguishedName(), StringComparer.OrdinalIgnoreCase))
            {
                int? userFlags = entry.GetInt32(global::Resources.Messages.mi());
                // A missing flag value counts as 0, so such entries are always exported.
                int valueOrDefault = userFlags.GetValueOrDefault();
                if (includeDisabled || (valueOrDefault & 2) == 0)
                {
                    // NameMode.Attribute reads the me attribute, trimmed; any other mode derives
                    // the name from the DN through ResolveNameFromDn.
                    string name = ((nameMode == NameMode.Attribute) ? (entry.GetFirstString(global::Resources.Messages.me()) ?? global::Resources.Messages.a()).Trim() : DirectoryExporter.ResolveNameFromDn(entry.DistinguishedName()));
                    rows.Add(new string[]
                    {
                            (entry.GetFirstString(global::Resources.Messages.mE()) ?? global::Resources.Messages.a()).Trim(),
                            (entry.GetFirstString(global::Resources.Messages.md()) ?? global::Resources.Messages.a()).Trim(),
                            name,
                            entry.ObjectGuid().ToString(global::Resources.Messages.aa(), CultureInfo.InvariantCulture)
                    });
                    // rows holds the header too, hence the minus one. The check trips on the
                    // 20001st data row, so exactly 20000 rows are allowed.
                    if (rows.Count - 1 > 20000)
                    {
                        throw new global::Core.ServiceException(global::Resources.Messages.pb(), global::App.Commands.Localizer.Format(global::Resources.Messages.pC(), DirectoryExporter.MaxResults), 400, null);
                    }
                }
                else
                {
                    skipped++;
                }
            }
            List<global::App.Accounts.LineBlock> notes = new List<global::App.Accounts.LineBlock>();
            if (skipped > 0)
            {
                // Only added when something was skipped; the note carries the count.
                notes.Add(new global::App.Accounts.LineBlock(global::Resources.Messages.pc(), global::App.Commands.Localizer.Format(global::Resources.Messages.pD(), skipped), null));
            }
            return new global::App.Accounts.Document(global::Access.SourceFormat.Table, null, null, new global::App.Accounts.Table[]
            {
                    new global::App.Accounts.Table(global::Resources.Messages.pd(), rows)
            }, false, global::App.Accounts.Marker.Empty, notes);
        }
        /// <summary>
        /// Returns the unescaped RemainingAfterComma part of the DN, or Messages.a() when that part
        /// is empty.
        /// </summary>
        public static string ResolveNameFromDn(string distinguishedName) { string remainder = global::Core.StringEscaper.RemainingAfterComma(distinguishedName); return ((remainder.Length != 0) ? global::Core.StringEscaper.UnescapeValue(remainder) : global::Resources.Messages.a()); }
    }
}
