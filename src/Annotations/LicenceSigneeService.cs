/*
 * Activates a signed licence file by checking it against today's date, the session certificate
 * identifier and the context owner name. If it checks out, the file is copied to a path under the
 * profile base directory, checked again, and the result is stored through session.SetLogger.
 * LicenceHandler wraps this in request handlers. BuildLicenceStatus turns the session's current
 * licence into a DataBag, and both activation paths reuse it before adding their own flags.
 * HandleActivate takes a file path from the request. HandleDownload fetches a licence from the
 * session serializer, writes it to a temporary file, activates it, then deletes the temporary
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using App.Commands;
using AsyncCommands;
using Core;
using Directory;
using Messages = Resources.Messages;

namespace Annotations
{
    /// <summary>
    /// Active une licence : vérification, copie dans le profil puis nouvelle vérification de la copie.
    /// </summary>
    public static class LicenceActivator
    {
        /// <summary>
        /// Verifies twice: the first check stops an invalid file before it overwrites the profile
        /// copy, and the second confirms what was actually written. On the first failure the result
        /// carries a null path; on the second it carries the path so the message can name it. The
        /// session is updated only on the success path.
        /// </summary>
        public static LicenceResult ActivateLicence(string fichierSigne, ParticipantSession session,
            FileSystem fichiers, LicenceVerifier verificateur, string licenceImposee)
        {
            // Either value may be null when the session has no certificate or context; it is
            // passed to the verifier unchanged.
            string uai = session.Certificate?.Metadata.Identifier;
            string dns = session.Context?.Owner().Name;
            // The date is read once, so both verifications judge against the same day.
            CalendarDate aujourdhui = session.GetClock().CurrentDate();
            LicenceError verification = verificateur.VerifyLicenceRequest(
                LicenceFile.Load(fichiers, fichierSigne), aujourdhui, uai, dns);
            // Any non-default Kind counts as a failure.
            if (verification.Kind != default)
            {
                return new LicenceResult(false, verification,
                    Localizer.Format(Messages.Gp(), new object[] { verification.ErrorMessage }), null, false);
            }
            string licenceFichier = Path.Combine(session.GetProfile().BaseDirectory, Messages.Gi());
            // Full paths are compared case-insensitively, so activating the installed file itself
            // (for example "C:\Prof\x" against "c:\prof\x") skips reading it and rewriting it onto
            // itself.
            if (!string.Equals(Path.GetFullPath(fichierSigne), Path.GetFullPath(licenceFichier),
                StringComparison.OrdinalIgnoreCase))
            {
                byte[] source = fichiers.ReadAllBytes(fichierSigne);
                fichiers.WriteStream(licenceFichier, new MemoryStream(source));
            }
            // Verifies the copy, not the source, so the stored status always describes the file
            // that now sits in the profile.
            LicenceError statut = verificateur.VerifyLicenceRequest(
                LicenceFile.Load(fichiers, licenceFichier), aujourdhui, uai, dns);
            if (statut.Kind != default)
            {
                return new LicenceResult(false, statut,
                    Localizer.Format(Messages.GQ(), new object[] { licenceFichier, statut.ErrorMessage }),
                    licenceFichier, false);
            }
            // Captured before SetLogger replaces it, because the renewal test needs the previous
            // status.
            LicenceError precedente = session.GetLogger();
            // Renewal requires all three: the session is open, the previous status has a problem,
            // and the endpoint equals the previous error message exactly (ordinal comparison).
            bool renouvelee = session.IsOpen() && precedente.HasProblem
                && string.Equals(session.GetEndpoint(), precedente.ErrorMessage, StringComparison.Ordinal);
            session.SetLogger(statut);
            if (renouvelee)
            {
                // Resetting the endpoint and closing the session keeps the renewal condition from
                // matching again on the next activation.
                session.SetEndpoint(Messages.a());
                session.SetOpen(false);
            }
            // The third argument is the translated Messages.GR() text when renewed, otherwise
            // Messages.a().
            string message = Localizer.Format(Messages.Gq(), new object[]
            {
                licenceFichier, statut.ErrorMessage, renouvelee ? Localizer.Translate(Messages.GR()) : Messages.a()
            });
            // A conflict is only appended to the message and never turns a successful activation
            // into a failure.
            string conflit = FindExistingLicenceConflict(session, fichiers, licenceFichier, licenceImposee);
            if (conflit != null)
            {
                message = message + Messages.EF() + conflit;
            }
            return new LicenceResult(true, statut, message, licenceFichier, renouvelee);
        }

        /// <summary>
        /// A non-blank licenceImposee takes precedence and returns immediately. Otherwise the
        /// method looks for a Messages.Gi() file under the transport Label directory. It returns a
        /// formatted message, or null when neither case applies.
        /// </summary>
        public static string FindExistingLicenceConflict(ParticipantSession session, FileSystem fichiers,
            string licenceFichier, string licenceImposee)
        {
            if (!string.IsNullOrWhiteSpace(licenceImposee))
            {
                return Localizer.Format(Messages.Gr(), new object[] { licenceImposee });
            }
            string autreLicence = Path.Combine(session.GetTransport().Label, Messages.Gi());
            // An existing file counts as a conflict only when its full path differs,
            // case-insensitively, from the licence just activated.
            if (fichiers.FileExists(autreLicence)
                && !string.Equals(Path.GetFullPath(autreLicence), Path.GetFullPath(licenceFichier),
                    StringComparison.OrdinalIgnoreCase))
            {
                return Localizer.Format(Messages.GS(), new object[] { autreLicence });
            }
            return null;
        }
    }

    public static class LicenceHandler
    {
        public const string DownloadFileName = "licence-telechargee.json";

        /// <summary>
        /// Returns a DataBag typed as object, so callers cast it. An empty licence reports
        /// Messages.Gs() instead of a kind label, and a missing expiry is stored as null.
        /// </summary>
        public static object BuildLicenceStatus(DataBag requete, ParticipantSession session)
        {
            LicenceError licence = session.GetLogger();
            DataBag statut = new DataBag();
            // Chooses between two values depending only on whether GetHost() returns default.
            statut[Messages.fR()] = session.GetHost() == default ? Messages.fr() : Messages.Gb();
            statut[Messages.Gd()] = licence.IsEmpty ? Messages.Gs() : LicenceError.KindLabel(licence.Kind);
            statut[Messages.GT()] = licence.Source;
            statut[Messages.dv()] = licence.Detail;
            statut[Messages.Gt()] = licence.Flagged;
            statut[Messages.GU()] = licence.Owner;
            CalendarDate? expiration = licence.Expiry;
            statut[Messages.GF()] = expiration.HasValue ? expiration.Value.ToString() : null;
            statut[Messages.GD()] = licence.DaysLeft;
            statut[Messages.du()] = licence.ErrorMessage;
            statut[Messages.fS()] = licence.HasProblem;
            statut[Messages.fs()] = session.Context?.Owner().Name;
            statut[Messages.Gu()] = session.GetSerializer().ServiceUrl;
            statut[Messages.GV()] = ProductionKeyStore.IsProductionHost;
            statut[Messages.eU()] = session.GetDisplayName();
            return statut;
        }

        /// <summary>
        /// Guard shared by both management handlers. It throws with status 200 when a host is set,
        /// and only then checks for pending changes.
        /// </summary>
        private static void VerifierGestionPossible(ParticipantSession session)
        {
            if (session.GetHost() != default)
            {
                throw SyncHelpers.CreateException(Messages.Gv(), Localizer.Translate(Messages.GW()), 200, null);
            }
            SyncHelpers.CheckNoPendingChanges(session, true);
        }

        /// <summary>
        /// Builds the status after activation has run. Because ActivateLicence calls SetLogger only
        /// on success, a failed activation reports the previous licence alongside the failure
        /// message.
        /// </summary>
        private static DataBag ReponseActivation(LicenceResult resultat, ParticipantSession session)
        {
            DataBag reponse = (DataBag)BuildLicenceStatus(new DataBag(), session);
            reponse[Messages.Gw()] = resultat.GetIsValid();
            reponse[Messages.GX()] = resultat.GetIsActivated();
            reponse[Messages.du()] = resultat.GetMessage();
            return reponse;
        }

        public static object HandleActivate(DataBag requete, ParticipantSession session)
        {
            VerifierGestionPossible(session);
            // The path is trimmed. An empty path, or one the store does not have, is rejected
            // before any verification runs.
            string fichierSigne = SyncHelpers.GetRequiredString(requete, Messages.Gx()).Trim();
            if (fichierSigne.Length == 0 || !session.GetStore().FileExists(fichierSigne))
            {
                throw SyncHelpers.CreateException(Messages.GY(),
                    Localizer.Format(Messages.Gy(), new object[] { fichierSigne }), 200, null);
            }
            // session.Remark is passed as the imposed licence, so when it is non-blank
            // FindExistingLicenceConflict reports it ahead of any file check.
            return ReponseActivation(LicenceActivator.ActivateLicence(fichierSigne, session, session.GetStore(),
                session.GetSchema(), session.Remark), session);
        }

        public static object HandleDownload(DataBag requete, ParticipantSession session)
        {
            VerifierGestionPossible(session);
            // Downloading needs the owner of the current licence and the context owner name;
            // either one missing raises its own error.
            string compte = session.GetLogger().Owner;
            if (string.IsNullOrEmpty(compte))
            {
                throw SyncHelpers.CreateException(Messages.GZ(), Localizer.Translate(Messages.Gz()), 200, null);
            }
            string dns = session.Context?.Owner().Name;
            if (string.IsNullOrEmpty(dns))
            {
                throw SyncHelpers.CreateException(Messages.gA(), Localizer.Translate(Messages.ga()), 200, null);
            }
            // The subject is sent only when the current licence is Flagged; otherwise null is
            // sent.
            LicenceResult2 telechargement = session.GetSerializer().RequestLicence(dns, compte,
                session.GetLogger().Flagged ? session.GetLogger().Subject : null);
            // Three statuses throw. Every other status is treated as success and its Content is
            // used.
            switch (telechargement.Status)
            {
                case LicenceStatus.NotFound:
                    throw SyncHelpers.CreateException(Messages.gB(),
                        Localizer.Format(Messages.gb(), new object[] { compte, dns }), 200, null);
                case LicenceStatus.RateLimited:
                    throw SyncHelpers.CreateException(Messages.gC(), Localizer.Translate(Messages.gc()), 200, null);
                case LicenceStatus.Failure:
                    throw SyncHelpers.CreateException(Messages.gD(),
                        Localizer.Format(Messages.gd(),
                            new object[] { session.GetSerializer().ServiceUrl, telechargement.Message }), 200, null);
                default:
                    byte[] contenu = telechargement.Content;
                    string licenceFichier = Path.Combine(session.GetProfile().BaseDirectory, Messages.Gi());
                    // Short-circuits only when the current licence has a default Kind, the
                    // installed file exists, and its bytes equal the download. Valid and activated
                    // are then false and gE is true.
                    if (session.GetLogger().Kind == default && session.GetStore().FileExists(licenceFichier)
                        && MemesOctets(session.GetStore().ReadAllBytes(licenceFichier), contenu))
                    {
                        DataBag inchangee = (DataBag)BuildLicenceStatus(new DataBag(), session);
                        inchangee[Messages.Gw()] = false;
                        inchangee[Messages.GX()] = false;
                        inchangee[Messages.gE()] = true;
                        inchangee[Messages.du()] = Localizer.Format(Messages.ge(),
                            new object[] { session.GetLogger().ErrorMessage });
                        return inchangee;
                    }
                    // The download is written to a separate file under the profile directory, so
                    // ActivateLicence still verifies it before copying over the installed licence.
                    string fichierTelecharge = Path.Combine(session.GetProfile().BaseDirectory, Messages.gF());
                    session.GetStore().WriteStream(fichierTelecharge, new MemoryStream(contenu));
                    // The finally block deletes the temporary file even when activation throws. An
                    // IOException during deletion is swallowed so it cannot replace the result or
                    // the original exception.
                    try
                    {
                        DataBag reponse = ReponseActivation(LicenceActivator.ActivateLicence(fichierTelecharge,
                            session, session.GetStore(), session.GetSchema(), session.Remark), session);
                        reponse[Messages.gE()] = false;
                        return reponse;
                    }
                    finally
                    {
                        try
                        {
                            session.GetStore().DeleteFile(fichierTelecharge);
                        }
                        catch (IOException)
                        {
                        }
                    }
            }
        }

        /// <summary>
        /// Lengths are compared first, then bytes in order, stopping at the first difference; for
        /// example [1,2] against [1,3] returns false at i = 1.
        /// </summary>
        private static bool MemesOctets(byte[] premier, byte[] second)
        {
            if (premier.Length != second.Length)
            {
                return false;
            }
            for (int i = 0; i < premier.Length; i++)
            {
                if (premier[i] != second[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
