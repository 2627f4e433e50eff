/*
 * Grants ownership of a folder path to the directory account named by the request, after
 * confirming the account is found, in scope and matching the given login. The account comes from
 * the report id, or, when no id is set, from a search on the login attribute across the owner
 * base. The folder path comes from the details, unless the all-users install mode with a root test
 * folder redirects it. The tracer's status, reason and detail become the returned Lookup.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Resources;
using Messages = Resources.Messages;
using Reporting;
using Directory;
using Access;
using Core;
using Advisor;
using App.Columns;
using App.Commands;

namespace ActiveDirectorySync
{
    internal sealed class ModifyObjectHandler : IOperationHandler
    {
        public Lookup Execute(ErrorReport h)
        {
            string login = h.GetDetails().GetString(Messages.LoginKey()) ?? Messages.Empty();
            string path = h.GetDetails().GetString(Messages.PathKey()) ?? Messages.Empty();
            Guid? id = h.GetReportId();
            if (!id.HasValue)
            {
                IReadOnlyList<SearchEntry> found = h.GetUserAccount().SearchEntries(new ChannelRequest(h.GetEnvironment().Owner().Phone, ResultCode.Failure, LdapFilters.BuildAttributeFilter(login), DirectoryHelper2.ToAttributeArray(Array.Empty<string>()), 500, SecurityDescriptorMode.None));
                if (found.Count == 0)
                {
                    return h.CreateError(Messages.NotFoundCode(), (string?)null, (string?)null);
                }
                id = found[0].ObjectGuid();
            }
            // Whether the GUID came from the report id or from the search, the object is re-read
            // through FindPage, so a stale id also ends as not found.
            SearchEntry? entry = PageValidator.FindPage(h, id.Value);
            if (entry == null)
            {
                return h.CreateError(Messages.NotFoundCode(), (string?)null, (string?)null);
            }
            h.SetReportId(entry.ObjectGuid());
            if (PageValidator.ValidateAccess(h, entry, false, (string?)null) != null)
            {
                return h.CreateError(Messages.OutOfScopeCode(), (string?)null, (string?)null);
            }
            string entryLogin = DirectoryHelper2.GetAttributeValue(entry, Messages.LoginAttribute()) ?? Messages.Empty();
            // An empty request login skips this check. Otherwise both logins are normalized in
            // Table mode and compared ordinally, so differences the normalizer removes don't
            // count.
            if (login.Length > 0 && !string.Equals(TextNormalizer.NormalizeWithMode(entryLogin, ViewMode.Table), TextNormalizer.NormalizeWithMode(login, ViewMode.Table), StringComparison.Ordinal))
            {
                return h.CreateError(Messages.InvalidCode(), Messages.LoginKey(), (string?)null);
            }
            if (h.GetPlatformInfo() == InstallMode.AllUsers && !string.IsNullOrEmpty(h.GetStorage().RootTestFolder))
            {
                // With a root test folder, the path becomes that folder plus the request login, or
                // plus the entry's login when the request gave none.
                path = PathHelper.CombinePaths(h.GetStorage().RootTestFolder, (login.Length > 0) ? login : entryLogin);
            }
            h.AddMessage(Messages.FolderRightsMessage(), h.GetReportId());
            InstallResult result = h.GetStorage().GetTracer().GrantOwner(path, entry.GetSidString(Messages.SidAttribute()) ?? Messages.Empty(), h.GetAppInfo().Connection.UpnSuffix);
            DataBag? details = null;
            // Details are built only when the result has a location, which is paired with the
            // detail text.
            if (result.Location() != null)
            {
                details = new DataBag();
                details[Messages.TemplateKey()] = result.Location();
                details[Messages.DetailKey()] = result.Detail();
            }
            string? detail = result.Detail();
            // For status A, the detail moves out of the Lookup's detail argument and into the
            // details bag. A bag is created from the detail if no location built one.
            if (result.Status() == ResultStatus.A)
            {
                detail = null;
                if (details == null)
                {
                    details = ErrorReport.CreateDetails(result.Detail());
                }
            }
            return new Lookup(result.Status(), result.Reason(), detail, h.GetReportId(), details);
        }
    }
}
