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
    /// Signature RSA-SHA256 (PKCS#1) des licences, clés de 3072 bits.
    /// </summary>
    public static class LicenceSigner
    {
        /// <summary>
        /// A 3072-bit modulus is 384 bytes long, which is also the length of every PKCS#1 signature
        /// made with it.
        /// </summary>
        public const int RsaKeySizeBits = 3072;
        public const int SignatureLength = 384;

        public static RSA CreateRsa()
        {
            // Windows CNG implementation. The caller owns the instance and must dispose it.
            return new RSACng();
        }

        public static RSA CreateRsaFromParameters(RSAParameters parametres)
        {
            RSA rsa = CreateRsa();
            rsa.ImportParameters(parametres);
            return rsa;
        }

        public static byte[] Sign(RSA rsa, LicenseData licence)
        {
            return rsa.SignData(licence.GetBytes(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        public static string SignToBase64(RSA rsa, LicenseData licence)
        {
            return Convert.ToBase64String(Sign(rsa, licence));
        }

        public static bool VerifySignature(RSAParameters cle, LicenseData licence, byte[] signature)
        {
            // A signature of the wrong length is refused before any key is built. Malformed key
            // parameters surface as CryptographicException and count as a failed check.
            if (signature.Length != SignatureLength)
            {
                return false;
            }
            try
            {
                using (RSA rsa = CreateRsaFromParameters(cle))
                {
                    return rsa.VerifyData(licence.GetBytes(), signature, HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for a blank value, invalid Base64, or a decoded length other than 384
        /// bytes. The verifier treats all three alike.
        /// </summary>
        public static byte[] DecodeSignature(string signature)
        {
            if (string.IsNullOrWhiteSpace(signature))
            {
                return null;
            }
            byte[] octets;
            try
            {
                octets = Convert.FromBase64String(signature.Trim());
            }
            catch (FormatException)
            {
                return null;
            }
            if (octets.Length != SignatureLength)
            {
                return null;
            }
            return octets;
        }

        /// <summary>
        /// Accepts only a 384-byte modulus with the exponent bytes 01 00 01, which is 65537.
        /// </summary>
        public static bool IsValidPublicKey(RSAParameters cle)
        {
            return cle.Modulus != null && cle.Modulus.Length == SignatureLength
                && cle.Exponent != null && cle.Exponent.Length == 3
                && cle.Exponent[0] == 1 && cle.Exponent[1] == 0 && cle.Exponent[2] == 1;
        }
    }

    /// <summary>
    /// Vérifie une licence : signature, compte, domaine, site et période de validité.
    /// </summary>
    public sealed class LicenceVerifier
    {
        public const int SingleKeyCount = 1;
        private readonly RSAParameters[] clesPubliques;
        private string compteRequis;

        public LicenceVerifier(RSAParameters cle)
        {
            clesPubliques = new[] { cle };
        }

        /// <summary>
        /// The list is copied to an array, so later changes to the caller's list have no effect. At
        /// least one key is required.
        /// </summary>
        public LicenceVerifier(IReadOnlyList<RSAParameters> cles)
        {
            if (cles.Count == 0)
            {
                throw new ArgumentException(Messages.Gk(), Messages.GL());
            }
            clesPubliques = cles.ToArray();
        }

        public static LicenceVerifier CreateDefault()
        {
            return new LicenceVerifier(LoadKeys(ProductionKeyStore.IsProductionHost()))
                .WithRequiredAccount(Messages.Gl());
        }

        /// <summary>
        /// Returns a new verifier with copied keys and leaves this one unchanged.
        /// </summary>
        public LicenceVerifier WithRequiredAccount(string compte)
        {
            return new LicenceVerifier(clesPubliques) { compteRequis = compte };
        }

        /// <summary>
        /// The production key always comes first. The flag only appends the test keys.
        /// </summary>
        public static IReadOnlyList<RSAParameters> LoadKeys(bool avecClesDeTest)
        {
            List<RSAParameters> cles = new List<RSAParameters> { ProductionKeyStore.GetPublicKey() };
            if (avecClesDeTest)
            {
                cles.AddRange(TestKeyStore.GetTestKeys());
            }
            return cles;
        }

        public LicenceError VerifyLicence(string contenu, CalendarDate date, string uaiConfigure,
            string dnsRootDomaine)
        {
            return VerifyLicenceRequest(LicenceFile.FromContent(contenu, null), date, uaiConfigure, dnsRootDomaine);
        }

        public LicenceError VerifyLicenceRequest(LicenceFile fichier, CalendarDate date, string uaiConfigure,
            string dnsRootDomaine)
        {
            // The checks run in a fixed order and stop at the first failure: file, parse,
            // signature, account, domain, site, dates.
            if (fichier.IsMissing())
            {
                return LicenceError.A(fichier.SearchedPaths);
            }
            if (fichier.HasError())
            {
                return LicenceError.ForFile(fichier.Path(),
                    Localizer.Format(Messages.GM(), new object[] { fichier.Error() }));
            }
            LicenseData licence;
            try
            {
                licence = LicenseData.ParseLicence(fichier.Content());
            }
            catch (ServiceException ex) when (string.Equals(ex.ErrorCode(), Messages.Gm(), StringComparison.Ordinal))
            {
                return LicenceError.ForFile(fichier.Path(), ex.Details?.GetString(Messages.GN()) ?? ex.Message);
            }
            // A null signature here means the field was absent or blank. Any other failure of
            // DecodeSignature is reported as a malformed signature.
            byte[] octetsSignature = LicenceSigner.DecodeSignature(licence.Signature);
            if (octetsSignature == null)
            {
                return LicenceError.ForFile(fichier.Path(), licence.Signature == null
                    ? Localizer.Translate(Messages.GO())
                    : Localizer.Translate(Messages.Gn()));
            }
            // The signature is accepted if any one of the loaded keys verifies it. It is checked
            // before any content rule, so unsigned content never reaches the later checks.
            if (!clesPubliques.Any(cle => LicenceSigner.VerifySignature(cle, licence, octetsSignature)))
            {
                return LicenceError.ForFile(fichier.Path(), Localizer.Translate(Messages.Go()));
            }
            // The account check applies only to professional licences and only when a required
            // account was set.
            if (compteRequis != null && licence.IsProfessionalMode()
                && !string.Equals(licence.AccountCode, compteRequis, StringComparison.Ordinal))
            {
                return LicenceError.ForFile(fichier.Path(),
                    Localizer.Format(Messages.GP(), new object[] { licence.AccountCode }));
            }
            // The domain check is skipped when no DNS root is known.
            if (!string.IsNullOrWhiteSpace(dnsRootDomaine) && !licence.MatchesDomain(dnsRootDomaine))
            {
                return LicenceError.ForInvalidContent(licence, dnsRootDomaine.Trim()).Apply(licence);
            }
            // Skipped for the main site, for a blank configured value, and for an empty holder
            // first name. Otherwise the trimmed values are compared ignoring case.
            if (!licence.IsMainSite() && !string.IsNullOrWhiteSpace(uaiConfigure)
                && licence.GetHolderFirstName().Length > 0
                && !string.Equals(uaiConfigure.Trim(), licence.GetHolderFirstName().Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return LicenceError.ForMismatch(licence, uaiConfigure.Trim()).Apply(licence);
            }
            // Computed before the range checks so it can be clamped below. It is negative after
            // the end date.
            int joursRestants = date.DaysUntil(licence.GetEndDate());
            // Each bound allows one extra day. With an end date of 30 June, 1 July still passes
            // and 2 July fails.
            if (date < licence.GetStartDate().AddDays2(-1))
            {
                return LicenceError.ForAfterEnd(licence, date).Apply(licence);
            }
            if (date > licence.GetEndDate().AddDays2(1))
            {
                return LicenceError.ForBeforeStart(licence, date).Apply(licence);
            }
            // During the extra day after the end date the days remaining are shown as 0, not -1.
            return LicenceError.ForExpiry(licence, Math.Max(0, joursRestants)).Apply(licence);
        }
    }

    public sealed class LicenceResult
    {
        private readonly bool valide;
        private readonly LicenceError verification;
        private readonly string message;
        private readonly string copie;
        private readonly bool activee;

        public bool GetIsValid()
        {
            return valide;
        }

        public LicenceError GetVerification()
        {
            return verification;
        }

        public string GetMessage()
        {
            return message;
        }

        public string CopyPath
        {
            get { return copie; }
        }

        public bool GetIsActivated()
        {
            return activee;
        }

        public LicenceResult(bool valide, LicenceError verification, string message, string copie, bool activee)
        {
            this.valide = valide;
            this.verification = verification;
            this.message = message;
            this.copie = copie;
            this.activee = activee;
        }
    }

    /// <summary>
    /// Active une licence : vérification, copie dans le profil puis nouvelle vérification de la copie.
    /// </summary>
    public static class LicenceActivator
    {
        /// <summary>
        /// The source file is verified first. It is copied into the profile only if it passes, and
        /// then the copy is verified again.
        /// </summary>
        public static LicenceResult ActivateLicence(string fichierSigne, ParticipantSession session,
            FileSystem fichiers, LicenceVerifier verificateur, string licenceImposee)
        {
            string uai = session.Certificate?.a().a();
            string dns = session.Context?.C().A();
            CalendarDate aujourdhui = session.GetClock().CurrentDate();
            LicenceError verification = verificateur.VerifyLicenceRequest(
                LicenceFile.Load(fichiers, fichierSigne), aujourdhui, uai, dns);
            // A Kind() equal to the default means no error.
            if (verification.Kind() != default)
            {
                return new LicenceResult(false, verification,
                    Localizer.Format(Messages.Gp(), new object[] { verification.ErrorMessage }), null, false);
            }
            string licenceFichier = Path.Combine(session.GetProfile().a(), Messages.Gi());
            // Paths are compared in full form, ignoring case. Activating the profile file itself
            // skips the copy, so the file is never rewritten onto itself.
            if (!string.Equals(Path.GetFullPath(fichierSigne), Path.GetFullPath(licenceFichier),
                StringComparison.OrdinalIgnoreCase))
            {
                byte[] source = fichiers.ReadAllBytes(fichierSigne);
                fichiers.WriteStream(licenceFichier, new MemoryStream(source));
            }
            // The result describes the copied file on disk, not the source.
            LicenceError statut = verificateur.VerifyLicenceRequest(
                LicenceFile.Load(fichiers, licenceFichier), aujourdhui, uai, dns);
            if (statut.Kind() != default)
            {
                return new LicenceResult(false, statut,
                    Localizer.Format(Messages.GQ(), new object[] { licenceFichier, statut.ErrorMessage }),
                    licenceFichier, false);
            }
            LicenceError precedente = session.GetLogger();
            // The licence counts as renewed only when the session is open, the previous status had
            // a problem, and the endpoint equals the previous error message. In that case the
            // endpoint is cleared and the session closed.
            bool renouvelee = session.IsOpen() && precedente.HasProblem()
                && string.Equals(session.GetEndpoint(), precedente.ErrorMessage, StringComparison.Ordinal);
            session.SetLogger(statut);
            if (renouvelee)
            {
                session.SetEndpoint(Messages.a());
                session.SetOpen(false);
            }
            string message = Localizer.Format(Messages.Gq(), new object[]
            {
                licenceFichier, statut.ErrorMessage, renouvelee ? Localizer.Translate(Messages.GR()) : Messages.a()
            });
            // A conflict only adds a note to the message. The activation still counts as valid.
            string conflit = FindExistingLicenceConflict(session, fichiers, licenceFichier, licenceImposee);
            if (conflit != null)
            {
                message = message + Messages.EF() + conflit;
            }
            return new LicenceResult(true, statut, message, licenceFichier, renouvelee);
        }

        public static string FindExistingLicenceConflict(ParticipantSession session, FileSystem fichiers,
            string licenceFichier, string licenceImposee)
        {
            // An imposed licence always wins. Otherwise a conflict is a same-named file under the
            // transport folder that is not the profile file.
            if (!string.IsNullOrWhiteSpace(licenceImposee))
            {
                return Localizer.Format(Messages.Gr(), new object[] { licenceImposee });
            }
            string autreLicence = Path.Combine(session.GetTransport().a(), Messages.Gi());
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

        public static object BuildLicenceStatus(DataBag requete, ParticipantSession session)
        {
            LicenceError licence = session.GetLogger();
            DataBag statut = new DataBag();
            statut[Messages.fR()] = session.GetHost() == default ? Messages.fr() : Messages.Gb();
            statut[Messages.Gd()] = licence.IsEmpty() ? Messages.Gs() : LicenceError.KindLabel(licence.Kind());
            statut[Messages.GT()] = licence.Source();
            statut[Messages.dv()] = licence.Detail();
            statut[Messages.Gt()] = licence.Flagged();
            statut[Messages.GU()] = licence.Owner();
            CalendarDate? expiration = licence.Expiry();
            statut[Messages.GF()] = expiration.HasValue ? expiration.Value.ToString() : null;
            statut[Messages.GD()] = licence.DaysLeft();
            statut[Messages.du()] = licence.ErrorMessage;
            statut[Messages.fS()] = licence.HasProblem();
            statut[Messages.fs()] = session.Context?.C().A();
            statut[Messages.Gu()] = session.GetSerializer().A();
            statut[Messages.GV()] = ProductionKeyStore.IsProductionHost();
            statut[Messages.eU()] = session.GetDisplayName();
            return statut;
        }

        private static void VerifierGestionPossible(ParticipantSession session)
        {
            // Licence management is refused when GetHost() is set or when changes are pending.
            if (session.GetHost() != default)
            {
                throw SyncHelpers.CreateException(Messages.Gv(), Localizer.Translate(Messages.GW()), 200, null);
            }
            SyncHelpers.CheckNoPendingChanges(session, true);
        }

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
            string fichierSigne = SyncHelpers.GetRequiredString(requete, Messages.Gx()).Trim();
            // The path is trimmed first. A blank path and a file missing from the store are
            // rejected before any verification.
            if (fichierSigne.Length == 0 || !session.GetStore().FileExists(fichierSigne))
            {
                throw SyncHelpers.CreateException(Messages.GY(),
                    Localizer.Format(Messages.Gy(), new object[] { fichierSigne }), 200, null);
            }
            return ReponseActivation(LicenceActivator.ActivateLicence(fichierSigne, session, session.GetStore(),
                session.GetSchema(), session.Remark), session);
        }

        public static object HandleDownload(DataBag requete, ParticipantSession session)
        {
            VerifierGestionPossible(session);
            string compte = session.GetLogger().Owner();
            if (string.IsNullOrEmpty(compte))
            {
                throw SyncHelpers.CreateException(Messages.GZ(), Localizer.Translate(Messages.Gz()), 200, null);
            }
            string dns = session.Context?.C().A();
            if (string.IsNullOrEmpty(dns))
            {
                throw SyncHelpers.CreateException(Messages.gA(), Localizer.Translate(Messages.ga()), 200, null);
            }
            LicenceResult2 telechargement = session.GetSerializer().A(dns, compte,
                session.GetLogger().Flagged() ? session.GetLogger().Subject() : null);
            switch (telechargement.Status())
            {
                case X.a:
                    throw SyncHelpers.CreateException(Messages.gB(),
                        Localizer.Format(Messages.gb(), new object[] { compte, dns }), 200, null);
                case X.B:
                    throw SyncHelpers.CreateException(Messages.gC(), Localizer.Translate(Messages.gc()), 200, null);
                case X.b:
                    throw SyncHelpers.CreateException(Messages.gD(),
                        Localizer.Format(Messages.gd(),
                            new object[] { session.GetSerializer().A(), telechargement.Message() }), 200, null);
                default:
                    byte[] contenu = telechargement.Content;
                    string licenceFichier = Path.Combine(session.GetProfile().a(), Messages.Gi());
                    // If the current licence has no error and the profile file already holds
                    // exactly the downloaded bytes, nothing is written and gE is set to true.
                    if (session.GetLogger().Kind() == default && session.GetStore().FileExists(licenceFichier)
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
                    // The download goes to a separate file, so a licence that fails verification
                    // never replaces the profile licence. ActivateLicence copies it over only
                    // after it passes.
                    string fichierTelecharge = Path.Combine(session.GetProfile().a(), Messages.gF());
                    session.GetStore().WriteStream(fichierTelecharge, new MemoryStream(contenu));
                    try
                    {
                        DataBag reponse = ReponseActivation(LicenceActivator.ActivateLicence(fichierTelecharge,
                            session, session.GetStore(), session.GetSchema(), session.Remark), session);
                        reponse[Messages.gE()] = false;
                        return reponse;
                    }
                    finally
                    {
                        // The downloaded file is removed whatever the outcome. An IOException on
                        // delete is ignored so it cannot replace the activation result.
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
        /// Compares lengths first, then byte by byte.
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
