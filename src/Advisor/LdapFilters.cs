/*
 * Holds fixed LDAP search filters and builds parameterized ones. Each Build method wraps a value
 * between a prefix and a suffix taken from resources, and the value first passes through
 * StringEscaper, or through EscapeBytes for binary SIDs. The two BuildAnyGuidFilter overloads
 * combine many values into one filter and return null when nothing usable was given.
 */
using System;
using Core;

namespace Advisor
{
    public static class LdapFilters
    {
        public const string AnyObjectFilter = "(objectClass=*)";

        public const string PersonFilter = "(objectCategory=person)";

        public const string TaggedPersonFilter = "(&(objectCategory=person)(employeeType=ComptesAD:*))";

        public const string GroupFilter = "(objectClass=group)";

        public const string TaggedGroupFilter = "(&(objectClass=group)(adminDescription=ComptesAD:*))";

        public const string AllUsersGroupFilter = "(&(objectClass=group)(adminDescription=ComptesAD:tous))";

        public const string StatusGroupFilter = "(&(objectClass=group)(adminDescription=ComptesAD:etat))";

        public const string AnyAccountNameFilter = "(sAMAccountName=*)";

        /// <summary>
        /// Matches any entry that lacks the person category or lacks the user class, which is the
        /// complement of a match on both.
        /// </summary>
        public const string NonUserObjectFilter = "(|(!(objectCategory=person))(!(objectClass=user)))";

        public const string OrganizationalUnitFilter = "(objectClass=organizationalUnit)";

        public const string StudentPersonFilter = "(&(objectCategory=person)(employeeType=ComptesAD:eleve))";

        public const string PasswordSettingsFilter = "(objectClass=msDS-PasswordSettings)";

        public const string NtdsSettingsFilter = "(objectCategory=nTDSDSA)";

        public const string AzureSyncAccountFilter = "(&(objectCategory=person)(sAMAccountName=MSOL_*))";

        /// <summary>
        /// The wildcard keyword terms catch service connection points whose keywords contain either
        /// substring anywhere.
        /// </summary>
        public const string AzureAdConnectPointFilter = "(&(objectClass=serviceConnectionPoint)(|(keywords=*AzureADConnect*)(keywords=*Microsoft Entra*)))";

        public const string CrossRefFilter = "(objectClass=crossRef)";

        public static string BuildNameFilter(string value) => Resources.Messages.qi() + StringEscaper.EscapeFilterValue(value) + Resources.Messages.Eb();

        public static string BuildUserFilter(string value) => Resources.Messages.qJ() + StringEscaper.EscapeFilterValue(value) + Resources.Messages.Eb();

        public static string BuildGroupFilter(string value) => Resources.Messages.qj() + StringEscaper.EscapeFilterValue(value) + Resources.Messages.Eb();

        public static string BuildAttributeFilter(string value) => Resources.Messages.qK() + StringEscaper.EscapeFilterValue(value) + Resources.Messages.qk();

        public static string BuildContainerFilter(string value) => Resources.Messages.qL() + StringEscaper.EscapeFilterValue(value) + Resources.Messages.qk();

        public static string BuildLoginFilter(string value) => Resources.Messages.ql() + StringEscaper.EscapeFilterValue(value) + Resources.Messages.Eb();

        public static string BuildAttributePairFilter(string first, string second) => Resources.Messages.qM() + StringEscaper.EscapeFilterValue(first) + Resources.Messages.qm() + StringEscaper.EscapeFilterValue(second) + Resources.Messages.qk();

        public static string BuildComputerFilter(string value) => Resources.Messages.qN() + StringEscaper.EscapeFilterValue(value) + Resources.Messages.Eb();

        public static string BuildDomainFilter(string value) => Resources.Messages.qn() + StringEscaper.EscapeFilterValue(value) + Resources.Messages.qk();

        public static string BuildGuidFilter(Guid value) => Resources.Messages.qO() + StringEscaper.EscapeGuid(value) + Resources.Messages.Eb();

        /// <summary>
        /// The input is a SID in string form. ParseSid converts it to binary, and EscapeBytes
        /// writes each resulting byte as an escaped byte.
        /// </summary>
        public static string BuildBinaryValueFilter(string value) => Resources.Messages.qo() + EscapeBytes(global::Directory.SearchEntry.ParseSid(value)) + Resources.Messages.Eb();

        public static string BuildServiceFilter(string value) => Resources.Messages.qP() + StringEscaper.EscapeFilterValue(value) + Resources.Messages.qk();

        /// <summary>
        /// Appends one GUID term per value after the resource prefix, then a single closing ')'.
        /// For example, two GUIDs give the prefix, two terms and one final ')'. An empty sequence
        /// returns null rather than a filter with no terms, so callers must check for null.
        /// </summary>
        public static string BuildAnyGuidFilter(System.Collections.Generic.IEnumerable<Guid> values)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(Resources.Messages.pP());
            int count = 0;
            foreach (Guid value in values)
            {
                builder.Append(Resources.Messages.qO()).Append(StringEscaper.EscapeGuid(value)).Append(')');
                count++;
            }
            if (count == 0)
            {
                return null;
            }
            return builder.Append(')').ToString();
        }

        /// <summary>
        /// Accepts mixed strings and skips nulls. An item starting with the qp prefix whose text
        /// after the first five characters parses as a GUID becomes a GUID term. An item starting
        /// with the qQ prefix becomes a name term built from the text after the first four
        /// characters. Prefix checks are ordinal, so they are case-sensitive.
        /// </summary>
        public static string BuildAnyGuidFilter(System.Collections.Generic.IEnumerable<string> values)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(Resources.Messages.pP());
            int count = 0;
            foreach (string item in values)
            {
                if (item == null)
                {
                    continue;
                }
                if (item.StartsWith(Resources.Messages.qp(), StringComparison.Ordinal) && Guid.TryParse(item.Substring(5), out var guid))
                {
                    builder.Append(Resources.Messages.qO()).Append(StringEscaper.EscapeGuid(guid)).Append(')');
                    count++;
                }
                else if (item.StartsWith(Resources.Messages.qQ(), StringComparison.Ordinal))
                {
                    builder.Append(Resources.Messages.qj()).Append(StringEscaper.EscapeFilterValue(item.Substring(4))).Append(')');
                    count++;
                }
            }
            // Returns null when no item produced a term, even if the input was not empty.
            if (count == 0)
            {
                return null;
            }
            return builder.Append(')').ToString();
        }

        /// <summary>
        /// Each byte becomes a backslash followed by the byte formatted with the hk format string
        /// in invariant culture. The builder is presized at three characters per byte.
        /// </summary>
        public static string EscapeBytes(byte[] bytes)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(bytes.Length * 3);
            foreach (byte value in bytes)
            {
                builder.Append('\\').Append(value.ToString(Resources.Messages.hk(), System.Globalization.CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }
    }
}
