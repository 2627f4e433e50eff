using Access;
using Directory;
using App.Commands;
using Core;
using System;
using Annotations;
using Reporting;
using Resources;
using Messages = Resources.Messages;
using App.Columns;
using Advisor;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lookup = App.Columns.Lookup;
using ValidationResult = Reporting.ValidationResult;

namespace ActiveDirectorySync
{
    #region Utilisateur modifier

    // Modifier les attributs d'un utilisateur.
    internal sealed class EditPageHandler : IOperationHandler
    {
        /// <summary>
        /// Steps run in a fixed order: resolve the id, reread the entry, check scope, then check
        /// values. Each failure returns before any write, so a refused request changes nothing.
        /// </summary>
        [ByteTag(1)] public Lookup Execute(ErrorReport contexte)
        {
            // A missing id and an entry that no longer exists both return the same Qh error.
            Guid? identifiant = contexte.GetReportId();
            if (!identifiant.HasValue)
            {
                return contexte.CreateError(Messages.Qh(), null, null);
            }
            Guid utilisateurId = identifiant.Value;
            SearchEntry utilisateur = PageValidator.FindPage(contexte, utilisateurId);

            if (utilisateur == null)
            {
                return contexte.CreateError(Messages.Qh(), null, null);
            }

            // ValidateAccess returns null when the entry is allowed. Any label it returns refuses
            // with QH, and the label itself is not passed on.
            if (PageValidator.ValidateAccess(contexte, utilisateur) != null)
            {
                return contexte.CreateError(Messages.QH(), null, null);
            }

            // Outcome B means an attribute matched neither the requested nor the expected value,
            // and FailedAttribute names it. Outcome A means nothing needs writing.
            ValidationResult informations = PageValidator.Evaluate(contexte, utilisateur);

            if (informations.Outcome() == ValidationOutcome.Invalid)
            {
                return contexte.CreateError(Messages.Qg(), informations.FailedAttribute, null);
            }

            if (informations.Outcome() == ValidationOutcome.Unchanged)
            {
                return contexte.CreateEvent(null, null);
            }

            DataBag requete = contexte.GetExtraDetails();
            List<KeyValuePair<string, object>> predefinis = new List<KeyValuePair<string, object>>();

            // Only tracked fields that Evaluate flagged are written, using the requested value. A
            // missing or blank value becomes an erase in ApplyValues.
            foreach (string attribut in PageValidator.TrackedFieldNames)
            {
                if (informations.Names().Contains(attribut))
                {
                    predefinis.Add(new KeyValuePair<string, object>(attribut, requete.Get(attribut, null)));
                }
            }

            if (predefinis.Count > 0)
            {
                contexte.AddMessage(Messages.nD(), utilisateurId);
                PageValidator.ApplyValues(contexte, utilisateur.DistinguishedName(), predefinis);
            }

            // nomAttendu starts as the current name, so a later rename with no name change still
            // receives the current name.
            string nomCourant = DirectoryHelper2.GetAttributeValue(utilisateur, Messages.Mc()) ?? Messages.a();
            string nomAttendu = nomCourant;

            // If either name part is requested, both parts are written together. The missing part
            // falls back to the request, then the current entry, then Messages.a().
            if (informations.HasName(Messages.hs()) || informations.HasName(Messages.ht()))
            {
                nomAttendu = requete.GetString(Messages.hs()) ?? nomCourant;

                string prenomAttendu = requete.GetString(Messages.ht()) ?? DirectoryHelper2.GetAttributeValue(utilisateur, Messages.MD()) ?? Messages.a();

                contexte.AddMessage(Messages.dv(), utilisateurId);
                List<DiagnosticMessage> operations = new List<DiagnosticMessage> { DiagnosticMessage.Create(Messages.Mc(), nomAttendu) };
                // An empty given name is sent as an erase rather than an empty value. The final
                // flag follows the same test.
                operations.Add(prenomAttendu.Length > 0 ? DiagnosticMessage.Create(Messages.MD(), prenomAttendu) : DiagnosticMessage.CreateEmpty(Messages.MD()));
                contexte.GetUserAccount().ModifyEntry(utilisateur.DistinguishedName(), operations, prenomAttendu.Length == 0);

                // The cache entry is written only on a real change. Case is ignored, so a
                // case-only change writes nothing. It uses the first parsed code, or null when
                // there is none.
                if (!string.Equals(nomAttendu, nomCourant, StringComparison.OrdinalIgnoreCase))
                {
                    string[] marqueurs = CodeListHelper.ParseCodes(requete.GetString(Messages.mc()) ?? DirectoryHelper2.GetAttributeValue(utilisateur, Messages.mc()));
                    CacheEntryWriter.WriteEntry(contexte, nomCourant, marqueurs.Length != 0 ? marqueurs[0] : null, Access.ReferenceTarget.B);
                }
            }

            string nomCourtCible = null;

            // A rename happens only when IM or hT is requested. The container defaults to the DN
            // after its first comma. nomAttendu is passed so the rename sees the name just
            // written.
            if (informations.HasName(Messages.IM()) || informations.HasName(Messages.hT()))
            {
                string dnsDefaut = requete.GetString(Messages.IM()) ?? StringEscaper.RemainingAfterComma(utilisateur.DistinguishedName());
                string nbiosDefaut = requete.GetString(Messages.hT()) ?? DirectoryHelper2.GetDisplayName(utilisateur);
                nomCourtCible = AccountRenamer.RenameAccount(contexte, utilisateurId, dnsDefaut, nbiosDefaut, nomAttendu).Value;
            }

            // nomCourtCible stays null when no rename took place.
            return contexte.CreateReport(null, ErrorReport.CreateDetails(nomCourtCible));
        }
    }

    #endregion Utilisateur modifier

    #region Groupe - Membres ajouter

    // Ajouter des membres à un groupe.
    internal sealed class SavePageHandler : IOperationHandler
    {
        [ByteTag(1)] public Lookup Execute(ErrorReport contexte)
        {
            Guid? identifiant = contexte.GetReportId();
            if (!identifiant.HasValue)
            {
                return contexte.CreateError(Messages.Qh(), null, null);
            }
            Guid groupeId = identifiant.Value;
            DataBag requete = contexte.GetExtraDetails();
            SearchEntry groupe = PageValidator.FindPage(contexte, groupeId);

            if (groupe == null)
            {
                return contexte.CreateError(Messages.Qh(), null, null);
            }

            if (PageValidator.ValidateAccess(contexte, groupe) != null)
            {
                return contexte.CreateError(Messages.QH(), null, null);
            }

            string nomGroupe = DirectoryHelper2.GetAttributeValue(groupe, Messages.Mc()) ?? Messages.a();
            // sidMembre is offered to Evaluate as an accepted alternate for mF, so an entry
            // already carrying it is not refused.
            string sidMembre = AccountId.FormatWithSuffix(contexte.GetExtension(), contexte.GetDetails().GetBool(Messages.Sj(), false));
            ValidationResult informations = PageValidator.Evaluate(contexte, groupe, new Dictionary<string, string[]> { { Messages.mF(), new[] { sidMembre } } });

            if (informations.Outcome() == ValidationOutcome.Invalid)
            {
                return contexte.CreateError(Messages.Qg(), informations.FailedAttribute, null);
            }

            if (informations.Outcome() == ValidationOutcome.Unchanged)
            {
                return contexte.CreateEvent(null, null);
            }

            string sidRequis = PageValidator.ToText(requete.Get(Messages.mF(), null));
            string groupeIdCanonique = groupe.DistinguishedName();

            string sidExistant = DirectoryHelper2.GetAttributeValue(groupe, Messages.mF());
            // mF is rewritten only when it holds neither sidMembre nor the requested value. The
            // write at 207 later sets sidRequis on the renamed entry.
            if (!string.Equals(sidExistant, sidMembre, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(sidExistant, sidRequis, StringComparison.OrdinalIgnoreCase))
            {
                contexte.AddMessage(Messages.alV(), groupeId);
                contexte.GetUserAccount().ModifyEntry(groupeIdCanonique, new[] { DiagnosticMessage.Create(Messages.mF(), sidMembre) }, false);
            }

            int? typeCourant = groupe.GetInt32(Messages.mi());

            if (AdAttributeHelpers.IsAccountEnabled(typeCourant))
            {
                contexte.AddMessage(Messages.alv(), groupeId);
                // Sets the 2 bit and keeps the other bits, e.g. 512 | 2 = 514.
                contexte.GetUserAccount().ModifyEntry(groupeIdCanonique, new[] { DiagnosticMessage.Create(Messages.mi(), (typeCourant.Value | 2).ToString(CultureInfo.InvariantCulture)) }, false);
            }

            // The lookup ignores case, so DN casing does not matter. Only current members found by
            // the search are touched, and their display names are returned under adu.
            Dictionary<string, string> utilisateursConnus = CollectRequestFields(contexte);
            List<string> cibles = new List<string>();
            List<object> premiersMembres = new List<object>();

            foreach (string valeurCourante in groupe.GetStringValues(Messages.mp()))
            {
                if (utilisateursConnus.TryGetValue(valeurCourante, out string resolue))
                {
                    cibles.Add(valeurCourante);
                    premiersMembres.Add(resolue);
                }
            }

            if (cibles.Count > 0)
            {
                contexte.AddMessage(Messages.adu(), groupeId);
                // The member writes run under mode c, and mode A is set again once the loop ends.
                contexte.SetExceptionInfo(Reporting.DirectoryOperation.UpdateMembers);

                foreach (string valeurCourante in cibles)
                {
                    // Each member entry gets a deferred mU operation that refers to the group DN.
                    contexte.GetUserAccount().ModifyEntry(valeurCourante, new[] { DiagnosticMessage.CreateDeferred(Messages.mU(), new object[] { groupeIdCanonique }) }, true);
                }

                contexte.SetExceptionInfo(Reporting.DirectoryOperation.None);
            }

            string nomGroupeDemande = PageValidator.ToText(requete.Get(Messages.hw(), null));
            // hw is written only when the requested value is non-empty and differs. An empty
            // request never clears it.
            if (nomGroupeDemande.Length > 0 && !PageValidator.FieldsMatch(Messages.hw(), DirectoryHelper2.GetAttributeValue(groupe, Messages.hw()), nomGroupeDemande))
            {
                contexte.AddMessage(Messages.hw(), groupeId);
                contexte.GetUserAccount().ModifyEntry(groupeIdCanonique, new[] { DiagnosticMessage.Create(Messages.hw(), nomGroupeDemande) }, false);
            }

            // Unlike the other handlers, this one always renames. The container defaults to the
            // product version. Key is the resulting DN, which the next write targets.
            KeyValuePair<string, string> nomsCompte = AccountRenamer.RenameAccount(contexte, groupeId, requete.GetString(Messages.IM()) ?? contexte.GetProductVersion(), requete.GetString(Messages.hT()) ?? DirectoryHelper2.GetDisplayName(groupe), nomGroupe);

            contexte.AddMessage(Messages.pV(), groupeId);
            // A missing requested value becomes an empty string through ToText.
            contexte.GetUserAccount().ModifyEntry(nomsCompte.Key, new[] { DiagnosticMessage.Create(Messages.mF(), sidRequis) }, false);

            DataBag sortie = new DataBag();
            sortie[Messages.adu()] = premiersMembres;
            sortie[Messages.Qj()] = nomsCompte.Value;
            return contexte.CreateReport(null, sortie);
        }

        /// <summary>
        /// Maps DN to display name for entries under the build id. It is empty when no build id is
        /// set. Entries whose mG equals the fallback are skipped, and a repeated DN keeps the last
        /// name.
        /// </summary>
        [ByteTag(1)] internal static Dictionary<string, string> CollectRequestFields(ErrorReport contexte)
        {
            Dictionary<string, string> resolution = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrEmpty(contexte.GetBuildId()))
            {
                return resolution;
            }

            IEnumerable<SearchEntry> entrees = contexte.GetUserAccount().SearchEntries(
                new ChannelRequest(contexte.GetBuildId(), ResultCode.Failure, Messages.alW(), DirectoryHelper2.ToAttributeArray(new[] { Messages.mo(), Messages.mG() }), 500, SecurityDescriptorMode.None));

            foreach (SearchEntry entree in entrees)
            {
                string nomCompte = DirectoryHelper2.GetAttributeValue(entree, Messages.mG());
                if (string.Equals(nomCompte, ScopeReference.Fallback, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                resolution[entree.DistinguishedName()] = DirectoryHelper2.GetDisplayName(entree);
            }

            return resolution;
        }
    }

    #endregion Groupe - Membres ajouter

    #region Group/User update function

    // Mettre à jour un utilisateur ou groupe (renommage, mot de passe, activation).
    [ByteTag(1), Bytes(0)]
    internal sealed class RenamePageHandler : IOperationHandler
    {
        /// <summary>
        /// The caller uses this as the returned detail after the 0x10000 bit is cleared, and it
        /// replaces any rename result.
        /// </summary>
        public static string ResolveBasePath()
        {
            return Localizer.Translate(Messages.alw());
        }

        public Lookup Execute(ErrorReport contexte)
        {
            Guid? identifiant = contexte.GetReportId();
            if (!identifiant.HasValue)
            {
                return contexte.CreateError(Messages.Qh(), null, null);
            }

            Guid objetId = identifiant.Value;
            DataBag requete = contexte.GetExtraDetails();
            SearchEntry objet = PageValidator.FindPage(contexte, objetId);

            if (objet == null)
            {
                return contexte.CreateError(Messages.Qh(), null, null);
            }

            if (PageValidator.ValidateAccess(contexte, objet) != null)
            {
                return contexte.CreateError(Messages.QH(), null, null);
            }

            string nomCompte = DirectoryHelper2.GetAttributeValue(objet, Messages.Mc()) ?? Messages.a();

            ValidationResult informations = PageValidator.Evaluate(contexte, objet);

            if (informations.Outcome() == ValidationOutcome.Invalid)
            {
                return contexte.CreateError(Messages.Qg(), informations.FailedAttribute, null);
            }

            // A request without Qa counts as "enable".
            bool activer = !requete.Contains(Messages.Qa()) || PageValidator.ToBool(requete.Get(Messages.Qa(), null));

            // A reset needs both the Rl flag and activer. forcer also needs FindAccountInfo to
            // return ApplicantCategory.Complete.
            bool reinitialiser = contexte.GetDetails().GetBool(Messages.Rl(), false) && activer;

            bool forcer = reinitialiser && AccountMaintenance.FindAccountInfo(contexte, nomCompte) == Access.ApplicantCategory.Complete;

            // forcer lets the reset run even when Evaluate found nothing to change.
            if (informations.Outcome() == ValidationOutcome.Unchanged && !forcer)
            {
                return contexte.CreateEvent(null, null);
            }

            string nomCourt = null;

            string cible = objet.DistinguishedName();

            // The rename runs first so every later write targets the new DN held in cible.
            if (informations.HasName(Messages.IM()) || informations.HasName(Messages.hT()))
            {
                KeyValuePair<string, string> pair = AccountRenamer.RenameAccount(contexte, objetId,
                    requete.GetString(Messages.IM()) ?? StringEscaper.RemainingAfterComma(objet.DistinguishedName()),
                    requete.GetString(Messages.hT()) ?? DirectoryHelper2.GetDisplayName(objet),
                    nomCompte);

                cible = pair.Key;
                nomCourt = pair.Value;
            }

            List<KeyValuePair<string, object>> predefinis = new List<KeyValuePair<string, object>>();

            // Only me and hw are batch-written here.
            foreach (string attribut in new[] { Messages.me(), Messages.hw() })
            {
                if (informations.Names().Contains(attribut))
                {
                    predefinis.Add(new KeyValuePair<string, object>(attribut, requete.Get(attribut, null)));
                }
            }

            if (predefinis.Count > 0)
            {
                contexte.AddMessage(Messages.nD(), objetId);
                PageValidator.ApplyValues(contexte, cible, predefinis);
            }

            bool sansMarqueur = !informations.HasName(Messages.mF());

            // Precedence is (reinitialiser && !sansMarqueur) || forcer, so forcer resets even
            // without an mF change.
            if (reinitialiser && !sansMarqueur || forcer)
            {
                // The entry is reread after the rename so the DN and attributes are current. The
                // first entry is used if the reread returns null.
                SearchEntry courant = PageValidator.FindPage(contexte, objetId) ?? objet;

                GeneratedPassword motDePasse = AccountMaintenance.GeneratePassword(contexte, nomCompte, DirectoryHelper2.GetAttributeValue(courant, Messages.MD()), DirectoryHelper2.GetAttributeValue(courant, Messages.mD()) ?? Messages.a(), requete.GetString(Messages.me()) ?? Messages.a(), DirectoryHelper2.GetAttributeValue(courant, Messages.md()), DirectoryHelper2.GetAttributeValue(courant, Messages.mE()), false);

                contexte.AddMessage(Messages.KI(), objetId);
                AccountMaintenance.CloseSession(contexte, courant.DistinguishedName(), motDePasse);

                // A missing value defaults to 512. Clearing 0x10000: 66048 & ~0x10000 = 512.
                int controle = courant.GetInt32(Messages.mi()) ?? 512;

                if (contexte.ShouldSuppress() && AdAttributeHelpers.IsPasswordNeverExpires(controle))
                {
                    contexte.AddMessage(Messages.pT(), objetId);
                    contexte.GetUserAccount().ModifyEntry(courant.DistinguishedName(), new[] { DiagnosticMessage.Create(Messages.mi(), (controle & ~0x10000).ToString(CultureInfo.InvariantCulture)), DiagnosticMessage.Create(Messages.pt(), Messages.ng()) }, false);
                    nomCourt = ResolveBasePath();
                }
                else
                {
                    contexte.GetUserAccount().ModifyEntry(courant.DistinguishedName(), new[] { DiagnosticMessage.Create(Messages.pt(), contexte.ShouldSuppress() ? Messages.ng() : Messages.pU()) }, false);
                }

                // Runs after the password and pt writes, on both branches.
                AccountMaintenance.ClearAttribute(contexte, nomCompte);

                cible = courant.DistinguishedName();
            }

            if (informations.HasName(Messages.Qa()))
            {
                SearchEntry courant = PageValidator.FindPage(contexte, objetId) ?? objet;

                // A missing value defaults to 514. Enabling clears the 2 bit (514 & ~2 = 512),
                // disabling sets it (512 | 2 = 514).
                int controle = courant.GetInt32(Messages.mi()) ?? 514;

                contexte.AddMessage(activer ? Messages.pu() : Messages.alv(), objetId);
                contexte.GetUserAccount().ModifyEntry(courant.DistinguishedName(), new[] { DiagnosticMessage.Create(Messages.mi(), (activer ? controle & ~2 : controle | 2).ToString(CultureInfo.InvariantCulture)) }, false);

                cible = courant.DistinguishedName();
            }

            // mF is written last, on whatever DN the previous steps left in cible.
            if (!sansMarqueur)
            {
                contexte.AddMessage(Messages.pV(), objetId);
                contexte.GetUserAccount().ModifyEntry(cible, new[] { DiagnosticMessage.Create(Messages.mF(), PageValidator.ToText(requete.Get(Messages.mF(), null))) }, false);
            }

            // When no step produced a short name, contexte.Note is returned.
            return contexte.CreateReport(null, ErrorReport.CreateDetails(nomCourt ?? contexte.Note));
        }
    }

    #endregion Group/User update function

    #region Gestionnaire

    // Supprimer un utilisateur ou groupe.
    internal sealed class DeletePageHandler : IOperationHandler
    {
        [ByteTag(1)] public Lookup Execute(ErrorReport contexte)
        {
            DataBag requete = contexte.GetDetails();
            string nomDemande = requete.GetString(Messages.hs()) ?? Messages.a();
            string prenomDemande = requete.GetString(Messages.SQ());

            Guid? identifiant = contexte.GetReportId();
            if (!identifiant.HasValue)
            {
                return contexte.CreateError(Messages.Qh(), null, null);
            }
            Guid objetId = identifiant.Value;
            SearchEntry objet = PageValidator.FindPage(contexte, objetId);

            // If the entry is already gone, the cache is still written and success is returned, so
            // repeating a delete does not fail.
            if (objet == null)
            {
                CacheEntryWriter.WriteEntry(contexte, nomDemande, prenomDemande, Access.ReferenceTarget.A);
                return contexte.CreateEvent(null, null);
            }

            if (PageValidator.ValidateAccess(contexte, objet) != null)
            {
                return contexte.CreateError(Messages.QH(), null, null);
            }

            // The name comes from the request, otherwise from the entry's Mc attribute.
            if (nomDemande.Length == 0)
            {
                nomDemande = DirectoryHelper2.GetAttributeValue(objet, Messages.Mc()) ?? Messages.a();
            }

            // Every expected detail must still equal the current value. The first mismatch refuses
            // the delete and returns its name.
            foreach (string nomAttribut in contexte.GetDetailsOrEmpty().Keys())
            {
                if (!PageValidator.FieldsMatch(nomAttribut, PageValidator.ReadField(objet, nomAttribut), contexte.GetDetailsOrEmpty().Get(nomAttribut, null)))
                {
                    return contexte.CreateError(Messages.Qg(), nomAttribut, null);
                }
            }

            AccountId compte = AccountId.Parse(DirectoryHelper2.GetAttributeValue(objet, Messages.mF()));
            int delaiMinimal = contexte.GetAppInfo().Limits.MaxCount;

            // Deletable only if the account kind is AccountIdKind.Dated, the mi test is false, and the DN ends
            // with the product version.
            bool supprimable = compte.Kind.GetValueOrDefault() == Access.AccountIdKind.Dated && !AdAttributeHelpers.IsAccountEnabled(objet.GetInt32(Messages.mi())) && StringEscaper.EndsWithSuffix(objet.DistinguishedName(), contexte.GetProductVersion());

            // A missing date refuses the delete, as does an age below delaiMinimal. The error
            // message shows delaiMinimal in invariant format.
            if (supprimable && (!compte.Date.HasValue || compte.Date.Value.DaysUntil(contexte.GetLogTarget().CurrentDate()) < delaiMinimal))
            {
                supprimable = false;
            }

            if (!supprimable)
            {
                return contexte.CreateError(Messages.QH(), null, Localizer.Format(Messages.alX(), new object[] { delaiMinimal.ToString(CultureInfo.InvariantCulture) }));
            }

            if (PageValidator.IsLocked(contexte, objet))
            {
                // Without auto-send, a locked entry fails with pW. With it, the lock is handled on
                // the guid before deleting.
                if (!contexte.IsAutoSendEnabled())
                {
                    return contexte.CreateFailure(Messages.pW(), AdErrorMessages.LookupMessageByTag(Messages.pW()), null);
                }
                contexte.AddMessage(Messages.pX(), objetId);
                contexte.GetUserAccount().SetDaclProtected(objetId, false);
            }

            contexte.AddMessage(Messages.ee(), objetId);
            try
            {
                // Suppression directe, puis repli récursif sur l'erreur prévue.
                contexte.GetUserAccount().DeleteEntry(objet.DistinguishedName(), false);
            }
            catch (DirectoryException ex) when (string.Equals(AdErrorMessages.ResolveExceptionMessage(ex, Reporting.DirectoryOperation.None), Messages.qs(), StringComparison.Ordinal))
            {
                // The recursive retry happens only when the resolved message equals qs (ordinal
                // comparison). Any other DirectoryException propagates and skips the cache write.
                contexte.AddMessage(Messages.alx(), objetId);
                contexte.GetUserAccount().DeleteEntry(objet.DistinguishedName(), true);
            }

            // Reached only after a successful delete.
            CacheEntryWriter.WriteEntry(contexte, nomDemande, prenomDemande, Access.ReferenceTarget.A);

            // A deletion is a change (ArchiveLoader.BuildReport counts deletions among the changed
            // records); an account already gone is reported unchanged above.
            return contexte.CreateReport(null, null);
        }
    }

    #endregion Gestionnaire
}
