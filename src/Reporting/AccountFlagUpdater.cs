/*
 * Brings one directory entry's flag integer and a marker attribute into line. Each change is
 * logged as a message on the ErrorReport and written as its own ModifyEntry call on the report's
 * user account connection. The flag value is read once and updated in memory after the first
 * write, so the second check sees the cleared bit. The method returns an event when nothing
 * changed and a report otherwise.
 */
using System;
using System.Globalization;

namespace Reporting
{
    internal static class AccountFlagUpdater
    {
        public static global::App.Columns.Lookup ApplyAccountFlags(ErrorReport report, global::Directory.SearchEntry entry, string attributeToClear, bool reset)
        {
            Guid guid = entry.ObjectGuid();
            string sAMAccountName = entry.DistinguishedName();
            // reset alone counts as a change, so a reset run returns a report even when no
            // attribute differs.
            bool changed = reset;
            int? userFlags = entry.GetInt32(global::Resources.Messages.mi());
            // An absent value defaults to 514 (512 + 2), which has bit 2 set and bit 32 clear, so
            // a missing attribute still takes the bit-2 branch below.
            int flags = userFlags.GetValueOrDefault(514);
            bool passwordNotRequired = (flags & 32) != 0;
            if (reset || passwordNotRequired)
            {
                report.AddMessage(global::Resources.Messages.pT(), new Guid?(guid));
                // -33 clears only bit 32: for example, 544 (512 + 32) becomes 512.
                int updated = flags & -33;
                if (report.ShouldSuppress())
                {
                    // -65537 also clears bit 65536 when the report suppresses. The companion
                    // attribute written with it switches between ng and pU on the same
                    // ShouldSuppress test.
                    updated &= -65537;
                }
                report.GetUserAccount().ModifyEntry(sAMAccountName, new global::Directory.DiagnosticMessage[]
                {
                    global::Directory.DiagnosticMessage.Create(global::Resources.Messages.mi(), updated.ToString(CultureInfo.InvariantCulture)),
                    global::Directory.DiagnosticMessage.Create(global::Resources.Messages.pt(), (report.ShouldSuppress() ? global::Resources.Messages.ng() : global::Resources.Messages.pU()))
                }, false);
                // Keeps the in-memory value in step with what was written, so the bit-2 write
                // below starts from it.
                flags = updated;
                changed = true;
            }
            // Writes the flags with bit 2 cleared, so 514 becomes 512. flags itself is not
            // reassigned here.
            if ((flags & 2) != 0)
            {
                report.AddMessage(global::Resources.Messages.pu(), new Guid?(guid));
                report.GetUserAccount().ModifyEntry(sAMAccountName, new global::Directory.DiagnosticMessage[]
                {
                    global::Directory.DiagnosticMessage.Create(global::Resources.Messages.mi(), ((flags & -3)).ToString(CultureInfo.InvariantCulture))
                }, false);
                changed = true;
            }
            // GetAttributeValue turns blank values into null, so a missing or whitespace attribute
            // also triggers writing AccountId.Marker. Any value that matches the marker ignoring
            // case is left alone.
            if (!string.Equals(DirectoryHelper2.GetAttributeValue(entry, global::Resources.Messages.mF()), global::App.Columns.AccountId.Marker, StringComparison.OrdinalIgnoreCase))
            {
                report.AddMessage(global::Resources.Messages.pV(), new Guid?(guid));
                report.GetUserAccount().ModifyEntry(sAMAccountName, new global::Directory.DiagnosticMessage[]
                {
                    global::Directory.DiagnosticMessage.Create(global::Resources.Messages.mF(), global::App.Columns.AccountId.Marker)
                }, false);
                changed = true;
            }
            if (reset)
            {
                // Runs after the directory writes. It saves a minimal applicant record named
                // attributeToClear into the run's report file.
                AccountMaintenance.ClearAttribute(report, attributeToClear);
            }
            if (!changed)
            {
                return report.CreateEvent(new Guid?(guid), null);
            }
            return report.CreateReport(new Guid?(guid), null);
        }
    }
}
