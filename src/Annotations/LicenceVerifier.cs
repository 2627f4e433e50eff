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
            // The platform's implementation (CNG on Windows). The caller owns the instance and must dispose it.
            return RSA.Create();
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
            return new LicenceVerifier(LoadKeys(ProductionKeyStore.IsProductionHost))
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
            if (fichier.IsMissing)
            {
                return LicenceError.ForMissingFile(fichier.SearchedPaths);
            }
            if (fichier.HasError)
            {
                return LicenceError.ForFile(fichier.Path,
                    Localizer.Format(Messages.GM(), new object[] { fichier.Error }));
            }
            LicenseData licence;
            try
            {
                licence = LicenseData.ParseLicence(fichier.Content);
            }
            catch (ServiceException ex) when (string.Equals(ex.ErrorCode(), Messages.Gm(), StringComparison.Ordinal))
            {
                return LicenceError.ForFile(fichier.Path, ex.Details?.GetString(Messages.GN()) ?? ex.Message);
            }
            // A null signature here means the field was absent or blank. Any other failure of
            // DecodeSignature is reported as a malformed signature.
            byte[] octetsSignature = LicenceSigner.DecodeSignature(licence.Signature);
            if (octetsSignature == null)
            {
                return LicenceError.ForFile(fichier.Path, licence.Signature == null
                    ? Localizer.Translate(Messages.GO())
                    : Localizer.Translate(Messages.Gn()));
            }
            // The signature is accepted if any one of the loaded keys verifies it. It is checked
            // before any content rule, so unsigned content never reaches the later checks.
            if (!clesPubliques.Any(cle => LicenceSigner.VerifySignature(cle, licence, octetsSignature)))
            {
                return LicenceError.ForFile(fichier.Path, Localizer.Translate(Messages.Go()));
            }
            // The account check applies only to professional licences and only when a required
            // account was set.
            if (compteRequis != null && licence.IsProfessionalMode()
                && !string.Equals(licence.AccountCode, compteRequis, StringComparison.Ordinal))
            {
                return LicenceError.ForFile(fichier.Path,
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
                return LicenceError.ForBeforeStart(licence, date).Apply(licence);
            }
            if (date > licence.GetEndDate().AddDays2(1))
            {
                return LicenceError.ForAfterEnd(licence, date).Apply(licence);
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
}
