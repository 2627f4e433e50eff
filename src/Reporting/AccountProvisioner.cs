/*
 * Reads and writes the single directory entry that stores a serialized Envelope (control text,
 * scope date, lock and licence) for a document, searched for under the base taken from the
 * document owner's Phone. FindAccount is the shared lookup: it searches, keeps the first entry in
 * DistinctByKey order, and parses the envelope into a ProvisionTarget. ProvisionAccount reads the
 * current entry, checks the requested lock against the stored one, creates or modifies the entry
 * with the new envelope, then reads it back to confirm the lock persisted. Directory and
 * NotSupported errors are converted through DirectoryHelper2.ToDirectoryException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Reporting
{
    public static class AccountProvisioner
    {
        /// <summary>
        /// Returns null when the search finds nothing. With several matches, the first in
        /// DistinctByKey order (RID key, then GUID) is used. If Envelope.Parse returns null, the
        /// control text falls back to Messages.a(), and the credential part, scope and licence are
        /// null.
        /// </summary>
        internal static AccountProvisioner.ProvisionTarget FindAccount(global::ActiveDirectorySync.IDirectoryClient client, global::Models.Document document)
        {
            IReadOnlyList<global::Directory.SearchEntry> entries = client.SearchEntries(new ChannelRequest(document.Owner().Phone, global::Directory.ResultCode.Failure, global::Resources.Messages.pG(), AccountProvisioner.AccountAttributes, 500, SecurityDescriptorMode.None));
            if (entries.Count == 0) { return null; }
            global::Directory.SearchEntry entry = DirectoryHelper2.DistinctByKey(entries)[0];
            global::App.Accounts.Envelope envelope = global::App.Accounts.Envelope.Parse(entry.GetFirstString(global::Resources.Messages.eg()));
            // The envelope is read from the eg attribute, the same one ProvisionAccount and
            // BuildAttributes write.
            return new AccountProvisioner.ProvisionTarget(entry.DistinguishedName(), new global::App.Accounts.Credential(entry.ObjectGuid(), envelope?.Control ?? global::Resources.Messages.a(), envelope?.Credential()), envelope?.Header(), envelope?.Extension());
        }

        /// <summary>
        /// Applies the same envelope parsing as FindAccount, for callers that already hold the GUID
        /// and the raw attribute text.
        /// </summary>
        internal static global::App.Accounts.Credential BuildContext(Guid id, string info)
        {
            global::App.Accounts.Envelope envelope = global::App.Accounts.Envelope.Parse(info);
            return new global::App.Accounts.Credential(id, envelope?.Control ?? global::Resources.Messages.a(), envelope?.Credential());
        }

        /// <summary>
        /// Returns null when FindAccount finds no entry. Directory errors are rethrown as converted
        /// exceptions, with the document title as the server name.
        /// </summary>
        public static global::App.Accounts.Credential LoadContext(global::Models.Document contexte, global::Models.RootSettings settings)
        {
            global::ActiveDirectorySync.IDirectoryClient client = DirectoryHelper2.GetDirectory(contexte);
            try
            {
                AccountProvisioner.ProvisionTarget target = AccountProvisioner.FindAccount(client, contexte);
                global::App.Accounts.Credential result;
                if (target == null) { result = null; }
                else { result = target.GetAccountContext(); }
                return result;
            }
            catch (Exception ex) when (ex is global::Directory.DirectoryException || ex is NotSupportedException)
            {
                throw DirectoryHelper2.ToDirectoryException(ex, contexte.Title, false);
            }
        }

        public static void ProvisionWithDefaults(global::Models.Document document, global::Models.RootSettings settings, string control, global::App.Accounts.ValidityPeriod verrou, bool keepLock, bool force)
        {
            // Uses the system clock and discards the returned credential.
            AccountProvisioner.ProvisionAccount(document, settings, control, verrou, keepLock, force, new global::Reporting2.SystemClock());
        }

        /// <summary>
        /// verrou is the requested lock. keepLock decides whether an existing lock survives when
        /// none is requested. force lets an expired, differing lock be replaced. clock supplies
        /// today's date and the expiry checks.
        /// </summary>
        public static global::App.Accounts.Credential ProvisionAccount(global::Models.Document document, global::Models.RootSettings configuration, string controle, global::App.Accounts.ValidityPeriod verrou, bool keepLock, bool force, global::Core.ProgressReporter clock)
        {
            // Fails with a 409 ServiceException before any directory access when the document
            // IsOpen.
            DirectoryHelper2.EnsureNotLocked(document);
            global::ActiveDirectorySync.IDirectoryClient client = DirectoryHelper2.GetDirectory(document);
            string reference = document.Reference();
            string contactName = document.Contact().Name;
            AccountProvisioner.ProvisionTarget stored;
            global::App.Accounts.ValidityPeriod lockToWrite;
            try
            {
                AccountProvisioner.ProvisionTarget existing = AccountProvisioner.FindAccount(client, document);
                global::App.Accounts.ValidityPeriod currentLock = existing?.GetAccountContext().Secret;
                // A null or empty controle keeps the stored control text. With no existing entry
                // the fallback is Messages.a(), which the create path then tests for zero length.
                string control = (string.IsNullOrEmpty(controle) ? (existing?.GetAccountContext().Name() ?? global::Resources.Messages.a()) : controle);
                // An existing entry keeps its scope date; a new entry is stamped with the clock's
                // current date.
                global::Core.CalendarDate scope = existing?.GetScope() ?? clock.CurrentDate();
                lockToWrite = currentLock;
                if (verrou != null)
                {
                    // A differing existing lock blocks the request unless it has expired and force
                    // is set. Expired with force overwrites; unexpired, or expired without force,
                    // throws the 409 lock exception. A matching lock, or no lock, is simply
                    // replaced by verrou.
                    if (currentLock != null && currentLock.DiffersFrom(verrou.Code(), verrou.Label()) && (!currentLock.HasExpired(clock) || !force))
                    {
                        throw AccountProvisioner.CreateLockException(currentLock, clock);
                    }
                    lockToWrite = verrou;
                }
                else if (keepLock)
                {
                    // With no requested lock and keepLock set, the lock is dropped when absent or
                    // when it matches the document's reference and contact name, and kept when it
                    // differs from them. Without keepLock the current lock is written back
                    // unchanged.
                    if (currentLock == null || !currentLock.DiffersFrom(reference, contactName))
                    {
                        lockToWrite = null;
                    }
                }
                // The document's Resolver, when present and non-null in its result, supplies the
                // licence; otherwise the licence already stored is carried over.
                global::App.Accounts.Contact licence = document.Resolver?.Invoke();
                if (licence == null)
                {
                    licence = existing?.Licence;
                }
                // Envelope version 1, serialized to text. The 1024-character cap is checked before
                // any write, so an oversized payload leaves the directory untouched.
                string payload = new global::App.Accounts.Envelope(1, control, scope, lockToWrite, licence).ToText();
                if (payload.Length > 1024)
                {
                    throw new global::Core.ServiceException(global::Resources.Messages.pg(), global::App.Commands.Localizer.Translate(global::Resources.Messages.pH()), 200, null);
                }
                // Creating needs a non-empty control text and a non-empty container reference from
                // the settings' Cache. A missing settings object counts as an empty container, and
                // each missing value throws its own ServiceException.
                if (existing == null)
                {
                    if (control.Length == 0)
                    {
                        throw new global::Core.ServiceException(global::Resources.Messages.hP(), global::App.Commands.Localizer.Translate(global::Resources.Messages.ph()), 200, null);
                    }
                    string container = configuration?.Cache.GetReference() ?? global::Resources.Messages.a();
                    if (container.Length == 0)
                    {
                        throw new global::Core.ServiceException(global::Resources.Messages.hn(), global::App.Commands.Localizer.Translate(global::Resources.Messages.pI()), 200, null);
                    }
                    // The new entry's name is the pi prefix joined to the container, with the
                    // attributes from BuildAttributes.
                    client.AddEntry(global::Resources.Messages.pi() + container, AccountProvisioner.BuildAttributes(payload));
                }
                else
                {
                    // An existing entry only has its envelope attribute replaced.
                    client.ModifyEntry(existing.GetDistinguishedName(), new global::Directory.DiagnosticMessage[]
                    {
                        global::Directory.DiagnosticMessage.Create(global::Resources.Messages.eg(), payload)
                    }, false);
                }
                // Reads the entry back, so the returned credential reflects what the directory
                // actually stored.
                stored = AccountProvisioner.FindAccount(client, document);
            }
            catch (Exception ex) when (ex is global::Directory.DirectoryException || ex is NotSupportedException)
            {
                // Only directory and NotSupported errors are converted here. ServiceExceptions
                // thrown inside, such as the lock, size and missing-value ones, propagate
                // unchanged.
                throw DirectoryHelper2.ToDirectoryException(ex, document.Title, false);
            }
            if (stored == null)
            {
                // A write that succeeded but cannot be found again is reported with the pJ tag's
                // looked-up message.
                throw new global::Core.ServiceException(global::Resources.Messages.pJ(), global::Advisor.AdErrorMessages.LookupMessageByTag(global::Resources.Messages.pJ()), 200, null);
            }
            // Checked only when a lock was requested, in which case lockToWrite is verrou. The
            // stored lock must match it on code and label and, ordinally, on description;
            // otherwise the lock exception describes the stored lock, or the requested one when
            // nothing was stored.
            if (verrou != null)
            {
                global::App.Accounts.ValidityPeriod storedLock = stored.GetAccountContext().Secret;
                if (storedLock == null || lockToWrite == null || storedLock.DiffersFrom(lockToWrite.Code(), lockToWrite.Label()) || !string.Equals(storedLock.Description(), lockToWrite.Description(), StringComparison.Ordinal))
                {
                    throw AccountProvisioner.CreateLockException(storedLock ?? lockToWrite, clock);
                }
            }
            return stored.GetAccountContext();
        }

        /// <summary>
        /// Attributes for a new entry: fixed resource values, the number 2 as invariant text, the
        /// ExportState default title, and the envelope payload under the attribute FindAccount
        /// reads back.
        /// </summary>
        internal static List<global::Directory.FormattedMessage> BuildAttributes(string payload)
        {
            return new List<global::Directory.FormattedMessage>
            {
                new global::Directory.FormattedMessage(global::Resources.Messages.mQ(), global::Resources.Messages.MJ()),
                new global::Directory.FormattedMessage(global::Resources.Messages.Mc(), global::Resources.Messages.pj()),
                new global::Directory.FormattedMessage(global::Resources.Messages.mJ(), 2.ToString(CultureInfo.InvariantCulture)),
                new global::Directory.FormattedMessage(global::Resources.Messages.hw(), global::App.Accounts.ExportState.DefaultTitle()),
                new global::Directory.FormattedMessage(global::Resources.Messages.mG(), global::Resources.Messages.pK()),
                new global::Directory.FormattedMessage(global::Resources.Messages.eg(), payload)
            };
        }

        /// <summary>
        /// Builds a 409 ServiceException with a localized message of code, label and start date
        /// (formatted with the pk pattern), plus an extra translated sentence when the lock has
        /// expired. Its DataBag carries the code, label, both dates and the expired flag for
        /// callers.
        /// </summary>
        internal static global::Core.ServiceException CreateLockException(global::App.Accounts.ValidityPeriod lockValue, global::Core.ProgressReporter clock)
        {
            bool unsafeDemande = lockValue.HasExpired(clock);
            string since = lockValue.ValidFrom().ToString(global::Resources.Messages.pk(), CultureInfo.InvariantCulture);
            string tailleTemplateAtteinte = global::App.Commands.Localizer.Format(global::Resources.Messages.pL(), lockValue.Code(), lockValue.Label(), since);
            if (unsafeDemande)
            {
                tailleTemplateAtteinte += global::App.Commands.Localizer.Translate(global::Resources.Messages.pl());
            }
            global::Core.DataBag dictionnaire = new global::Core.DataBag();
            dictionnaire[global::Resources.Messages.fV()] = lockValue.Code();
            dictionnaire[global::Resources.Messages.En()] = lockValue.Label();
            dictionnaire[global::Resources.Messages.GG()] = global::Core.DateTimeFormatting.Format(lockValue.ValidFrom(), true);
            dictionnaire[global::Resources.Messages.pM()] = global::Core.DateTimeFormatting.Format(lockValue.ValidUntil(), true);
            dictionnaire[global::Resources.Messages.pm()] = unsafeDemande;
            return new global::Core.ServiceException(global::Resources.Messages.kb(), tailleTemplateAtteinte, 409, dictionnaire);
        }

        /// <summary>
        /// Outcomes: entry found and no key gives Ok. Entry found with a key gives Ok when the
        /// stored control text equals the key's default fingerprint, else KeyMismatch. With no
        /// entry, a hit on the second pN search gives Foreign or, with a key, ForeignWithKey.
        /// Otherwise the result is Absent without a key and Ok with one.
        /// </summary>
        public static global::Access.ProvisionStatus QueryStatus(global::Models.Document contexte, global::Models.RootSettings settings, global::App.Commands.SigningKey key)
        {
            global::ActiveDirectorySync.IDirectoryClient client = DirectoryHelper2.GetDirectory(contexte);
            try
            {
                AccountProvisioner.ProvisionTarget target = AccountProvisioner.FindAccount(client, contexte);
                if (target != null)
                {
                    if (key == null) { return global::Access.ProvisionStatus.Ok; }
                    if (AccountProvisioner.SecretsEqual(target.GetAccountContext().Name(), key.ComputeDefaultFingerprint()))
                    {
                        return global::Access.ProvisionStatus.Ok;
                    }
                    return global::Access.ProvisionStatus.KeyMismatch;
                }
                else
                {
                    // This second search asks only for the required attributes and counts the
                    // hits; the entries themselves are not examined.
                    if (client.SearchEntries(new ChannelRequest(contexte.Owner().Phone, global::Directory.ResultCode.Failure, global::Resources.Messages.pN(), DirectoryHelper2.ToAttributeArray(Array.Empty<string>()), 500, SecurityDescriptorMode.None)).Count > 0) { return (key == null) ? global::Access.ProvisionStatus.Foreign : global::Access.ProvisionStatus.ForeignWithKey; }
                    return (key == null) ? global::Access.ProvisionStatus.Absent : global::Access.ProvisionStatus.Ok;
                }
            }
            catch (Exception ex) when (ex is global::Directory.DirectoryException || ex is NotSupportedException)
            {
                throw DirectoryHelper2.ToDirectoryException(ex, contexte.Title, false);
            }
        }

        /// <summary>
        /// Compares without an early exit. The length difference seeds the result, and every
        /// position up to the longer length is XORed, with the shorter string padded by '\0'. For
        /// example, "ab" and "ab\0" differ, because lengths 2 and 3 leave a nonzero seed. A null
        /// string is treated as Messages.a().
        /// </summary>
        private static bool SecretsEqual(string left, string right)
        {
            string first = left ?? global::Resources.Messages.a();
            string second = right ?? global::Resources.Messages.a();
            int difference = first.Length ^ second.Length;
            int length = Math.Max(first.Length, second.Length);
            int index = 0;
            while (index < length)
            {
                char c = ((index < first.Length) ? first[index] : '\0');
                char c2 = ((index < second.Length) ? second[index] : '\0');
                difference |= (int)(c ^ c2);
                index++;
            }
            return difference == 0;
        }
        /// <summary>
        /// Attributes fetched by FindAccount. They include the envelope attribute eg and mn, whose
        /// SID DistinctByKey parses for its ordering key.
        /// </summary>
        private static readonly string[] AccountAttributes = new string[]
        {
            global::Resources.Messages.lw(),
            global::Resources.Messages.mO(),
            global::Resources.Messages.mn(),
            global::Resources.Messages.mG(),
            global::Resources.Messages.eg()
        };
        /// <summary>
        /// Immutable result of FindAccount: the entry's DN, the parsed credential, an optional
        /// scope date and an optional licence.
        /// </summary>
        internal sealed class ProvisionTarget
        {
            private readonly string distinguishedName;
            private readonly global::App.Accounts.Credential accountContext;
            private readonly global::Core.CalendarDate? scope;
            private readonly global::App.Accounts.Contact licence;
            public string GetDistinguishedName()
            {
                return this.distinguishedName;
            }

            public global::App.Accounts.Credential GetAccountContext()
            {
                return this.accountContext;
            }

            public global::Core.CalendarDate? GetScope()
            {
                return this.scope;
            }

            public global::App.Accounts.Contact Licence { get { return this.licence; } }
            public ProvisionTarget(string distinguishedName, global::App.Accounts.Credential accountContext, global::Core.CalendarDate? scope, global::App.Accounts.Contact licence = null)
            {
                this.distinguishedName = distinguishedName;
                this.accountContext = accountContext;
                this.scope = scope;
                this.licence = licence;
            }
        }
    }
}
