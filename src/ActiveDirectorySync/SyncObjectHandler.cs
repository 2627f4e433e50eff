/*
 * Creates or refreshes a user account from the request's extra details. Candidates come from up to
 * three searches, merged so that no GUID appears twice. The searches are by login and principal
 * under the owner base, by principal through the current user when one is set, and by full name in
 * the target container. An account this handler owns is refreshed, and any other candidate is
 * reported as a login or full-name conflict. With no candidates, a new entry is added with an
 * initial password. If the password is rejected, the entry is added without it and a password is
 * set afterwards. Both the refresh and the creation paths end in
 * AccountFlagUpdater.ApplyAccountFlags.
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
using App.Commands;

namespace ActiveDirectorySync
{
    internal sealed class SyncObjectHandler : IOperationHandler
    {
        /// <summary>
        /// Attributes needed by the ownership and conflict checks: class, login, principal, id and
        /// codes.
        /// </summary>
        private static readonly string[] SearchAttributes = new string[7]
        {
            Messages.GuidAttribute(),
            Messages.DnAttribute(),
            Messages.ObjectClassAttribute(),
            Messages.LoginAttribute(),
            Messages.PrincipalAttribute(),
            Messages.IdAttribute(),
            Messages.CodesAttribute()
        };

        /// <summary>
        /// Person fields, copied to a new account only when their value isn't blank after trimming.
        /// </summary>
        private static readonly string[] PersonAttributes = new string[5]
        {
            Messages.FirstNameAttribute(),
            Messages.LastNameAttribute(),
            Messages.DisplayNameAttribute(),
            Messages.ExtraInfoAttribute(),
            Messages.DescriptionAttribute()
        };

        /// <summary>
        /// Contact fields, copied under the same non-blank rule as the person fields.
        /// </summary>
        private static readonly string[] ContactAttributes = new string[4]
        {
            Messages.OptionalAttribute1(),
            Messages.OptionalAttribute2(),
            Messages.OptionalAttribute3(),
            Messages.OptionalAttribute4()
        };

        /// <summary>
        /// Builds the attribute list for a new user. Class and login are always included, and the
        /// principal only when non-empty. Then come the non-blank person fields, the id with this
        /// extension's prefix, and the codes when non-empty (they are checked without trimming).
        /// Last come the non-blank contact fields, the account-control value 514, and the
        /// password-last-set value, added only when ShouldSuppress is true.
        /// </summary>
        internal static List<FormattedMessage> BuildAttributes(ErrorReport h, DataBag values, string login, string principal)
        {
            List<FormattedMessage> list = new List<FormattedMessage>
            {
                new FormattedMessage(Messages.ObjectClassAttribute(), Messages.UserClass()),
                new FormattedMessage(Messages.LoginAttribute(), login)
            };
            if (principal.Length > 0)
            {
                list.Add(new FormattedMessage(Messages.PrincipalAttribute(), principal));
            }
            foreach (string name in PersonAttributes)
            {
                string value = PageValidator.ToText(values.Get(name, null));
                if (value.Trim().Length > 0)
                {
                    list.Add(new FormattedMessage(name, value));
                }
            }
            list.Add(new FormattedMessage(Messages.IdAttribute(), AccountId.WithPrefix(h.GetExtension())));
            string codes = PageValidator.ToText(values.Get(Messages.CodesAttribute(), null));
            if (codes.Length > 0)
            {
                list.Add(new FormattedMessage(Messages.CodesAttribute(), codes));
            }
            foreach (string name in ContactAttributes)
            {
                string value = PageValidator.ToText(values.Get(name, null));
                if (value.Trim().Length > 0)
                {
                    list.Add(new FormattedMessage(name, value));
                }
            }
            // The account-control value is written in invariant culture, as a fixed string.
            list.Add(new FormattedMessage(Messages.AccountControlAttribute(), 514.ToString(CultureInfo.InvariantCulture)));
            if (h.ShouldSuppress())
            {
                list.Add(new FormattedMessage(Messages.PasswordLastSetAttribute(), Messages.MustChangeValue()));
            }
            return list;
        }

        /// <summary>
        /// An entry counts as owned only if its last object class is the user class, its normalized
        /// login equals the requested one, and its id is either this extension's prefixed id or the
        /// bare marker (case ignored). It also needs either codes that SameCodes matches to the
        /// wanted codes, or a non-empty request code that appears exactly among the entry's parsed
        /// codes.
        /// </summary>
        private static bool IsOwnedAccount(ErrorReport h, SearchEntry entry, string normalizedLogin)
        {
            if (!string.Equals(DirectoryHelper2.GetLastValue(entry), Messages.UserClass(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string? entryLogin = DirectoryHelper2.GetAttributeValue(entry, Messages.LoginAttribute());
            if (entryLogin == null || !string.Equals(TextNormalizer.NormalizeWithMode(entryLogin, ViewMode.Table), normalizedLogin, StringComparison.Ordinal))
            {
                return false;
            }
            string? entryId = DirectoryHelper2.GetAttributeValue(entry, Messages.IdAttribute());
            if (!string.Equals(entryId, AccountId.WithPrefix(h.GetExtension()), StringComparison.OrdinalIgnoreCase) && !string.Equals(entryId, AccountId.Marker, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // For example, entry codes parsing to A and B, with wanted codes C, still count as
            // owned when the request code is B; with an empty request code they don't.
            string code = h.GetDetails().GetString(Messages.CodeKey()) ?? Messages.Empty();
            string entryCodes = DirectoryHelper2.GetAttributeValue(entry, Messages.CodesAttribute()) ?? Messages.Empty();
            string wantedCodes = PageValidator.ToText(h.GetExtraDetails().Get(Messages.CodesAttribute(), (object?)null));
            if (CodeListHelper.SameCodes(entryCodes, wantedCodes))
            {
                return true;
            }
            if (code.Length == 0)
            {
                return false;
            }
            foreach (string item in CodeListHelper.ParseCodes(entryCodes))
            {
                if (string.Equals(item, code, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        public Lookup Execute(ErrorReport h)
        {
            DataBag values = h.GetExtraDetails();
            string login = values.GetString(Messages.LoginKey()) ?? Messages.Empty();
            string principal = values.GetString(Messages.PrincipalKey()) ?? Messages.Empty();
            string fullName = values.GetString(Messages.FullNameKey()) ?? Messages.Empty();
            string container = values.GetString(Messages.ContainerKey()) ?? Messages.Empty();
            string extraInfo = values.GetString(Messages.ExtraInfoAttribute()) ?? Messages.Empty();
            string displayName = values.GetString(Messages.DisplayNameAttribute()) ?? fullName;
            string? firstName = values.GetString(Messages.FirstNameAttribute());
            string? lastName = values.GetString(Messages.LastNameAttribute());
            List<SearchEntry> candidates = new List<SearchEntry>();
            HashSet<Guid> seen = new HashSet<Guid>();

            // Adds only entries whose GUID hasn't been seen, so an account found by several
            // searches appears once, in the order it was first found.
            void Collect(IReadOnlyList<SearchEntry> entries)
            {
                foreach (SearchEntry item in entries)
                {
                    if (seen.Add(item.ObjectGuid()))
                    {
                        candidates.Add(item);
                    }
                }
            }

            Collect(h.GetUserAccount().SearchEntries(new ChannelRequest(h.GetEnvironment().Owner().Phone, ResultCode.Failure, LdapFilters.BuildAttributePairFilter(login, principal), SearchAttributes, 500, SecurityDescriptorMode.None)));
            if (h.CurrentUser is { } currentUser)
            {
                // This search runs only when CurrentUser is set, with an empty base, on the
                // current user's connection.
                Collect(currentUser.SearchEntries(new ChannelRequest(Messages.Empty(), ResultCode.Failure, LdapFilters.BuildLoginFilter(principal), SearchAttributes, 500, SecurityDescriptorMode.None)));
            }
            try
            {
                // A DirectoryException with sub code 32 from the container search is ignored, so
                // that search adds no candidates; any other error propagates.
                Collect(h.GetUserAccount().SearchEntries(new ChannelRequest(container, ResultCode.Warning, LdapFilters.BuildNameFilter(fullName), SearchAttributes, 500, SecurityDescriptorMode.None)));
            }
            catch (DirectoryException ex) when (ex.SubCode() == 32)
            {
            }
            SearchEntry? existing = null;
            string normalizedLogin = TextNormalizer.NormalizeWithMode(login, ViewMode.Table);
            // Owned candidates are remembered and skipped, and the last owned one wins. The first
            // candidate that isn't owned ends the method with a conflict, so existing is used only
            // when every candidate is owned.
            foreach (SearchEntry candidate in candidates)
            {
                if (IsOwnedAccount(h, candidate, normalizedLogin))
                {
                    existing = candidate;
                    continue;
                }
                string? otherLogin = DirectoryHelper2.GetAttributeValue(candidate, Messages.LoginAttribute());
                string? otherPrincipal = DirectoryHelper2.GetAttributeValue(candidate, Messages.PrincipalAttribute());
                // A matching login, or a principal that matches ignoring case, means the login is
                // taken: it is cached as locked and the error names the login field. Any other
                // candidate is a full-name conflict.
                if ((otherLogin != null && string.Equals(TextNormalizer.NormalizeWithMode(otherLogin, ViewMode.Table), normalizedLogin, StringComparison.Ordinal)) || (otherPrincipal != null && string.Equals(otherPrincipal, principal, StringComparison.OrdinalIgnoreCase)))
                {
                    CacheEntryWriter.WriteEntry(h, login, null, ReferenceTarget.Locked);
                    return h.CreateError(Messages.ConflictCode(), Messages.LoginKey(), (string?)null);
                }
                return h.CreateError(Messages.ConflictCode(), Messages.FullNameKey(), (string?)null);
            }
            if (existing != null)
            {
                Guid guid = existing.ObjectGuid();
                h.SetReportId(guid);
                // The owned account is re-read with FindPage; if it has gone, a ServiceException
                // with the missing-object code is thrown.
                SearchEntry entry = PageValidator.FindPage(h, guid) ?? throw new ServiceException(Messages.MissingObjectCode(), AdErrorMessages.LookupMessageByTag(Messages.MissingObjectCode()), 200, null);
                bool passwordSet = false;
                ApplicantCategory? state = AccountMaintenance.FindAccountInfo(h, login);
                // A new password is set only when the account info for the login is Complete;
                // otherwise the flags are applied with passwordSet false.
                if (state == ApplicantCategory.Complete)
                {
                    GeneratedPassword password = AccountMaintenance.GeneratePassword(h, login, principal, displayName, extraInfo, firstName, lastName, false);
                    h.AddMessage(Messages.PasswordSetMessage(), guid);
                    AccountMaintenance.CloseSession(h, entry.DistinguishedName(), password);
                    passwordSet = true;
                }
                return AccountFlagUpdater.ApplyAccountFlags(h, entry, login, passwordSet);
            }
            string dn = Messages.CnPrefix() + StringEscaper.EscapeDnValue(fullName) + Messages.Comma() + container;
            List<FormattedMessage> attributes = BuildAttributes(h, values, login, principal);
            bool passwordRejected = false;
            GeneratedPassword initialPassword = AccountMaintenance.GeneratePassword(h, login, principal, displayName, extraInfo, firstName, lastName, false);
            byte[]? encoded = null;
            string createdDn;
            try
            {
                // The encoded password is appended as a secret to a copy of the attributes, which
                // leaves the original list free of it for the fallback add.
                encoded = UnicodePasswordEncoder.EncodeQuotedPassword(initialPassword.Chars);
                List<FormattedMessage> withPassword = new List<FormattedMessage>(attributes)
                {
                    UnicodePasswordEncoder.WrapSecret(encoded)
                };
                h.SetExceptionInfo(DirectoryOperation.CreateWithPassword);
                try
                {
                    createdDn = h.GetUserAccount().AddEntry(dn, withPassword);
                }
                catch (DirectoryException ex) when (string.Equals(AdErrorMessages.ResolveExceptionMessage(ex, DirectoryOperation.Password), Messages.PasswordRejectedCode(), StringComparison.Ordinal))
                {
                    // If adding with the password fails with the password-rejected code, the same
                    // DN is added without a password, and the password is set after the add.
                    passwordRejected = true;
                    createdDn = h.GetUserAccount().AddEntry(dn, attributes);
                }
                // Skipped if the fallback add throws, which leaves the operation marked
                // CreateWithPassword.
                h.SetExceptionInfo(DirectoryOperation.None);
            }
            finally
            {
                // Runs whether or not the adds throw: the encoded bytes are cleared and the
                // password is disposed. encoded is still null if encoding itself threw.
                UnicodePasswordEncoder.ClearBytes(encoded);
                initialPassword.Dispose();
            }
            // The created object's GUID is read back by its DN; a missing object throws instead of
            // producing a report without an id.
            Guid createdId = (h.GetUserAccount().FindByDn(createdDn, DirectoryHelper2.ToAttributeArray(Array.Empty<string>())) ?? throw new ServiceException(Messages.MissingObjectCode(), AdErrorMessages.LookupMessageByTag(Messages.MissingObjectCode()), 200, null)).ObjectGuid();
            h.SetReportId(createdId);
            h.AddMessage(Messages.AccountCreatedMessage(), createdId);
            if (passwordRejected)
            {
                h.AddMessage(Messages.PasswordSetMessage(), createdId);
                // A passphrase in the configuration sets the success note and passes true as
                // GeneratePassword's last argument.
                bool notify = h.GetAppConfig().Passphrase != null;
                if (notify)
                {
                    h.Note = AccountMaintenance.GetSuccessTitle();
                }
                GeneratedPassword retryPassword = AccountMaintenance.GeneratePassword(h, login, principal, displayName, extraInfo, firstName, lastName, notify);
                try
                {
                    AccountMaintenance.CloseSession(h, createdDn, retryPassword);
                }
                catch (DirectoryException ex) when (string.Equals(AdErrorMessages.ResolveExceptionMessage(ex, DirectoryOperation.Password), Messages.PasswordRejectedCode(), StringComparison.Ordinal))
                {
                    // A second rejection returns a password-rejected failure, and the account just
                    // added stays in place without a password.
                    return h.CreateFailure(Messages.PasswordRejectedCode(), AdErrorMessages.LookupMessageByTag(Messages.PasswordRejectedCode()), (DataBag?)null);
                }
            }
            SearchEntry created = PageValidator.FindPage(h, createdId) ?? throw new ServiceException(Messages.MissingObjectCode(), AdErrorMessages.LookupMessageByTag(Messages.MissingObjectCode()), 200, null);
            // passwordSet is true on this path: either the add carried the password or
            // CloseSession set it afterwards.
            return AccountFlagUpdater.ApplyAccountFlags(h, created, login, true);
        }
    }
}
