/*
 * Changes the scope attribute of the object named by the report id. First it checks that the
 * object exists, that its DN ends with the build id suffix, and that it isn't caught by the
 * IsMemberOf check against the selected files. An unchanged value returns an event. A current
 * value that doesn't match the one given in the details returns an invalid-field error. Otherwise
 * the attribute is replaced and a report is returned.
 */
#nullable enable
using System;
using Resources;
using Messages = Resources.Messages;
using Reporting;
using Directory;
using Core;
using App.Columns;

namespace ActiveDirectorySync
{
    internal sealed class UpdateAttributeHandler : IOperationHandler
    {
        public Lookup Execute(ErrorReport h)
        {
            Guid? id = h.GetReportId();
            if (!id.HasValue)
            {
                return h.CreateError(Messages.NotFoundCode(), (string?)null, (string?)null);
            }
            IDirectoryClient client = h.GetUserAccount();
            id = h.GetReportId();
            // Only the scope, owner and member-of attributes are requested for the checks that
            // follow.
            SearchEntry? entry = client.FindByGuid(id.Value, DirectoryHelper2.ToAttributeArray(new string[3] { Messages.ScopeAttribute(), Messages.OwnerAttribute(), Messages.MemberOfAttribute() }));
            if (entry == null)
            {
                return h.CreateError(Messages.NotFoundCode(), (string?)null, (string?)null);
            }
            if (!StringEscaper.EndsWithSuffix(entry.DistinguishedName(), h.GetBuildId()))
            {
                return h.CreateError(Messages.OutOfScopeCode(), (string?)null, (string?)null);
            }
            if (DirectoryHelper2.IsMemberOf(entry, h.GetSelectedFiles()))
            {
                return h.CreateError(Messages.OutOfScopeCode(), (string?)null, ErrorReport.StackKey());
            }
            string? current = DirectoryHelper2.GetAttributeValue(entry, Messages.ScopeAttribute());
            string wanted = PageValidator.ToText(h.GetExtraDetails().Get(Messages.ScopeAttribute(), (object?)null));
            // A missing current scope counts as empty, so an empty wanted value on an object
            // without a scope counts as no change.
            if (string.Equals(current ?? Messages.Empty(), wanted, StringComparison.Ordinal))
            {
                return h.CreateEvent((Guid?)null, (DataBag?)null);
            }
            // The current scope must match the value sent in the details according to FieldsMatch;
            // otherwise the scope field is reported invalid and nothing is written.
            if (!PageValidator.FieldsMatch(Messages.ScopeAttribute(), current, h.GetDetailsOrEmpty().Get(Messages.ScopeAttribute(), (object?)null)))
            {
                return h.CreateError(Messages.InvalidCode(), Messages.ScopeAttribute(), (string?)null);
            }
            h.AddMessage(Messages.ScopeAttribute(), h.GetReportId());
            h.GetUserAccount().ModifyEntry(entry.DistinguishedName(), new DiagnosticMessage[1]
            {
                DiagnosticMessage.Create(Messages.ScopeAttribute(), wanted)
            }, false);
            return h.CreateReport((Guid?)null, (DataBag?)null);
        }
    }
}
