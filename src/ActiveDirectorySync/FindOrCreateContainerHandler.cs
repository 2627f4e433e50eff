/*
 * Looks up a child container by name under the parent and returns its GUID as an event if the
 * container exists. Otherwise it adds the container with the OU prefix and the filters built from
 * the name, reads the new GUID back and returns it in a report.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Resources;
using Messages = Resources.Messages;
using Reporting;
using Directory;
using Core;
using Advisor;
using App.Columns;

namespace ActiveDirectorySync
{
    internal sealed class FindOrCreateContainerHandler : IOperationHandler
    {
        public Lookup Execute(ErrorReport h)
        {
            string name = h.GetDetails().GetString(Messages.NameKey()) ?? Messages.Empty();
            string parent = h.GetDetails().GetString(Messages.ContainerKey()) ?? Messages.Empty();
            IReadOnlyList<SearchEntry> found = h.GetUserAccount().SearchEntries(new ChannelRequest(parent, ResultCode.Warning, LdapFilters.BuildUserFilter(name), DirectoryHelper2.ToAttributeArray(Array.Empty<string>()), 500, SecurityDescriptorMode.None));
            if (found.Count > 0)
            {
                return h.CreateEvent(found[0].ObjectGuid(), (DataBag?)null);
            }
            h.AddMessage(Messages.CreatingMessage(), (Guid?)null);
            h.SetExceptionInfo(DirectoryOperation.Create);
            // The name is escaped before it goes into the DN, and the new entry's attributes come
            // from DirectoryHelper.BuildSearchFilters for the same name.
            string dn = h.GetUserAccount().AddEntry(Messages.OuPrefix() + StringEscaper.EscapeDnValue(name) + Messages.Comma() + parent, DirectoryHelper.BuildSearchFilters(name));
            h.SetExceptionInfo(DirectoryOperation.None);
            Guid? id = h.GetUserAccount().FindByDn(dn, DirectoryHelper2.ToAttributeArray(Array.Empty<string>()))?.ObjectGuid();
            h.SetReportId(id);
            // A non-null warning from CheckObjectGuid is attached as report details; a null
            // warning leaves the details null.
            string? warning = DirectoryHelper.CheckObjectGuid(h.GetUserAccount(), id);
            return h.CreateReport(id, (warning == null) ? null : ErrorReport.CreateDetails(warning));
        }
    }
}
