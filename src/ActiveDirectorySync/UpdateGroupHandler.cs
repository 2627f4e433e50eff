/*
 * Re-checks an existing account found by the report id, resets its password when one is due, and
 * reapplies its account flags. After the existence and access checks, PageValidator.Evaluate
 * classes the entry as invalid, unchanged or changed; an invalid result names the failing
 * attribute. A password is generated from the entry's own name fields and set when the id
 * attribute isn't the bare marker or when the account info for the login is Complete. The flags
 * are then applied to a freshly read copy of the entry.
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
using App.Columns;
using ValidationResult = Reporting.ValidationResult;

namespace ActiveDirectorySync
{
    internal sealed class UpdateGroupHandler : IOperationHandler
    {
        public Lookup Execute(ErrorReport h)
        {
            Guid? id = h.GetReportId();
            if (!id.HasValue)
            {
                return h.CreateError(Messages.NotFoundCode(), (string?)null, (string?)null);
            }
            id = h.GetReportId();
            Guid value = id.Value;
            SearchEntry? entry = PageValidator.FindPage(h, value);
            if (entry == null)
            {
                return h.CreateError(Messages.NotFoundCode(), (string?)null, (string?)null);
            }
            if (PageValidator.ValidateAccess(h, entry, false, (string?)null) != null)
            {
                return h.CreateError(Messages.OutOfScopeCode(), (string?)null, (string?)null);
            }
            string login = DirectoryHelper2.GetAttributeValue(entry, Messages.LoginAttribute()) ?? Messages.Empty();
            ValidationResult result = PageValidator.Evaluate(h, entry, (IReadOnlyDictionary<string, string[]>?)null);
            if (result.Outcome() == ValidationOutcome.Invalid)
            {
                return h.CreateError(Messages.InvalidCode(), result.FailedAttribute, (string?)null);
            }
            ApplicantCategory? state = AccountMaintenance.FindAccountInfo(h, login);
            bool needsPassword = state == ApplicantCategory.Complete;
            // The method returns early only when validation found no change and no password is
            // due; a changed result goes on even if no password gets set.
            if (result.Outcome() == ValidationOutcome.Unchanged && !needsPassword)
            {
                return h.CreateEvent((Guid?)null, (DataBag?)null);
            }
            bool passwordSet = false;
            // For example, an id equal to the marker (case ignored) with account info that isn't
            // Complete sets no password. Any other id value, including a missing one, always gets
            // a new password.
            if (!string.Equals(DirectoryHelper2.GetAttributeValue(entry, Messages.IdAttribute()), AccountId.Marker, StringComparison.OrdinalIgnoreCase) || needsPassword)
            {
                GeneratedPassword password = AccountMaintenance.GeneratePassword(h, login, DirectoryHelper2.GetAttributeValue(entry, Messages.PrincipalAttribute()), DirectoryHelper2.GetAttributeValue(entry, Messages.DisplayNameAttribute()) ?? Messages.Empty(), DirectoryHelper2.GetAttributeValue(entry, Messages.ExtraInfoAttribute()) ?? Messages.Empty(), DirectoryHelper2.GetAttributeValue(entry, Messages.FirstNameAttribute()), DirectoryHelper2.GetAttributeValue(entry, Messages.LastNameAttribute()), false);
                h.AddMessage(Messages.PasswordResetMessage(), value);
                AccountMaintenance.CloseSession(h, entry.DistinguishedName(), password);
                passwordSet = true;
            }
            // The entry is re-read after the password change, falling back to the earlier copy if
            // that lookup returns null.
            SearchEntry updated = PageValidator.FindPage(h, value) ?? entry;
            return AccountFlagUpdater.ApplyAccountFlags(h, updated, login, passwordSet);
        }
    }
}
