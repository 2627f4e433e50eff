/*
 * Shared directory helpers for the Reporting code. They fetch the document's client, build
 * attribute lists, read entry values, order entries by a RID-and-GUID key, find privileged groups,
 * classify accounts that must be left alone, and map failures to ServiceException.
 * GetAllowedGroups caches its set of group DNs per client in a ConditionalWeakTable, so the search
 * runs once per client object. ClassifyAccount and IsMemberOf take that set and test an entry's mp
 * values against it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Reporting
{
    internal static class DirectoryHelper2
    {
        /// <summary>
        /// The client travels in document.Notes; any other value there, including null, throws a
        /// ServiceException whose details carry the document title.
        /// </summary>
        public static global::ActiveDirectorySync.IDirectoryClient GetDirectory(global::Models.Document document)
        {
            global::ActiveDirectorySync.IDirectoryClient client = document.Notes as global::ActiveDirectorySync.IDirectoryClient;
            if (client != null)
            {
                return client;
            }
            global::Core.DataBag details = new global::Core.DataBag();
            details[global::Resources.Messages.ft()] = document.Title;
            throw new global::Core.ServiceException(global::Resources.Messages.gA(), global::App.Commands.Localizer.Translate(global::Resources.Messages.pO()), 200, details);
        }
        /// <summary>
        /// Refuses with 409 while the document IsOpen; the message is the translated application
        /// name.
        /// </summary>
        public static void EnsureNotLocked(global::Models.Document document) { if (document.IsOpen()) { throw new global::Core.ServiceException(global::Resources.Messages.ho(), GetApplicationName(), 409, null); } }
        public static string[] ToAttributeArray(params string[] attributs) { return AdAttributeHelpers.WithRequiredAttributes(attributs); }
        /// <summary>
        /// Appends each supplement not already present, comparing ignoring case, while keeping the
        /// original order and any duplicates in attributes. The list is then passed to
        /// WithRequiredAttributes.
        /// </summary>
        public static string[] MergeAttributes(IReadOnlyList<string> attributes, params string[] supplements)
        {
            List<string> list = new List<string>(attributes);
            foreach (string supplement in supplements)
            {
                if (!ListContains(list, supplement))
                {
                    list.Add(supplement);
                }
            }
            return AdAttributeHelpers.WithRequiredAttributes(list);
        }

        private static bool ListContains(IReadOnlyList<string> values, string value)
        {
            foreach (string item in values)
            {
                if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Null, empty and whitespace-only first values all come back as null, so callers test for
        /// null alone.
        /// </summary>
        public static string GetAttributeValue(global::Directory.SearchEntry entry, string attribute)
        {
            string value = entry.GetFirstString(attribute);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
            return null;
        }

        public static bool ContainsIgnoreCase(IEnumerable<string> values, string value)
        {
            foreach (string item in values)
            {
                if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Falls back to the whole DN, unescaped, when the mo attribute is blank.
        /// </summary>
        public static string GetDisplayName(global::Directory.SearchEntry entry)
        {
            return DirectoryHelper2.GetAttributeValue(entry, global::Resources.Messages.mo()) ?? global::Core.StringEscaper.UnescapeValue(entry.DistinguishedName());
        }

        /// <summary>
        /// Returns the last mQ value, or Messages.a() when there is none; ClassifyAccount compares
        /// it with MK.
        /// </summary>
        public static string GetLastValue(global::Directory.SearchEntry entry)
        {
            IReadOnlyList<string> values = entry.GetStringValues(global::Resources.Messages.mQ());
            if (values.Count == 0)
            {
                return global::Resources.Messages.a();
            }
            return values[values.Count - 1];
        }

        /// <summary>
        /// Reads the number after the last '-', so "S-1-5-21-1-2-3-1105" gives 1105. Null, empty,
        /// no dash, a sign, spaces or an overflowing number give -1, because NumberStyles.None
        /// accepts digits only.
        /// </summary>
        public static int ParseRid(string sid)
        {
            if (string.IsNullOrEmpty(sid))
            {
                return -1;
            }
            int separator = sid.LastIndexOf('-');
            int result;
            if (separator < 0 || !int.TryParse(sid.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out result))
            {
                return -1;
            }
            return result;
        }

        /// <summary>
        /// The key is the RID in the po format, the PI separator, and the GUID in the aa format. An
        /// entry without a parsable SID uses RID 0.
        /// </summary>
        public static string FormatUniqueName(global::Directory.SearchEntry entry)
        {
            int rid = DirectoryHelper2.ParseRid(entry.GetSidString(global::Resources.Messages.mn()));
            if (rid < 0)
            {
                rid = 0;
            }
            return rid.ToString(global::Resources.Messages.po(), CultureInfo.InvariantCulture) + global::Resources.Messages.PI() + entry.ObjectGuid().ToString(global::Resources.Messages.aa(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Computes one key per entry, in input order, and returns a new list built from
        /// SortByKeys' result.
        /// </summary>
        public static List<global::Directory.SearchEntry> DistinctByKey(IReadOnlyList<global::Directory.SearchEntry> entries)
        {
            string[] keys = new string[entries.Count];
            for (int i = 0; i < entries.Count; i++)
            {
                keys[i] = DirectoryHelper2.FormatUniqueName(entries[i]);
            }
            return new List<global::Directory.SearchEntry>(global::App.Commands.CollectionHelpers.SortByKeys<global::Directory.SearchEntry>(entries, keys));
        }

        /// <summary>
        /// Returns null for an empty DN or when FindByDn finds nothing; otherwise it returns the DN
        /// as the directory reports it.
        /// </summary>
        public static string ReadDirectoryValue(global::ActiveDirectorySync.IDirectoryClient client, string distinguishedName)
        {
            if (string.IsNullOrEmpty(distinguishedName))
            {
                return null;
            }
            return client.FindByDn(distinguishedName, DirectoryHelper2.ToAttributeArray(Array.Empty<string>()))?.DistinguishedName();
        }

        /// <summary>
        /// The filter is the pP prefix, one binary-value clause per DefaultAttributes SID, and,
        /// when the owner's Address is non-empty, one clause per AdminRids value joined to it with
        /// hM, closed by ')'. Matching DNs are kept in a case-insensitive set.
        /// </summary>
        public static HashSet<string> GetAllowedGroups(global::ActiveDirectorySync.IDirectoryClient client, global::Models.Document document)
        {
            HashSet<string> result;
            // The cache key is the client object itself, so a different client object triggers a
            // fresh search.
            if (DirectoryHelper2.GroupCache.TryGetValue(client, out result))
            {
                return result;
            }
            List<string> sids = new List<string>(DirectoryHelper2.DefaultAttributes);
            string domainSid = document.Owner().Address ?? global::Resources.Messages.a();
            if (domainSid.Length > 0)
            {
                foreach (int rid in DirectoryHelper2.AdminRids)
                {
                    sids.Add(domainSid + global::Resources.Messages.hM() + rid.ToString(CultureInfo.InvariantCulture));
                }
            }
            StringBuilder filter = new StringBuilder(global::Resources.Messages.pP());
            foreach (string value in sids)
            {
                filter.Append(global::Advisor.LdapFilters.BuildBinaryValueFilter(value));
            }
            filter.Append(')');
            HashSet<string> groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (global::Directory.SearchEntry entry in client.SearchEntries(new ChannelRequest(document.Owner().Phone, global::Directory.ResultCode.Failure, filter.ToString(), DirectoryHelper2.ToAttributeArray(new string[]
            {
                global::Resources.Messages.mn()
            }), 500, SecurityDescriptorMode.None)))
            {
                groups.Add(entry.DistinguishedName());
            }
            DirectoryHelper2.GroupCache.Add(client, groups);
            return groups;
        }

        /// <summary>
        /// An admin count of exactly 1 counts as a member even with no matching group. Otherwise
        /// any mp value found in groups, by that set's own comparer, matches.
        /// </summary>
        public static bool IsMemberOf(global::Directory.SearchEntry entry, HashSet<string> groups)
        {
            int? adminCount = entry.GetInt32(global::Resources.Messages.mj());
            int valueOrDefault = adminCount.GetValueOrDefault();
            if (valueOrDefault == 1)
            {
                return true;
            }
            foreach (string value in entry.GetStringValues(global::Resources.Messages.mp()))
            {
                if (groups.Contains(value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null configuration yields an empty set. Non-empty tags are normalized in table mode,
        /// the same normalization ClassifyAccount applies before its lookup.
        /// </summary>
        public static HashSet<string> GetExcludedNames(global::Models.RootSettings configuration)
        {
            HashSet<string> hashSet = global::App.Commands.CollectionHelpers.CreateIgnoreCaseSet();
            if (configuration == null)
            {
                return hashSet;
            }
            foreach (string tag in configuration.Tags)
            {
                if (!string.IsNullOrEmpty(tag))
                {
                    hashSet.Add(DirectoryHelper2.Normalize(tag));
                }
            }
            return hashSet;
        }

        private static string Normalize(string value)
        {
            return global::App.Commands.TextNormalizer.NormalizeWithMode(value, global::App.Commands.ViewMode.Table);
        }

        /// <summary>
        /// Checks in a fixed order and returns the first reason that applies: admin count 1 gives
        /// Protected, RID 0–999 gives BuiltIn, a true mm gives Critical, membership in groups gives
        /// Privileged, an excluded normalized Mc name gives Excluded, and a last class value other
        /// than MK gives NonUser. Null means none apply. For example, RID 500 with admin count 0
        /// gives BuiltIn even if the name is also excluded.
        /// </summary>
        public static global::Access.RestrictionReason? ClassifyAccount(global::Directory.SearchEntry entry, HashSet<string> groups, HashSet<string> excludedNames)
        {
            int? adminCount = entry.GetInt32(global::Resources.Messages.mj());
            int valueOrDefault = adminCount.GetValueOrDefault();
            if (valueOrDefault == 1)
            {
                return new global::Access.RestrictionReason?(global::Access.RestrictionReason.Protected);
            }
            int rid = DirectoryHelper2.ParseRid(entry.GetSidString(global::Resources.Messages.mn()));
            // A missing or unparsable SID gives -1 and skips this check.
            if (rid >= 0 && rid < 1000)
            {
                return new global::Access.RestrictionReason?(global::Access.RestrictionReason.BuiltIn);
            }
            // Missing or unparsable text counts as false.
            bool? critical = AdAttributeHelpers.ParseBooleanText(entry.GetFirstString(global::Resources.Messages.mm()));
            bool isCritical = critical.GetValueOrDefault();
            if (isCritical)
            {
                return new global::Access.RestrictionReason?(global::Access.RestrictionReason.Critical);
            }
            foreach (string value in entry.GetStringValues(global::Resources.Messages.mp()))
            {
                if (groups.Contains(value))
                {
                    return new global::Access.RestrictionReason?(global::Access.RestrictionReason.Privileged);
                }
            }
            string name = DirectoryHelper2.GetAttributeValue(entry, global::Resources.Messages.Mc());
            if (excludedNames.Count > 0 && name != null && excludedNames.Contains(DirectoryHelper2.Normalize(name)))
            {
                return new global::Access.RestrictionReason?(global::Access.RestrictionReason.Excluded);
            }
            string objectClass = DirectoryHelper2.GetLastValue(entry);
            // An entry with no class values passes this check.
            if (objectClass.Length > 0 && !string.Equals(objectClass, global::Resources.Messages.MK(), StringComparison.OrdinalIgnoreCase))
            {
                return new global::Access.RestrictionReason?(global::Access.RestrictionReason.NonUser);
            }
            return null;
        }

        public static string BuildMessage(string server) { return global::App.Commands.Localizer.Format(global::Resources.Messages.pp(), server); }
        public static string GetDefaultMessage() { return global::App.Commands.Localizer.Translate(global::Resources.Messages.pQ()); }
        /// <summary>
        /// A ServiceException passes through untouched. Otherwise ExceptionMapper decides. An
        /// Enabled result becomes a gA ServiceException with the server in its details, using the
        /// generic message when generic is set or the server is blank. Failing that, directory,
        /// access-denied and not-supported errors become a ServiceException from the mapped name
        /// and description, and anything else is returned unchanged.
        /// </summary>
        public static Exception ToDirectoryException(Exception error, string serveur, bool generic = false)
        {
            if (error is global::Core.ServiceException)
            {
                return error;
            }
            PolicyInfo failure = ExceptionMapper.ToFailure(error, (IEnumerable<string>)null, false, DirectoryOperation.None, serveur);
            if (failure.Enabled)
            {
                global::Core.DataBag details = new global::Core.DataBag();
                details[global::Resources.Messages.ft()] = serveur ?? global::Resources.Messages.a();
                if (generic || string.IsNullOrEmpty(serveur))
                {
                    return new global::Core.ServiceException(global::Resources.Messages.gA(), DirectoryHelper2.GetDefaultMessage(), 200, details);
                }
                return new global::Core.ServiceException(global::Resources.Messages.gA(), DirectoryHelper2.BuildMessage(serveur), 200, details);
            }
            if (error is global::Directory.DirectoryException || error is UnauthorizedAccessException || error is NotSupportedException)
            {
                return new global::Core.ServiceException(failure.Name, failure.Description, 200, null);
            }
            return error;
        }

        /// <summary>
        /// Weak keys let a client be collected together with its cached group set.
        /// </summary>
        private static readonly ConditionalWeakTable<global::ActiveDirectorySync.IDirectoryClient, HashSet<string>> GroupCache = new ConditionalWeakTable<global::ActiveDirectorySync.IDirectoryClient, HashSet<string>>();
        public static readonly string[] DefaultAttributes = new string[]
        {
            global::Resources.Messages.pq(),
            global::Resources.Messages.pR(),
            global::Resources.Messages.pr(),
            global::Resources.Messages.pS(),
            global::Resources.Messages.ps()
        };
        /// <summary>
        /// RIDs appended to the owner's domain SID in GetAllowedGroups.
        /// </summary>
        public static readonly int[] AdminRids = new int[]
        {
            512,
            518,
            519,
            520,
            526,
            527
        };
        public const string AdAccountPrefix = "ComptesAD:";
        public static string GetApplicationName() { return global::App.Commands.Localizer.Translate(global::Resources.Messages.pn()); }
        public const string AccountFilter = "(&(objectCategory=person)(objectClass=user))";
    }
}
