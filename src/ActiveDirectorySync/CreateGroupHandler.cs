/*
 * Creates a group in a directory container from the request details, unless the group already
 * exists or its login or name clashes with another object. GetGroupType turns the scope type and
 * value in the details into a scope string. Execute uses that string twice: to search the
 * container for an existing group, and as an attribute of the new one. Execute returns an event
 * with an existing object's GUID, or an error for a login or full-name conflict. Otherwise it adds
 * the entry, stores the new object's GUID as the report id and returns a report.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;
using Messages = Resources.Messages;
using Reporting;
using Directory;
using Access;
using Core;
using Advisor;
using App.Columns;

namespace ActiveDirectorySync
{
    internal sealed class CreateGroupHandler : IOperationHandler
    {
        public const string GroupDescription = "Groupe des élèves (géré par ComptesAD)";

        /// <summary>
        /// Maps the scope type to a scope string. The prefixed and tagged types build it from the
        /// scope value, and the label type ignores the value. Any other type, including a missing
        /// one read as empty, throws a ServiceException whose message ends with that type.
        /// </summary>
        public static string GetGroupType(DataBag h)
        {
            string type = h.GetString(Messages.ScopeTypeKey()) ?? Messages.Empty();
            string value = h.GetString(Messages.ScopeValueKey()) ?? Messages.Empty();
            if (type == Messages.PrefixedScopeType())
            {
                return ScopeReference.Prefixed(value);
            }
            if (type == Messages.TaggedScopeType())
            {
                return ScopeReference.Tagged(value);
            }
            if (type == Messages.LabelScopeType())
            {
                return ScopeReference.Label;
            }
            throw new ServiceException(Messages.UnknownScopeCode(), Messages.UnknownScopeMessage() + type, 200, null);
        }

        public Lookup Execute(ErrorReport h)
        {
            DataBag details = h.GetDetails();
            string name = details.GetString(Messages.NameKey()) ?? Messages.Empty();
            string login = details.GetString(Messages.LoginKey()) ?? Messages.Empty();
            string container = details.GetString(Messages.ContainerKey()) ?? Messages.Empty();
            string scope = GetGroupType(details);
            // Searching the target container with the scope filter means a repeat run finds a
            // group already carrying this scope and returns its GUID instead of adding another.
            IReadOnlyList<SearchEntry> found = h.GetUserAccount().SearchEntries(new ChannelRequest(container, ResultCode.Failure, LdapFilters.BuildDomainFilter(scope), DirectoryHelper2.ToAttributeArray(Array.Empty<string>()), 500, SecurityDescriptorMode.None));
            if (found.Count > 0)
            {
                return h.CreateEvent(found[0].ObjectGuid(), (DataBag?)null);
            }
            // The login is checked under the whole owner base, not just the container. On a clash
            // the login is written to the cache as locked before the conflict error names the
            // login field.
            if (h.GetUserAccount().SearchEntries(new ChannelRequest(h.GetEnvironment().Owner().Phone, ResultCode.Failure, LdapFilters.BuildGroupFilter(login), DirectoryHelper2.ToAttributeArray(Array.Empty<string>()), 500, SecurityDescriptorMode.None)).Count > 0)
            {
                CacheEntryWriter.WriteEntry(h, login, null, ReferenceTarget.Locked);
                return h.CreateError(Messages.ConflictCode(), Messages.LoginKey(), (string?)null);
            }
            // A name clash inside the container is reported against the full-name field, not the
            // login.
            if (AccountRenamer.HasConflictingAccount(h, container, name, Guid.Empty))
            {
                return h.CreateError(Messages.ConflictCode(), Messages.FullNameKey(), (string?)null);
            }
            // A group kind equal to the distribution value, ignoring case, gives 2. Any other
            // kind, including a missing one, gives -2147483646. The number is later written in
            // invariant culture, so its sign and digits don't vary by locale.
            int groupType = string.Equals(details.GetString(Messages.GroupKindKey()) ?? Messages.Empty(), Messages.DistributionValue(), StringComparison.OrdinalIgnoreCase) ? 2 : -2147483646;
            h.AddMessage(Messages.CreatingMessage(), (Guid?)null);
            // The operation is marked Create only around AddEntry; if AddEntry throws, the reset
            // to None on the line after it never runs.
            h.SetExceptionInfo(DirectoryOperation.Create);
            // The DN is the CN prefix, the escaped name, a comma and the container, so special
            // characters in the name can't split the DN.
            string dn = h.GetUserAccount().AddEntry(Messages.CnPrefix() + StringEscaper.EscapeDnValue(name) + Messages.Comma() + container, new List<FormattedMessage>
            {
                new FormattedMessage(Messages.ObjectClassAttribute(), Messages.GroupClass()),
                new FormattedMessage(Messages.LoginAttribute(), login),
                new FormattedMessage(Messages.GroupTypeAttribute(), groupType.ToString(CultureInfo.InvariantCulture)),
                new FormattedMessage(Messages.DescriptionAttribute(), Messages.ManagedGroupDescription()),
                new FormattedMessage(Messages.ScopeAttribute(), scope)
            });
            h.SetExceptionInfo(DirectoryOperation.None);
            // The new object's GUID is read back by its DN; if that lookup returns null, the
            // report id is set to null.
            h.SetReportId(h.GetUserAccount().FindByDn(dn, DirectoryHelper2.ToAttributeArray(Array.Empty<string>()))?.ObjectGuid());
            return h.CreateReport((Guid?)null, (DataBag?)null);
        }
    }
}
