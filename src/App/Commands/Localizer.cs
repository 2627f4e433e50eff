using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Commands
{
    /// <summary>
    /// Chargeur de catalogues de messages pour la localisation : choix de la
    /// langue, cache des catalogues embarqués, surcharges fournies par l’hôte
    /// et interpolation des paramètres.
    /// </summary>
    public static class Localizer
    {
        /// <summary>Code de la langue de repli.</summary>
        public const string FallbackLanguage = "fr";

        /// <summary>Ordre canonique des langues supportées.</summary>
        public static readonly IReadOnlyList<string> SupportedLanguages = new string[] { Messages.aFi(), Messages.aFb(), Messages.afo(), Messages.afP(), Messages.afp(), Messages.afQ() };

        /// <summary>Synchronise les accès aux caches et à la table active.</summary>
        private static readonly object verrou = new object();

        /// <summary>Cache du catalogue de secours, utilisé pour les clés absentes de la langue active.</summary>
        private static Dictionary<string, string> catalogueSecours;

        /// <summary>Cache du catalogue de la langue active.</summary>
        private static Dictionary<string, string> catalogueActif;

        /// <summary>Catalogue de surcharge enregistré par l’application hôte.</summary>
        private static Dictionary<string, string> surcharges = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Code de la langue active de la bibliothèque.</summary>
        private static string langueActive = Messages.aFi();

        /// <summary>Culture .NET associée à <see cref="CurrentLanguage()"/>.</summary>
        private static CultureInfo cultureActive = GetCulture(Messages.aFi());

        /// <summary>Gets le code de la langue active.</summary>
        public static string CurrentLanguage()
        {
            return langueActive;
        }

        /// <summary>Gets la culture .NET associée à la langue active.</summary>
        public static CultureInfo CurrentCulture()
        {
            return cultureActive;
        }

        /// <summary>Indique si la langue demandée appartient à <see cref="SupportedLanguages"/>.</summary>
        public static bool IsSupportedLanguage(string code)
        {
            foreach (string id in SupportedLanguages)
            {
                // Matching ignores case, so upper-case codes pass here. SetLanguage lowercases
                // them before use.
                if (string.Equals(id, code, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Convertit un code de langue en culture .NET.</summary>
        public static CultureInfo GetCulture(string code)
        {
            string nomCulture;
            // Codes are compared with ordinal ==. Any code not matched here, including one in a
            // different case, gets the culture name of the final branch.
            if (code == Messages.aFb())
            {
                nomCulture = Messages.afq();
            }
            else if (code == Messages.afo())
            {
                nomCulture = Messages.afR();
            }
            else if (code == Messages.afP())
            {
                nomCulture = Messages.afr();
            }
            else if (code == Messages.afp())
            {
                nomCulture = Messages.afS();
            }
            else if (code == Messages.afQ())
            {
                nomCulture = Messages.afs();
            }
            else
            {
                nomCulture = Messages.afT();
            }

            try
            {
                return CultureInfo.GetCultureInfo(nomCulture);
            }
            catch (CultureNotFoundException)
            {
                // GetCultureInfo throws when the name is unknown on the machine. Falling back to
                // the invariant culture keeps language selection from failing.
                return CultureInfo.InvariantCulture;
            }
        }

        /// <summary>
        /// Applique la langue demandée. <paramref name="cultureDuPoste" /> n’est
        /// utilisée que si son code de langue correspond à <paramref name="langue" /> ;
        /// sinon, la culture est celle de <see cref="GetCulture(string)" />.
        /// </summary>
        public static void SetLanguage(string langue, CultureInfo cultureDuPoste = null)
        {
            if (!IsSupportedLanguage(langue))
            {
                throw new ArgumentException(Messages.aft() + langue, Messages.HT());
            }

            // Lowercased because the resource name and the comparisons below are case-sensitive.
            string code = langue.ToLowerInvariant();
            // The language equal to Messages.aFi() loads no active catalog, so Translate goes
            // straight to the fallback catalog. Loading happens before the lock, so a missing
            // resource throws and leaves the previous language fully in place.
            Dictionary<string, string> catalogue = code == Messages.aFi() ? null : LoadCatalog(code);
            // The workstation culture is kept only when its two-letter code matches the language.
            // It is wrapped read-only so changes made through the caller's instance cannot reach
            // it.
            CultureInfo culture = cultureDuPoste != null && string.Equals(cultureDuPoste.TwoLetterISOLanguageName, code, StringComparison.OrdinalIgnoreCase) ? CultureInfo.ReadOnly(cultureDuPoste) : GetCulture(code);
            // All three fields change under one lock, so readers that take the lock see a matching
            // set.
            lock (verrou)
            {
                catalogueActif = catalogue;
                langueActive = code;
                cultureActive = culture;
            }
        }

        /// <summary>
        /// Récupère le message pour la clé <paramref name="cle" /> préfixée par
        /// l’espace de clés de la bibliothèque.
        /// </summary>
        public static string TranslateWithPrefix(string cle)
        {
            return Translate(Messages.afU() + cle);
        }

        /// <summary>
        /// Indique si un nombre prend la forme du singulier dans la langue active.
        /// Dans la langue de repli, 0 est aussi singulier.
        /// </summary>
        public static bool IsSingular(long nombre)
        {
            // Only the fallback language treats 0 as singular: there -1, 0 and 1 are singular,
            // elsewhere only -1 and 1.
            if (!string.Equals(langueActive, Messages.aFi(), StringComparison.Ordinal))
            {
                return nombre == 1L || nombre == -1L;
            }

            return nombre <= 1L && nombre >= -1L;
        }

        /// <summary>
        /// Résout une clé : surcharges de l’hôte d’abord, puis catalogue de la
        /// langue active, puis catalogue de secours. Une clé absente renvoie un
        /// marqueur diagnostique contenant la clé, jamais d’exception.
        /// </summary>
        public static string Translate(string cle)
        {
            // The fallback catalog is loaded first, so a missing embedded fallback resource throws
            // even when an override would have answered.
            Dictionary<string, string> secours = GetFallbackCatalog();
            // The active catalog is read once, so a concurrent SetLanguage cannot mix two catalogs
            // in one lookup.
            Dictionary<string, string> cible = catalogueActif;

            lock (verrou)
            {
                // Overrides win over both catalogs. The override dictionary is only ever replaced,
                // never changed in place, so a lookup sees either the old set or the new one.
                if (surcharges.TryGetValue(cle, out string surcharge))
                {
                    return RestoreMarkers(surcharge);
                }
            }

            if (cible != null && cible.TryGetValue(cle, out string traduction))
            {
                return RestoreMarkers(traduction);
            }

            if (!secours.TryGetValue(cle, out string defaut))
            {
                // A missing key never throws. It comes back between two markers, so a gap in the
                // catalogs shows up in the displayed text.
                return Messages.afu() + cle + Messages.afV();
            }

            return RestoreMarkers(defaut);
        }

        /// <summary>Remplace la séquence encodée des ressources par sa forme d’affichage.</summary>
        private static string RestoreMarkers(string texte)
        {
            // The replacement applies to overrides and catalog entries alike. Texts without the
            // encoded sequence are returned unchanged.
            if (texte.IndexOf(Messages.afv(), StringComparison.Ordinal) >= 0)
            {
                return texte.Replace(Messages.afv(), Messages.afW());
            }

            return texte;
        }

        /// <summary>Résout une clé avec interpolation des <paramref name="valeurs" />.</summary>
        public static string Format(string cle, params object[] valeurs)
        {
            return Interpolate(Translate(cle), valeurs);
        }

        /// <summary>Renvoie les clés du catalogue de secours.</summary>
        public static IReadOnlyCollection<string> Keys()
        {
            // Only fallback keys are listed. Keys found only in another language or in the
            // overrides are not.
            return GetFallbackCatalog().Keys;
        }

        /// <summary>Renvoie le catalogue embarqué d’une langue particulière.</summary>
        public static IReadOnlyDictionary<string, string> GetCatalog(string code)
        {
            // Each call reads and parses the embedded resource again. Nothing is cached, and every
            // call returns a new dictionary.
            return LoadCatalog(code);
        }

        /// <summary>Fusionne un catalogue JSON dans les surcharges enregistrées par l’hôte.</summary>
        public static void LoadOverrides(string texte)
        {
            // The new text is fully parsed before the lock, so malformed JSON throws without
            // touching the current overrides.
            Dictionary<string, string> nouvelles = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> entree in ParseCatalog(texte))
            {
                nouvelles[entree.Key] = entree.Value;
            }

            lock (verrou)
            {
                // On a duplicate key the newer value wins. Earlier keys absent from the new text
                // are kept.
                Dictionary<string, string> fusion = new Dictionary<string, string>(surcharges, StringComparer.Ordinal);
                foreach (KeyValuePair<string, string> entree in nouvelles)
                {
                    fusion[entree.Key] = entree.Value;
                }

                surcharges = fusion;
            }
        }

        /// <summary>Efface les surcharges enregistrées par l’hôte.</summary>
        public static void ClearOverrides()
        {
            lock (verrou)
            {
                surcharges = new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Remplace les positions <c>{0}</c>, <c>{1}</c>, … dans le message par
        /// les valeurs ; hors bornes ou placeholder non numérique = reste tel quel.
        /// <see cref="M:System.Convert.ToString(System.Object,System.IFormatProvider)" /> est utilisé avec la culture invariante.
        /// </summary>
        public static string Interpolate(string modele, IReadOnlyList<object> valeurs)
        {
            // With no values or no '{', the template is returned unchanged.
            if (valeurs.Count == 0 || modele.IndexOf('{') < 0)
            {
                return modele;
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder(modele.Length + 32);
            for (int i = 0; i < modele.Length; i++)
            {
                char c = modele[i];
                // Only single-digit placeholders are recognised. With values a and b, "{1}" gives
                // b, but "{10}" is copied as is, and so is "{5}".
                if (c == '{' && i + 2 < modele.Length && char.IsDigit(modele[i + 1]) && modele[i + 2] == '}')
                {
                    int index = modele[i + 1] - '0';
                    if (index < valeurs.Count)
                    {
                        // A null value becomes an empty string.
                        builder.Append(System.Convert.ToString(valeurs[index], CultureInfo.InvariantCulture));
                        i += 2;
                        continue;
                    }
                }

                builder.Append(c);
            }

            return builder.ToString();
        }

        /// <summary>Gets ou charge le catalogue de secours, une fois par processus.</summary>
        private static Dictionary<string, string> GetFallbackCatalog()
        {
            // The first read skips the lock. A second check under the lock makes sure the catalog
            // is parsed only once.
            Dictionary<string, string> catalogue = catalogueSecours;
            if (catalogue != null)
            {
                return catalogue;
            }

            lock (verrou)
            {
                return catalogueSecours ??= LoadCatalog(Messages.aFi());
            }
        }

        /// <summary>Lit le catalogue embarqué dans l’assembly pour la langue <paramref name="code" />.</summary>
        private static Dictionary<string, string> LoadCatalog(string code)
        {
            // The resource name is built from code, so code must match the embedded name exactly,
            // case included. A missing resource gives a null stream, not an exception.
            using (Stream flux = typeof(Localizer).Assembly.GetManifestResourceStream(Messages.afw() + code + Messages.hq()))
            {
                if (flux == null)
                {
                    throw new InvalidOperationException(Messages.afw() + code + Messages.afX());
                }

                using (StreamReader lecteur = new StreamReader(flux, Encodings.Utf8))
                {
                    return ParseCatalog(lecteur.ReadToEnd());
                }
            }
        }

        /// <summary>Lit un catalogue JSON clé → message.</summary>
        private static Dictionary<string, string> ParseCatalog(string texte)
        {
            Dictionary<string, string> catalogue = new Dictionary<string, string>(StringComparer.Ordinal);
            DataBag contenu = Json.ParseObject(texte);
            foreach (string cle in contenu.Keys())
            {
                string message = contenu.GetString(cle);
                if (message == null)
                {
                    // A null from GetString for any key rejects the whole catalog, and the error
                    // names that key.
                    throw new InvalidDataException(Messages.afx() + cle);
                }

                catalogue[cle] = message;
            }

            return catalogue;
        }
    }

    /// <summary>Détection de la plateforme d’exécution.</summary>
    public static class PlatformInfo
    {
        /// <summary>Gets une valeur indiquant si le processus tourne sous Windows.</summary>
        public static bool IsWindows()
        {
            // Win32NT covers every NT-based Windows version.
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }
    }

    /// <summary>Identité de l’application.</summary>
    public static class AppInfo
    {
        /// <summary>Nom de l’application.</summary>
        public const string ApplicationName = "Kontivo";

        /// <summary>Identifiant technique de l’application.</summary>
        public const string ApplicationKey = "kontivo-ad";

        /// <summary>Gets le titre de l’application.</summary>
        public static string GetApplicationTitle()
        {
            return ApplicationName;
        }
    }

    /// <summary>
    /// Clé HMAC-SHA256 secrète, encodable en Base64 pour la persistance,
    /// qui sert à calculer des empreintes courtes.
    /// </summary>
    public sealed class SigningKey : IDisposable
    {
        /// <summary>Encodage UTF-8 sans BOM utilisé pour signer les chaînes.</summary>
        private static readonly UTF8Encoding Utf8SansBom = new UTF8Encoding(false);

        /// <summary>Instance HMAC portant le secret ; <see langword="null" /> une fois libérée.</summary>
        private HMACSHA256 hmac;

        /// <summary>Constructeur privé ; accès par les usines de création.</summary>
        private SigningKey(byte[] octets)
        {
            this.hmac = new HMACSHA256(octets);
            // The constructor wipes the array it receives, so callers must pass a buffer they no
            // longer need.
            System.Array.Clear(octets, 0, octets.Length);
        }

        /// <summary>Génère une nouvelle clé de 32 octets à partir de la source aléatoire fournie.</summary>
        public static SigningKey FromRandom(ConfigStore source)
        {
            byte[] bytesAleatoires = new byte[32];
            source.NextBytes(bytesAleatoires);
            return new SigningKey(bytesAleatoires);
        }

        /// <summary>Reconstruit une clé depuis sa représentation Base64 ; valide également la longueur minimale (16 octets).</summary>
        public static SigningKey FromBase64(string base64)
        {
            byte[] octets = null;
            try
            {
                // A null string, invalid Base64 and a key under 16 bytes all end in the same error
                // with status 500. For scale, 24 Base64 characters decode to 16 bytes, the minimum
                // accepted.
                if (base64 != null)
                {
                    octets = System.Convert.FromBase64String(base64);
                }
            }
            catch (FormatException)
            {
                octets = null;
            }

            if (octets == null || octets.Length < 16)
            {
                throw new ServiceException(Messages.kl(), Localizer.Translate("HMAC.CLE_INVALIDE"), 500, null);
            }

            return new SigningKey(octets);
        }

        /// <summary>Lit la clé depuis le fichier JSON <paramref name="nom" />. Retourne <see langword="null" /> si le fichier est absent.</summary>
        public static SigningKey FromStore(FileSystem stockage, string nom)
        {
            if (!stockage.FileExists(nom))
            {
                return null;
            }

            DataBag contenu;
            try
            {
                contenu = Json.ParseObject(stockage.ReadAllText(nom));
            }
            catch (ServiceException)
            {
                // A parse failure is reported as an invalid key, the same error FromBase64 raises.
                throw new ServiceException(Messages.kl(), Localizer.Translate("HMAC.CLE_INVALIDE"), 500, null);
            }

            return FromBase64(contenu.GetString("cle"));
        }

        /// <summary>Reconstruit une clé depuis les octets bruts d’un secret partagé (au moins 16 octets).</summary>
        public static SigningKey FromBytes(byte[] octets)
        {
            if (octets.Length < 16)
            {
                throw new ServiceException(Messages.kl(), Localizer.Translate("HMAC.CLE_INVALIDE"), 500, null);
            }

            // Cloned because the constructor wipes its input; the caller's bytes stay intact.
            return new SigningKey((byte[])octets.Clone());
        }

        /// <summary>Gets l’instance HMAC portant le secret.</summary>
        private HMACSHA256 Hmac()
        {
            // Every use after Dispose throws ObjectDisposedException here.
            return this.hmac ?? throw new ObjectDisposedException(Messages.afZ());
        }

        /// <summary>Exporte la clé au format Base64.</summary>
        public string ToBase64()
        {
            return System.Convert.ToBase64String(this.Hmac().Key);
        }

        /// <summary>Compare deux clés en temps constant.</summary>
        public bool KeyEquals(SigningKey autre)
        {
            // A disposed key equals nothing, not even itself.
            if (autre == null || this.hmac == null || autre.hmac == null)
            {
                return false;
            }

            byte[] bytes = this.hmac.Key;
            byte[] bytes2 = autre.hmac.Key;
            // The lengths are compared first; only keys of equal length reach the byte loop.
            if (bytes.Length != bytes2.Length)
            {
                return false;
            }

            // Every byte is visited with no early exit, so the run time does not depend on where
            // the first difference lies.
            int difference = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                difference |= bytes[i] ^ bytes2[i];
            }

            return difference == 0;
        }

        /// <summary>Écrit la clé (version, algorithme et Base64) dans le fichier JSON <paramref name="nom" />.</summary>
        public void WriteTo(FileSystem stockage, string nom, ProgressReporter algorithme)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            JsonWriter writer = new JsonWriter(builder, false);
            writer.BeginObject();
            // Version and algorithm are written, but FromStore reads only "cle", so neither is
            // checked on load.
            writer.WriteName(Messages.eU()).Write(1);
            writer.WriteName("algorithme").Write(algorithme.CurrentTime());
            writer.WriteName("cle").WriteString(this.ToBase64());
            writer.EndContainer();
            stockage.WriteAllText(nom, builder.ToString(), false);
        }

        /// <summary>Signe une chaîne (HMAC-SHA256) et retourne les 10 premiers octets du résultat encodés en Base32.</summary>
        public string ComputeFingerprint(string texte)
        {
            // A null text is signed as an empty string, so both give the same fingerprint.
            byte[] bytesHash = this.Hmac().ComputeHash(Utf8SansBom.GetBytes(texte ?? string.Empty));
            byte[] dixOctets = new byte[10];
            // 10 of the 32 hash bytes are kept, which is 80 bits. In standard Base32 that is 16
            // characters.
            System.Array.Copy(bytesHash, dixOctets, 10);
            return Hashes.ToBase32(dixOctets);
        }

        /// <summary>Signe un tableau de chaînes en entrée, retourne un tableau d’empreintes.</summary>
        public string[] ComputeFingerprints(IReadOnlyList<string> textes)
        {
            string[] array = new string[textes.Count];
            for (int i = 0; i < textes.Count; i++)
            {
                // The output keeps the input order, one fingerprint per text.
                array[i] = this.ComputeFingerprint(textes[i]);
            }

            return array;
        }

        /// <summary>Calcule l’empreinte du jeton de référence.</summary>
        public string ComputeDefaultFingerprint()
        {
            return this.ComputeFingerprint(Messages.aGA());
        }

        /// <summary>Libère l’instance HMAC.</summary>
        public void Dispose()
        {
            // Calling Dispose twice is harmless. Clearing the field makes Hmac() throw and
            // KeyEquals return false afterwards.
            this.hmac?.Dispose();
            this.hmac = null;
        }
    }
}
