/*
 * Builds a Dossier snapshot of a document's directory in two phases. First, inside one try block,
 * it reads the managed, secondary and group container names and runs all directory searches.
 * Accounts found in several searches are kept once by object GUID. Directory and not-supported
 * errors from this phase are converted by DirectoryHelper2.ToDirectoryException. Second, with no
 * further directory calls, it sorts groups into role groups and plain groups and builds one
 * DirectoryAccount per kept entry, linked to its role groups. It also gathers normalized child
 * names per container and account and principal name sets. NormalizeName and the nested
 * IndexedItem support these passes.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Access;
using ActiveDirectorySync;
using Advisor;
using App.Accounts;
using App.Columns;
using App.Commands;
using Core;
using Directory;
using Models;
using Document = Models.Document;
using Dossier = Models.Dossier;
using Resources;
using Messages = Resources.Messages;

namespace Reporting
{
    public static class CatalogBuilder
    {
        /// <summary>
        /// NormalizeName accepts a cleaned, upper-cased value only when it matches this pattern,
        /// and returns null otherwise.
        /// </summary>
        private static readonly Regex CodePattern = new Regex(Messages.pa(), RegexOptions.CultureInvariant);

        /// <summary>
        /// NormalizeName replaces every match of this pattern with Messages.a() before upper-casing
        /// the value.
        /// </summary>
        private static readonly Regex CodeCleanupPattern = new Regex(Messages.pB(), RegexOptions.CultureInvariant);

        /// <summary>
        /// Attributes requested in the group search. The group passes read Messages.mG() as the
        /// scope reference, Messages.Mc() as the name and Messages.eg() for the default group
        /// context, so these must stay in this list.
        /// </summary>
        private static readonly string[] GroupAttributes = new string[]
        {
            Messages.lw(),
            Messages.mO(),
            Messages.mn(),
            Messages.Mc(),
            Messages.mo(),
            Messages.mG(),
            Messages.eg(),
            Messages.hw(),
            Messages.mj(),
            Messages.mp()
        };

        /// <summary>
        /// Attributes requested in the container search. Messages.mQ() is needed because
        /// sub-containers are chosen by whether its values contain Messages.MH().
        /// </summary>
        private static readonly string[] ContainerAttributes = new string[]
        {
            Messages.lw(),
            Messages.mO(),
            Messages.mo(),
            Messages.mQ()
        };

        /// <summary>
        /// Returns a Dossier timestamped by reporter.CurrentTime(). Only failures during the
        /// directory reads and searches are converted through ToDirectoryException. Exceptions
        /// thrown later, while accounts and groups are being assembled, propagate unchanged. A null
        /// secret is allowed and only means that accounts get no fingerprints.
        /// </summary>
        public static Dossier Build(Document document, RootSettings settings, SigningKey secret, ProgressReporter reporter)
        {
            IDirectoryClient directory = DirectoryHelper2.GetDirectory(document);
            ScopedEntry scope = settings.Cache;
            string primaryContainer;
            string secondaryContainer;
            string groupContainer;
            HashSet<string> allowedGroups;
            List<SearchEntry> accountEntries = new List<SearchEntry>();
            List<SearchEntry> containerEntries = new List<SearchEntry>();
            // Starts empty so the group pass simply finds nothing when no group container is
            // configured.
            IReadOnlyList<SearchEntry> groupEntries = Array.Empty<SearchEntry>();
            IReadOnlyList<SearchEntry> nameEntries;
            IReadOnlyList<SearchEntry> principalEntries;
            string upnSuffix;
            try
            {
                // Each of the three container names may come back null. A null container is
                // skipped by every later step that uses it.
                primaryContainer = DirectoryHelper2.ReadDirectoryValue(directory, scope.GetIdentifier());
                secondaryContainer = DirectoryHelper2.ReadDirectoryValue(directory, scope.GetDescription());
                groupContainer = DirectoryHelper2.ReadDirectoryValue(directory, scope.GetReference());
                allowedGroups = DirectoryHelper2.GetAllowedGroups(directory, document);
                // Shared by the primary, secondary and owner searches, so an account returned by
                // more than one search is kept once, at its first occurrence.
                HashSet<Guid> seen = new HashSet<Guid>();
                foreach (string container in new string[]
                {
                    primaryContainer,
                    secondaryContainer
                })
                {
                    if (container != null)
                    {
                        foreach (SearchEntry entry in directory.SearchEntries(new ChannelRequest(container, ResultCode.Failure, Messages.Ph(), AdAttributeHelpers.AllObjectAttributes, 500, SecurityDescriptorMode.None)))
                        {
                            if (seen.Add(entry.ObjectGuid()))
                            {
                                accountEntries.Add(entry);
                            }
                        }
                        // Container entries are collected from each configured container and are
                        // not deduplicated.
                        containerEntries.AddRange(directory.SearchEntries(new ChannelRequest(container, ResultCode.Failure, Messages.Pw(), ContainerAttributes, 500, SecurityDescriptorMode.None)));
                    }
                }
                // The extra account search under document.Owner().Phone runs only when that value
                // is non-empty.
                if (document.Owner().Phone.Length > 0)
                {
                    foreach (SearchEntry entry in directory.SearchEntries(new ChannelRequest(document.Owner().Phone, ResultCode.Failure, Messages.PX(), AdAttributeHelpers.AllObjectAttributes, 500, SecurityDescriptorMode.None)))
                    {
                        if (seen.Add(entry.ObjectGuid()))
                        {
                            accountEntries.Add(entry);
                        }
                    }
                }
                if (groupContainer != null)
                {
                    groupEntries = directory.SearchEntries(new ChannelRequest(groupContainer, ResultCode.Failure, Messages.Px(), GroupAttributes, 500, SecurityDescriptorMode.None));
                }
                // Only Messages.Mc() is requested here, because later code reads nothing else from
                // these entries.
                nameEntries = directory.SearchEntries(new ChannelRequest(document.Owner().Phone, ResultCode.Failure, Messages.PY(), DirectoryHelper2.ToAttributeArray(new string[]
                {
                    Messages.Mc()
                }), 1000, SecurityDescriptorMode.None));
                upnSuffix = settings.Connection.UpnSuffix;
                // An empty or null configured suffix falls back to document.Owner().Name. The same
                // upnSuffix is later compared against principal suffixes, so both uses agree.
                if (string.IsNullOrEmpty(upnSuffix))
                {
                    upnSuffix = document.Owner().Name;
                }
                string principalFilter = LdapFilters.BuildComputerFilter(upnSuffix);
                // The document's catalog is used only when document.Code is non-empty and Catalog
                // implements IDirectoryClient. Otherwise the principal search runs against the
                // main directory under the owner base.
                IDirectoryClient catalog = string.IsNullOrEmpty(document.Code) ? null : document.Catalog as IDirectoryClient;
                if (catalog != null)
                {
                    principalEntries = catalog.SearchEntries(new ChannelRequest(Messages.a(), ResultCode.Failure, principalFilter, DirectoryHelper2.ToAttributeArray(new string[]
                    {
                        Messages.MD()
                    }), 1000, SecurityDescriptorMode.None));
                }
                else
                {
                    principalEntries = directory.SearchEntries(new ChannelRequest(document.Owner().Phone, ResultCode.Failure, principalFilter, DirectoryHelper2.ToAttributeArray(new string[]
                    {
                        Messages.MD()
                    }), 1000, SecurityDescriptorMode.None));
                }
            }
            catch (Exception ex) when (ex is DirectoryException || ex is NotSupportedException)
            {
                throw DirectoryHelper2.ToDirectoryException(ex, document.Title, false);
            }
            HashSet<string> excludedNames = DirectoryHelper2.GetExcludedNames(settings);
            List<IndexedItem> roleGroups = new List<IndexedItem>();
            List<IndexedItem> otherGroups = new List<IndexedItem>();
            Dictionary<string, IndexedItem> groupsByDn = new Dictionary<string, IndexedItem>(StringComparer.OrdinalIgnoreCase);
            IndexedItem defaultGroup = null;
            // Groups whose Messages.mG() value parses to a kind become role groups, indexed by
            // their position in roleGroups. All others get index -1 and are kept as plain groups.
            foreach (SearchEntry entry in DirectoryHelper2.DistinctByKey(groupEntries))
            {
                ScopeReference reference = ScopeReference.Parse(DirectoryHelper2.GetAttributeValue(entry, Messages.mG()));
                IndexedItem item;
                if (reference.Kind.HasValue)
                {
                    item = new IndexedItem(entry, roleGroups.Count);
                    roleGroups.Add(item);
                    // Only the first Fallback role group in result order becomes the default
                    // group. Later Fallback groups are still kept as ordinary role groups.
                    if (reference.Kind.Value == GroupRole.Fallback && defaultGroup == null)
                    {
                        defaultGroup = item;
                    }
                }
                else
                {
                    item = new IndexedItem(entry, -1);
                    otherGroups.Add(item);
                }
                // The DN lookup ignores case. A later entry with the same DN replaces the earlier
                // one here, but both stay in their lists.
                groupsByDn[entry.DistinguishedName()] = item;
            }
            List<DirectoryAccount> accounts = new List<DirectoryAccount>();
            Dictionary<string, List<string>> namesByParent = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            int disabledCount = 0;
            foreach (SearchEntry entry in DirectoryHelper2.DistinctByKey(accountEntries))
            {
                string distinguishedName = entry.DistinguishedName();
                string parentDn = StringEscaper.RemainingAfterComma(distinguishedName);
                // Names are recorded under the parent DN before any filtering, so even secondary
                // accounts skipped below still count as children of their container.
                CatalogBuilder.AddValue(namesByParent, parentDn, DirectoryHelper2.GetDisplayName(entry));
                ScopeKind origin = ScopeKind.Default;
                // The primary container is tested first, so an account whose DN ends with both
                // container names is classed as Managed.
                if (primaryContainer != null && StringEscaper.EndsWithSuffix(distinguishedName, primaryContainer))
                {
                    origin = ScopeKind.Managed;
                }
                else if (secondaryContainer != null && StringEscaper.EndsWithSuffix(distinguishedName, secondaryContainer))
                {
                    origin = ScopeKind.Secondary;
                }
                AccountId accountId = AccountId.Parse(DirectoryHelper2.GetAttributeValue(entry, Messages.mF()));
                RestrictionReason? restriction = DirectoryHelper2.ClassifyAccount(entry, allowedGroups, excludedNames);
                AccountIdKind? kind = accountId.Kind;
                // An account whose id parses to a kind is a Student, otherwise Staff. Any
                // restriction reason from ClassifyAccount overrides either with Service.
                AccountCategory state = kind.HasValue ? AccountCategory.Student : AccountCategory.Staff;
                if (restriction.HasValue)
                {
                    state = AccountCategory.Service;
                }
                // Secondary-container accounts without a parsed id kind are dropped from the
                // account list. Their names were already recorded above.
                if (origin == ScopeKind.Secondary && !kind.HasValue)
                {
                    continue;
                }
                List<int> indexes = new List<int>();
                // Each membership DN that matches a known group adds this account's GUID to that
                // group's member list, for role and plain groups alike. Only role groups, whose
                // index is 0 or more, contribute to the account's own group list.
                foreach (string groupDn in entry.GetStringValues(Messages.mp()))
                {
                    IndexedItem group;
                    if (groupsByDn.TryGetValue(groupDn, out group))
                    {
                        group.GetGuids().Add(entry.ObjectGuid());
                        if (group.GetIndex() >= 0)
                        {
                            indexes.Add(group.GetIndex());
                        }
                    }
                }
                // Sorting by index makes groupIds follow roleGroups order rather than attribute
                // order. For example, memberships found at indexes 3 then 0 yield the GUIDs of
                // role groups 0 and 3, in that order.
                indexes.Sort((left, right) => left.CompareTo(right));
                List<Guid> groupIds = new List<Guid>();
                foreach (int index in indexes)
                {
                    groupIds.Add(roleGroups[index].GetItem().ObjectGuid());
                }
                DirectoryAccount account = CatalogBuilder.CreateAccount(entry, origin, accountId, state, restriction, groupIds, secret);
                accounts.Add(account);
                // disabledCount counts only Managed Student accounts whose account type is Root
                // and which are disabled.
                if (state == AccountCategory.Student && origin == ScopeKind.Managed)
                {
                    AccountIdKind? accountType = account.GetAccountType();
                    if (accountType == AccountIdKind.Root && account.IsDisabled())
                    {
                        disabledCount++;
                    }
                }
            }
            List<GroupEntry> groups = new List<GroupEntry>();
            foreach (IndexedItem item in roleGroups)
            {
                // Only entries whose parsed reference had a kind were placed in roleGroups. The
                // attribute is parsed again here and its Kind.Value is read directly.
                ScopeReference reference = ScopeReference.Parse(DirectoryHelper2.GetAttributeValue(item.GetItem(), Messages.mG()));
                string name = DirectoryHelper2.GetAttributeValue(item.GetItem(), Messages.Mc());
                if (name == null)
                {
                    name = Messages.a();
                }
                groups.Add(GroupEntry.CreateWithRole(item.GetItem().ObjectGuid(), item.GetItem().DistinguishedName(), name, DirectoryHelper2.GetDisplayName(item.GetItem()), DirectoryHelper2.IsMemberOf(item.GetItem(), allowedGroups), reference.Kind.Value, reference.Value, item.GetGuids()));
            }
            List<GroupEntry> plainGroups = new List<GroupEntry>();
            foreach (IndexedItem item in otherGroups)
            {
                // Plain groups pass the raw Messages.mG() value instead of a parsed reference. A
                // missing name falls back to Messages.a(), as for role groups.
                plainGroups.Add(GroupEntry.CreateWithAdminDescription(item.GetItem().ObjectGuid(), item.GetItem().DistinguishedName(), DirectoryHelper2.GetAttributeValue(item.GetItem(), Messages.Mc()) ?? Messages.a(), DirectoryHelper2.GetDisplayName(item.GetItem()), DirectoryHelper2.IsMemberOf(item.GetItem(), allowedGroups), DirectoryHelper2.GetAttributeValue(item.GetItem(), Messages.mG()), item.GetGuids()));
            }
            // Stays null when no Fallback role group was found.
            Credential defaultGroupContext = (defaultGroup == null) ? null : AccountProvisioner.BuildContext(defaultGroup.GetItem().ObjectGuid(), defaultGroup.GetItem().GetFirstString(Messages.eg()));
            List<string> subContainers = new List<string>();
            foreach (SearchEntry entry in containerEntries)
            {
                string containerDn = entry.DistinguishedName();
                // The primary and secondary container entries themselves are skipped. Only entries
                // other than these two feed child names and sub-containers.
                if (!(primaryContainer != null && StringEscaper.AreEqualIgnoreCase(containerDn, primaryContainer)) && (secondaryContainer == null || !StringEscaper.AreEqualIgnoreCase(containerDn, secondaryContainer)))
                {
                    CatalogBuilder.AddValue(namesByParent, StringEscaper.RemainingAfterComma(containerDn), DirectoryHelper2.GetDisplayName(entry));
                    // A sub-container must list Messages.MH() among its Messages.mQ() values and
                    // have a DN ending with the primary container.
                    if (DirectoryHelper2.ContainsIgnoreCase(entry.GetStringValues(Messages.mQ()), Messages.MH()) && primaryContainer != null && StringEscaper.EndsWithSuffix(containerDn, primaryContainer))
                    {
                        subContainers.Add(containerDn);
                    }
                }
            }
            string[] sortKeys = new string[subContainers.Count];
            for (int i = 0; i < subContainers.Count; i++)
            {
                // Upper-cased copies are passed to SortByKeys as keys alongside the sub-container
                // list, with one key per entry in the same position.
                sortKeys[i] = subContainers[i].ToUpperInvariant();
            }
            // The final order is the primary container, then the sorted sub-containers, then the
            // secondary container, then the group container. Containers that are not configured
            // are left out.
            List<string> containers = new List<string>();
            if (primaryContainer != null)
            {
                containers.Add(primaryContainer);
            }
            containers.AddRange(CollectionHelpers.SortByKeys<string>(subContainers, sortKeys));
            if (secondaryContainer != null)
            {
                containers.Add(secondaryContainer);
            }
            if (groupContainer != null)
            {
                containers.Add(groupContainer);
            }
            List<KeyValuePair<string, HashSet<string>>> containerNames = new List<KeyValuePair<string, HashSet<string>>>();
            foreach (string container in containers)
            {
                // The group container gets no name set. Every other listed container gets one,
                // which is empty when no child was recorded under it.
                if (groupContainer == null || !StringEscaper.AreEqualIgnoreCase(container, groupContainer))
                {
                    HashSet<string> normalizedNames = CollectionHelpers.CreateIgnoreCaseSet();
                    List<string> childNames;
                    if (namesByParent.TryGetValue(container, out childNames))
                    {
                        foreach (string childName in childNames)
                        {
                            // Child names are normalized in Tree mode, while account and principal
                            // names below use Table mode.
                            normalizedNames.Add(TextNormalizer.NormalizeWithMode(childName, ViewMode.Tree));
                        }
                    }
                    containerNames.Add(new KeyValuePair<string, HashSet<string>>(container, normalizedNames));
                }
            }
            HashSet<string> accountNames = CollectionHelpers.CreateIgnoreCaseSet();
            foreach (SearchEntry entry in nameEntries)
            {
                string name = DirectoryHelper2.GetAttributeValue(entry, Messages.Mc());
                if (name != null)
                {
                    accountNames.Add(TextNormalizer.NormalizeWithMode(name, ViewMode.Table));
                }
            }
            HashSet<string> principalNames = CollectionHelpers.CreateIgnoreCaseSet();
            foreach (SearchEntry entry in principalEntries)
            {
                string principal = DirectoryHelper2.GetAttributeValue(entry, Messages.MD());
                if (principal != null)
                {
                    // The value is split at the last '@'. A position of 0, for a leading '@', or
                    // -1, for no '@', is skipped. For a value name@suffix whose suffix equals
                    // upnSuffix, ignoring case, only the normalized name part is added.
                    int at = principal.LastIndexOf('@');
                    if (at > 0)
                    {
                        if (string.Equals(principal.Substring(at + 1), upnSuffix, StringComparison.OrdinalIgnoreCase))
                        {
                            principalNames.Add(TextNormalizer.NormalizeWithMode(principal.Substring(0, at), ViewMode.Table));
                        }
                    }
                }
            }
            return new Dossier(reporter.CurrentTime(), document.Title, accounts, groups, plainGroups, defaultGroupContext, containers, disabledCount, accountNames, principalNames, containerNames);
        }

        /// <summary>
        /// Appends value to the list stored under key, creating the list on first use. Duplicate
        /// values are kept.
        /// </summary>
        private static void AddValue(Dictionary<string, List<string>> map, string key, string value)
        {
            List<string> list;
            if (!map.TryGetValue(key, out list))
            {
                list = new List<string>();
                map[key] = list;
            }
            list.Add(value);
        }

        /// <summary>
        /// Returns null for null or empty input and for any value that fails CodePattern after
        /// cleanup. Otherwise it returns the cleaned, upper-cased text.
        /// </summary>
        internal static string NormalizeName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            string text = CodeCleanupPattern.Replace(value, Messages.a()).ToUpperInvariant();
            if (!CodePattern.IsMatch(text))
            {
                return null;
            }
            return text;
        }

        /// <summary>
        /// Maps one search entry to a DirectoryAccount. Missing SID and name fall back to
        /// Messages.a(), and the RID is parsed from whichever SID value results.
        /// </summary>
        private static DirectoryAccount CreateAccount(SearchEntry entry, ScopeKind origin, AccountId accountId, AccountCategory state, RestrictionReason? restriction, IReadOnlyList<Guid> groupIds, SigningKey secret)
        {
            string distinguishedName = entry.DistinguishedName();
            string sid = entry.GetSidString(Messages.mn());
            if (sid == null)
            {
                sid = Messages.a();
            }
            string codes = DirectoryHelper2.GetAttributeValue(entry, Messages.mc());
            // The codes value serves as the reference unless it starts with Messages.Py(),
            // compared ordinally, in which case the reference is null.
            string reference = (codes == null || !codes.StartsWith(Messages.Py(), StringComparison.Ordinal)) ? codes : null;
            string rawNumber = DirectoryHelper2.GetAttributeValue(entry, Messages.mf());
            string number = CatalogBuilder.NormalizeName(rawNumber);
            List<string> fingerprints = new List<string>();
            // Fingerprints are built only when a secret is given. The normalized number comes
            // first, then the normalized reference. If both normalize to the same text, a single
            // fingerprint is kept.
            if (secret != null)
            {
                string[] candidates = new string[]
                {
                    number,
                    CatalogBuilder.NormalizeName(reference)
                };
                for (int i = 0; i < candidates.Length; i++)
                {
                    string candidate = candidates[i];
                    if (candidate != null)
                    {
                        string fingerprint = Messages.PZ() + secret.ComputeFingerprint(Messages.Pz() + candidate);
                        if (!fingerprints.Contains(fingerprint))
                        {
                            fingerprints.Add(fingerprint);
                        }
                    }
                }
            }
            int? accountControl = entry.GetInt32(Messages.mi());
            byte[] descriptor = entry.GetBytes(Messages.pA());
            // Without the Messages.pA() attribute the account is treated as not having the flags.
            bool protectedDacl = descriptor != null && SecurityDescriptorCodec.HasAllSecurityFlags(descriptor);
            Guid objectGuid = entry.ObjectGuid();
            int rid = DirectoryHelper2.ParseRid(sid);
            string parentDn = StringEscaper.RemainingAfterComma(distinguishedName);
            string name = DirectoryHelper2.GetAttributeValue(entry, Messages.Mc());
            if (name == null)
            {
                name = Messages.a();
            }
            // The value has three states. It is null when the attribute is absent, true when it is
            // present and passes NormalizeName, and false when it is present but rejected.
            bool? hasNumber;
            if (rawNumber != null)
            {
                hasNumber = new bool?(number != null);
            }
            else
            {
                hasNumber = default(bool?);
            }
            // The arguments are positional, so their order must match the DirectoryAccount
            // constructor exactly.
            return new DirectoryAccount(
                objectGuid,
                sid,
                rid,
                distinguishedName,
                parentDn,
                origin,
                name,
                DirectoryHelper2.GetAttributeValue(entry, Messages.MD()),
                DirectoryHelper2.GetDisplayName(entry),
                DirectoryHelper2.GetAttributeValue(entry, Messages.md()),
                DirectoryHelper2.GetAttributeValue(entry, Messages.mE()),
                DirectoryHelper2.GetAttributeValue(entry, Messages.mD()),
                DirectoryHelper2.GetAttributeValue(entry, Messages.me()),
                DirectoryHelper2.GetAttributeValue(entry, Messages.hw()),
                AdAttributeHelpers.IsAccountEnabled(accountControl),
                DirectoryHelper2.GetAttributeValue(entry, Messages.mF()),
                accountId.Kind,
                accountId.Value,
                accountId.HasSuffix,
                accountId.Date,
                codes,
                CodeListHelper.ParseCodes(codes),
                fingerprints,
                reference,
                hasNumber,
                groupIds,
                state,
                state == AccountCategory.Service,
                restriction,
                protectedDacl,
                DirectoryHelper2.GetAttributeValue(entry, Messages.mg()),
                DirectoryHelper2.GetAttributeValue(entry, Messages.mI()),
                DirectoryHelper2.GetAttributeValue(entry, Messages.mH()),
                DirectoryHelper2.GetAttributeValue(entry, Messages.mh()),
                CatalogBuilder.ReadLastLogonDate(entry));
        }

        /// <summary>
        /// Converts the Messages.mt() Int64 through FileTimeToDateTimeOffset and keeps only the UTC
        /// calendar date. It returns null whenever the helper yields no value.
        /// </summary>
        private static CalendarDate? ReadLastLogonDate(SearchEntry entry)
        {
            DateTimeOffset? dateTimeOffset = AdAttributeHelpers.FileTimeToDateTimeOffset(entry.GetInt64(Messages.mt()));
            if (dateTimeOffset.HasValue)
            {
                return new CalendarDate?(CalendarDate.FromDateTime(dateTimeOffset.Value.UtcDateTime));
            }
            return null;
        }

        /// <summary>
        /// Pairs a group entry with its roleGroups index, or -1 for a plain group, and a member
        /// GUID list filled during the account pass. GetGuids returns the field itself, so every
        /// addition made through it accumulates on this item before the list is handed to
        /// GroupEntry.
        /// </summary>
        private sealed class IndexedItem
        {
            private readonly SearchEntry item;

            private readonly int index;

            private readonly List<Guid> guids = new List<Guid>();

            public IndexedItem(SearchEntry item, int index)
            {
                this.item = item;
                this.index = index;
            }

            public SearchEntry GetItem()
            {
                return item;
            }

            public int GetIndex()
            {
                return index;
            }

            public List<Guid> GetGuids()
            {
                return guids;
            }
        }
    }
}
