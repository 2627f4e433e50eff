/*
 * Writes changed attributes from the extra details onto an existing object found by the report id,
 * after existence, access and validation checks. PageValidator.Evaluate supplies the outcome and
 * the names of the attributes to write. A reset flag in the details can also clear the reset
 * attribute, in the same modification.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Resources;
using Reporting;
using Directory;
using App.Columns;
using ValidationResult = Reporting.ValidationResult;

namespace ActiveDirectorySync
{
    internal sealed class UpdateObjectHandler : IOperationHandler
    {
        public Lookup Execute(ErrorReport h)
        {
            Guid? id = h.GetReportId();
            if (!id.HasValue)
            {
                return h.CreateError(Messages.NotFoundCode(), (string?)null, (string?)null);
            }
            id = h.GetReportId();
            SearchEntry? entry = PageValidator.FindPage(h, id.Value);
            if (entry == null)
            {
                return h.CreateError(Messages.NotFoundCode(), (string?)null, (string?)null);
            }
            // Unlike the sibling handlers, this access check passes true together with the id
            // value taken from the extra details.
            if (PageValidator.ValidateAccess(h, entry, true, PageValidator.ToText(h.GetExtraDetails().Get(Messages.IdAttribute(), (object?)null))) != null)
            {
                return h.CreateError(Messages.OutOfScopeCode(), (string?)null, (string?)null);
            }
            ValidationResult result = PageValidator.Evaluate(h, entry, (IReadOnlyDictionary<string, string[]>?)null);
            if (result.Outcome() == ValidationOutcome.Invalid)
            {
                return h.CreateError(Messages.InvalidCode(), result.FailedAttribute, (string?)null);
            }
            // Clearing happens only when the details set the flag and the entry actually holds a
            // reset value, so an unchanged entry without one still returns an event.
            bool clearReset = h.GetDetails().GetBool(Messages.ResetFlagKey(), false) && DirectoryHelper2.GetAttributeValue(entry, Messages.ResetAttribute()) != null;
            if (result.Outcome() == ValidationOutcome.Unchanged && !clearReset)
            {
                return h.CreateEvent((Guid?)null, (Core.DataBag?)null);
            }
            List<DiagnosticMessage> changes = new List<DiagnosticMessage>();
            // Only keys that Evaluate named are written, and empty values are skipped rather than
            // clearing the attribute.
            foreach (string name in h.GetExtraDetails().Keys())
            {
                if (result.Names().Contains(name))
                {
                    string value = PageValidator.ToText(h.GetExtraDetails().Get(name, (object?)null));
                    if (value.Length > 0)
                    {
                        changes.Add(DiagnosticMessage.Create(name, value));
                    }
                }
            }
            if (clearReset)
            {
                changes.Add(DiagnosticMessage.CreateEmpty(Messages.ResetAttribute()));
            }
            h.AddMessage(Messages.AccountUpdatedMessage(), h.GetReportId());
            // All value changes and the reset clearing are sent in a single ModifyEntry call on
            // the entry's DN.
            h.GetUserAccount().ModifyEntry(entry.DistinguishedName(), changes, true);
            return h.CreateReport((Guid?)null, (Core.DataBag?)null);
        }
    }
}
