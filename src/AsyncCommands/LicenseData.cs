/*
 * Holds an immutable licence in one of two shapes. Mode 1 has a holder object and a module list.
 * Mode 3 adds account, site and contact fields and carries a single module. ParseLicence turns
 * JSON text into a DataBag, and FromJsonObject validates it: keys against per-mode whitelists,
 * non-blank required text, module rules per site, and end date not before start date. It then
 * calls the matching constructor. Write emits the same keys in a mode-specific layout.
 * WithSignature and WithoutSignature produce copies through the private constructor, and ToJson
 * serializes the signature-less copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Commands;
using Core;
using Messages = Resources.Messages;

namespace AsyncCommands
{
    /// <summary>
    /// Contenu d'une licence signée : mode de base (1) ou professionnel (3).
    /// </summary>
    public sealed class LicenseData : Serializable2
    {
        public const string ProductLabel = "ComptesAD-licence";
        /// <summary>
        /// These are the only two modes FromJsonObject accepts; any other value is rejected with
        /// field Messages.eU().
        /// </summary>
        public const int ModeBasic = 1;
        public const int ModeProfessional = 3;
        public const string InvalidLicenceCode = "LICENCE_INVALIDE";
        public const string Wildcard = "*";
        public const string ProductId = "gallano-ad-pro";

        /// <summary>
        /// Top-level keys allowed in mode 1. Any other key makes VerifierChampsAutorises throw.
        /// </summary>
        private static readonly string[] ChampsAutorisesBase =
        {
            Messages.iU(), Messages.eU(), Messages.eu(), Messages.Nv(), Messages.eY(), Messages.GF(),
            Messages.aLz(), Messages.GU(), Messages.EW(), Messages.alB()
        };
        /// <summary>
        /// The mode 1 holder object allows only these two keys, and both are required as non-blank
        /// text.
        /// </summary>
        private static readonly string[] ChampsTitulaireBase = { Messages.dX(), Messages.Ge() };
        /// <summary>
        /// Mode 3 whitelist. It adds account, site, holder (GT), e-mail and phone, and omits the
        /// mode 1 holder key eu.
        /// </summary>
        private static readonly string[] ChampsAutorisesPro =
        {
            Messages.iU(), Messages.eU(), Messages.aLu(), Messages.aLV(), Messages.GT(), Messages.aLW(),
            Messages.aLw(), Messages.Nv(), Messages.eY(), Messages.GF(), Messages.aLz(), Messages.GU(),
            Messages.EW(), Messages.alB()
        };
        /// <summary>
        /// Mode 3 holder keys. Messages.dv() is optional when parsing and when writing.
        /// </summary>
        private static readonly string[] ChampsTitulairePro = { Messages.dX(), Messages.dv() };

        private readonly string productKey;
        private readonly int mode;
        /// <summary>
        /// Set only by the mode 3 constructor or the copy constructor; the 11-argument constructor
        /// leaves it null, as it does the other three fields after it.
        /// </summary>
        private readonly string accountCode;
        private readonly string siteCode;
        private readonly string holderName;
        private readonly string holderFirstName;
        private readonly string contactEmail;
        private readonly string contactPhone;
        private readonly IReadOnlyList<string> modules;
        private readonly CalendarDate startDate;
        private readonly CalendarDate endDate;
        private readonly CalendarDate renewalDate;
        private readonly string edition;
        private readonly IReadOnlyList<string> features;
        private readonly string signature;

        public string GetProductKey()
        {
            return productKey;
        }

        public int GetMode()
        {
            return mode;
        }

        public string AccountCode
        {
            get { return accountCode; }
        }

        public string SiteCode
        {
            get { return siteCode; }
        }

        public string GetHolderName()
        {
            return holderName;
        }

        public string GetHolderFirstName()
        {
            return holderFirstName;
        }

        public string ContactEmail
        {
            get { return contactEmail; }
        }

        public string ContactPhone
        {
            get { return contactPhone; }
        }

        public IReadOnlyList<string> GetModules()
        {
            return modules;
        }

        public CalendarDate GetStartDate()
        {
            return startDate;
        }

        public CalendarDate GetEndDate()
        {
            return endDate;
        }

        public CalendarDate GetRenewalDate()
        {
            return renewalDate;
        }

        public string GetEdition()
        {
            return edition;
        }

        public IReadOnlyList<string> GetFeatures()
        {
            return features;
        }

        public string Signature
        {
            get { return signature; }
        }

        /// <summary>
        /// Used for mode 1 results. Account, site and contact fields are left null.
        /// </summary>
        public LicenseData(string productKey, int mode, string holderName, string holderFirstName,
            IReadOnlyList<string> modules, CalendarDate startDate, CalendarDate endDate, CalendarDate renewalDate,
            string edition, IReadOnlyList<string> features, string signature)
        {
            this.productKey = productKey;
            this.mode = mode;
            this.holderName = holderName;
            this.holderFirstName = holderFirstName;
            this.modules = modules;
            this.startDate = startDate;
            this.endDate = endDate;
            this.renewalDate = renewalDate;
            this.edition = edition;
            this.features = features;
            this.signature = signature;
        }

        /// <summary>
        /// Fixes the product key to Messages.aLR() and the mode to 3, and wraps the single module
        /// in a one-element array.
        /// </summary>
        public LicenseData(string accountCode, string siteCode, string holderName, string holderFirstName,
            string contactEmail, string contactPhone, string module, CalendarDate startDate, CalendarDate endDate,
            CalendarDate renewalDate, string edition, IReadOnlyList<string> features, string signature)
            : this(Messages.aLR(), ModeProfessional, holderName, holderFirstName, new[] { module }, startDate,
                endDate, renewalDate, edition, features, signature)
        {
            this.accountCode = accountCode;
            this.siteCode = siteCode;
            this.contactEmail = contactEmail;
            this.contactPhone = contactPhone;
        }

        /// <summary>
        /// Copies every field except the signature. The modules and features lists are passed by
        /// reference, not duplicated.
        /// </summary>
        private LicenseData(LicenseData source, string signature)
            : this(source.GetProductKey(), source.GetMode(), source.GetHolderName(), source.GetHolderFirstName(),
                source.GetModules(), source.GetStartDate(), source.GetEndDate(), source.GetRenewalDate(),
                source.GetEdition(), source.GetFeatures(), signature)
        {
            accountCode = source.AccountCode;
            siteCode = source.SiteCode;
            contactEmail = source.ContactEmail;
            contactPhone = source.ContactPhone;
        }

        public bool IsProfessionalMode()
        {
            return GetMode() == ModeProfessional;
        }

        /// <summary>
        /// True only in mode 3 when the site code equals Messages.aLr() exactly.
        /// </summary>
        public bool IsMainSite()
        {
            return IsProfessionalMode() && string.Equals(SiteCode, Messages.aLr(), StringComparison.Ordinal);
        }

        /// <summary>
        /// The details always carry Messages.GN() with the message, and Messages.iJ() with the
        /// field, which may be null. The GN key is what lets the catch filter in FromJsonObject
        /// pass these errors through unchanged.
        /// </summary>
        public static ServiceException CreateError(string message, string champ)
        {
            DataBag details = new DataBag();
            details[Messages.GN()] = message;
            details[Messages.iJ()] = champ;
            return new ServiceException(Messages.Gm(), Localizer.Format(Messages.aLS(), new object[] { message }), 500,
                details);
        }

        /// <summary>
        /// A deserialization ServiceException becomes a generic parse error. Valid JSON that is not
        /// an object, such as an array, gets a separate error.
        /// </summary>
        public static LicenseData ParseLicence(string json)
        {
            object brut;
            try
            {
                brut = Json.DeserializeAny(json);
            }
            catch (ServiceException)
            {
                throw CreateError(Localizer.Translate(Messages.aLs()), null);
            }
            DataBag objet = brut as DataBag;
            if (objet == null)
            {
                throw CreateError(Localizer.Translate(Messages.aLT()), null);
            }
            return FromJsonObject(objet);
        }

        public static LicenseData FromJsonObject(DataBag objet)
        {
            // The reader raises errors with the same code (Messages.Gm()) and status as
            // CreateError. The catch below therefore tells them apart by the presence of the GN
            // detail.
            FieldReader lecteur = new FieldReader(objet, Messages.Gm(), 500, Messages.a());
            try
            {
                // The mode is first read with a default of 1, so a missing key selects the mode 1
                // whitelist before any key checks. It is read again through the reader below.
                int vers = objet.GetInt(Messages.eU(), ModeBasic);
                if (vers != ModeBasic && vers != ModeProfessional)
                {
                    throw CreateError(Localizer.Format(Messages.aLt(),
                        new object[] { vers.ToString(CultureInfo.InvariantCulture) }), Messages.eU());
                }
                bool etendue = vers == ModeProfessional;
                // Unknown keys are rejected before any value is read; the reported field is
                // Messages.a() followed by the key.
                VerifierChampsAutorises(objet, etendue ? ChampsAutorisesPro : ChampsAutorisesBase, Messages.a());
                string typeLicence = lecteur.GetString(Messages.iU());
                // The product key must equal Messages.aLR() exactly, in either mode.
                if (!string.Equals(typeLicence, Messages.aLR(), StringComparison.Ordinal))
                {
                    throw CreateError(Localizer.Format(Messages.aLU(), new object[] { typeLicence, Messages.aLR() }),
                        Messages.iU());
                }
                int version = lecteur.GetInt(Messages.eU());
                if (version != ModeBasic && version != ModeProfessional)
                {
                    throw CreateError(Localizer.Format(Messages.aLt(),
                        new object[] { version.ToString(CultureInfo.InvariantCulture) }), Messages.eU());
                }

                string nom, prenom;
                string courriel = null;
                string telephone = null;
                string compte = null;
                string site = null;
                // In mode 3 the holder first name falls back to Messages.a() when the key is
                // absent. The e-mail uses GetString, so blank text passes, while the phone must be
                // non-blank.
                if (etendue)
                {
                    compte = ChampTexteRequis(lecteur, Messages.aLu());
                    site = ChampTexteRequis(lecteur, Messages.aLV());
                    FieldReader titulaire = lecteur.GetObject(Messages.GT());
                    VerifierChampsAutorises(titulaire.Values(), ChampsTitulairePro, Messages.aLv());
                    nom = ChampTexteRequis(titulaire, Messages.dX());
                    prenom = titulaire.Values().Contains(Messages.dv())
                        ? ChampTexteRequis(titulaire, Messages.dv())
                        : Messages.a();
                    courriel = lecteur.GetString(Messages.aLW());
                    telephone = ChampTexteRequis(lecteur, Messages.aLw());
                }
                else
                {
                    FieldReader titulaire = lecteur.GetObject(Messages.eu());
                    VerifierChampsAutorises(titulaire.Values(), ChampsTitulaireBase, Messages.aLX());
                    nom = ChampTexteRequis(titulaire, Messages.dX());
                    prenom = ChampTexteRequis(titulaire, Messages.Ge());
                }

                // Each module is trimmed. A blank entry throws, and so does an empty list.
                List<string> lignesModules = new List<string>();
                foreach (string ligne in lecteur.GetStringList(Messages.Nv()))
                {
                    string module = ligne.Trim();
                    if (module.Length == 0)
                    {
                        throw CreateError(Localizer.Translate(Messages.aLx()), Messages.Nv());
                    }
                    lignesModules.Add(module);
                }
                if (lignesModules.Count == 0)
                {
                    throw CreateError(Localizer.Translate(Messages.aLY()), Messages.Nv());
                }
                // In mode 3, site Messages.aLr() needs exactly one module equal to Messages.JV(),
                // and every other site needs exactly one module that is not Messages.JV(). Mode 1
                // allows any non-empty list. For example, site aLr with ["x"] fails, and any other
                // site with [JV] fails.
                if (etendue && string.Equals(site, Messages.aLr(), StringComparison.Ordinal))
                {
                    if (lignesModules.Count != 1
                        || !string.Equals(lignesModules[0], Messages.JV(), StringComparison.Ordinal))
                    {
                        throw CreateError(Localizer.Translate(Messages.aLy()), Messages.Nv());
                    }
                }
                else if (etendue)
                {
                    if (lignesModules.Count != 1
                        || string.Equals(lignesModules[0], Messages.JV(), StringComparison.Ordinal))
                    {
                        throw CreateError(Localizer.Translate(Messages.aLZ()), Messages.Nv());
                    }
                }

                // The end date may equal the start date but not precede it. The renewal date is
                // not compared with either.
                CalendarDate dateDebut = lecteur.GetEnum(Messages.eY());
                CalendarDate dateFin = lecteur.GetEnum(Messages.GF());
                CalendarDate dateRenouvellement = lecteur.GetEnum(Messages.aLz());
                if (dateFin < dateDebut)
                {
                    throw CreateError(Localizer.Format(Messages.alA(),
                        new object[] { dateFin.ToString(), dateDebut.ToString() }), Messages.GF());
                }
                // Blank options throw, but non-blank options are kept untrimmed, unlike modules.
                string edition = ChampTexteRequis(lecteur, Messages.GU());
                List<string> options = new List<string>();
                foreach (string option in lecteur.GetStringList(Messages.EW()))
                {
                    if (option.Trim().Length == 0)
                    {
                        throw CreateError(Localizer.Translate(Messages.ala()), Messages.EW());
                    }
                    options.Add(option);
                }
                // A whitespace-only signature is normalised to null, the same as an absent one.
                string signature = lecteur.GetStringOrNull(Messages.alB());
                if (signature != null && signature.Trim().Length == 0)
                {
                    signature = null;
                }

                // Mode 3 keeps only the first module. Mode 1 keeps the whole list together with
                // the parsed product key and mode.
                if (etendue)
                {
                    return new LicenseData(compte, site, nom, prenom, courriel, telephone, lignesModules[0],
                        dateDebut, dateFin, dateRenouvellement, edition, options, signature);
                }
                return new LicenseData(typeLicence, version, nom, prenom, lignesModules, dateDebut, dateFin,
                    dateRenouvellement, edition, options, signature);
            }
            catch (ServiceException ex) when (string.Equals(ex.ErrorCode(), Messages.Gm(), StringComparison.Ordinal)
                && (ex.Details == null || !ex.Details.Contains(Messages.GN())))
            {
                // Reached only for reader errors without a GN detail. They are rewrapped, naming
                // the field from the iJ detail or Messages.qe() when there is none, so every parse
                // failure leaves in the CreateError shape.
                string champ = ex.Details?.GetString(Messages.iJ()) ?? Messages.qe();
                throw CreateError(Localizer.Format(Messages.alb(), new object[] { champ }), champ);
            }
        }

        /// <summary>
        /// The field path is the key alone at the root, or the reader path, Messages.jW() and the
        /// key. Whitespace-only values throw, and the returned value is not trimmed.
        /// </summary>
        private static string ChampTexteRequis(FieldReader lecteur, string cle)
        {
            string valeur = lecteur.GetString(cle);
            string chemin = lecteur.Path().Length == 0 ? cle : lecteur.Path() + Messages.jW() + cle;
            if (valeur.Trim().Length == 0)
            {
                throw CreateError(Localizer.Format(Messages.alC(), new object[] { chemin }), chemin);
            }
            return valeur;
        }

        /// <summary>
        /// Only rejects extra keys; it never checks that a key is present. Lookup is an ordinal
        /// array search, and the first unknown key throws with field prefix + key.
        /// </summary>
        private static void VerifierChampsAutorises(DataBag objet, string[] autorises, string prefixe)
        {
            foreach (string cle in objet.Keys())
            {
                if (Array.IndexOf(autorises, cle) < 0)
                {
                    throw CreateError(Localizer.Format(Messages.alc(), new object[] { prefixe, cle }), prefixe + cle);
                }
            }
        }

        /// <summary>
        /// A blank target never matches. A Messages.JV() module matches any non-blank domain.
        /// Otherwise both sides lose whitespace and all trailing dots and are compared
        /// case-insensitively, so "Ecole.Local." matches "ecole.local".
        /// </summary>
        public bool MatchesDomain(string domaine)
        {
            string cible = NormaliserDomaine(domaine);
            if (cible.Length == 0)
            {
                return false;
            }
            foreach (string module in GetModules())
            {
                if (string.Equals(module, Messages.JV(), StringComparison.Ordinal))
                {
                    return true;
                }
                if (string.Equals(NormaliserDomaine(module), cible, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static string NormaliserDomaine(string domaine)
        {
            // Null is replaced by Messages.a() before trimming, so callers may pass null.
            return (domaine ?? Messages.a()).Trim().TrimEnd('.');
        }

        /// <summary>
        /// Returns a new instance and leaves this one unchanged.
        /// </summary>
        public LicenseData WithoutSignature()
        {
            return new LicenseData(this, null);
        }

        public LicenseData WithSignature(string nouvelleSignature)
        {
            return new LicenseData(this, nouvelleSignature);
        }

        /// <summary>
        /// Serializes the copy whose signature is null.
        /// </summary>
        public string ToJson()
        {
            return Json.Serialize(WithoutSignature(), false);
        }

        /// <summary>
        /// UTF-8 bytes of ToJson.
        /// </summary>
        public byte[] GetBytes()
        {
            return Encodings.Utf8.GetBytes(ToJson());
        }

        /// <summary>
        /// Key layout mirrors the parser. Mode 3 writes the first name only when it is non-empty,
        /// matching its optional parse. Mode 1 always writes both holder keys.
        /// </summary>
        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Messages.iU()).WriteString(GetProductKey());
            writer.WriteName(Messages.eU()).Write(GetMode());
            if (IsProfessionalMode())
            {
                writer.WriteName(Messages.aLu()).WriteString(AccountCode);
                writer.WriteName(Messages.aLV()).WriteString(SiteCode);
                writer.WriteName(Messages.GT()).BeginObject();
                writer.WriteName(Messages.dX()).WriteString(GetHolderName());
                if (GetHolderFirstName().Length > 0)
                {
                    writer.WriteName(Messages.dv()).WriteString(GetHolderFirstName());
                }
                writer.EndContainer();
                writer.WriteName(Messages.aLW()).WriteString(ContactEmail);
                writer.WriteName(Messages.aLw()).WriteString(ContactPhone);
            }
            else
            {
                writer.WriteName(Messages.eu()).BeginObject();
                writer.WriteName(Messages.dX()).WriteString(GetHolderName());
                writer.WriteName(Messages.Ge()).WriteString(GetHolderFirstName());
                writer.EndContainer();
            }
            writer.WriteName(Messages.Nv()).Write(GetModules());
            writer.WriteName(Messages.eY()).Write(GetStartDate());
            writer.WriteName(Messages.GF()).Write(GetEndDate());
            writer.WriteName(Messages.aLz()).Write(GetRenewalDate());
            writer.WriteName(Messages.GU()).WriteString(GetEdition());
            writer.WriteName(Messages.EW()).Write(GetFeatures());
            // The signature key is written only when non-null, so the copy used by ToJson carries
            // no signature entry.
            if (Signature != null)
            {
                writer.WriteName(Messages.alB()).WriteString(Signature);
            }
            writer.EndContainer();
        }
    }
}
