using System;
using System.Collections.Generic;
using App.Commands;
using Resources;

namespace Core
{
    /// <summary>
    /// Vue en lecture sur une structure JSON (un <see cref="DataBag"/>) qui mémorise, en
    /// plus du chemin de chaque valeur, un code d’erreur et un code HTTP par défaut.
    /// </summary>
    /// <remarks>
    /// Chaque champ obligatoire absent ou mal formé lève une <see cref="ServiceException"/>
    /// portant ce code d’erreur, ce code HTTP et le chemin du champ.
    /// </remarks>
    public sealed class FieldReader
    {
        /// <summary>La structure JSON sous-jacente.</summary>
        private readonly DataBag valeurs;

        /// <summary>Le code d’erreur par défaut pour les champs obligatoires manquants ou mal formés.</summary>
        private readonly string codeErreur;

        /// <summary>Le code HTTP par défaut associé au code d’erreur.</summary>
        private readonly int codeHttp;

        /// <summary>Chemin préfixé à appliquer à toutes les valeurs lues dans cette structure.</summary>
        private readonly string prefixe;

        /// <summary>Gets la structure JSON sous-jacente.</summary>
        public DataBag Values()
        {
            return this.valeurs;
        }

        /// <summary>Gets le code d’erreur par défaut pour les champs invalides.</summary>
        public string ErrorCode()
        {
            return this.codeErreur;
        }

        /// <summary>Gets le code HTTP par défaut associé aux erreurs.</summary>
        public int StatusCode()
        {
            return this.codeHttp;
        }

        /// <summary>Gets le préfixe de chemin à appliquer à toutes les valeurs lues.</summary>
        public string Path()
        {
            return this.prefixe;
        }

        /// <summary>
        /// Initialise une nouvelle vue sur une structure JSON avec le code d’erreur
        /// et le code HTTP de référence.
        /// </summary>
        /// <param name="contenu">La structure à envelopper.</param>
        /// <param name="codeParDefaut">Le code d’erreur à utiliser par défaut pour les champs invalides.</param>
        /// <param name="httpParDefaut">Le code HTTP à utiliser par défaut pour <paramref name="codeParDefaut"/>.</param>
        /// <param name="prefixeChemin">
        /// Préfixe à placer devant tous les chemins des exceptions levées : pour
        /// un corps racine c’est la chaîne vide, pour un objet imbriqué obtenu via
        /// <see cref="GetObject(string)" /> ce sera le chemin de l’imbrication.
        /// </param>
        public FieldReader(DataBag contenu, string codeParDefaut = "REQUETE_INVALIDE", int httpParDefaut = 400, string prefixeChemin = "")
        {
            // Only the wrapped structure is checked for null. The code, status and prefix are
            // stored as given.
            this.valeurs = contenu ?? throw new ArgumentNullException(nameof(contenu));
            this.codeErreur = codeParDefaut;
            this.codeHttp = httpParDefaut;
            this.prefixe = prefixeChemin;
        }

        /// <summary>
        /// Enveloppe une structure avec le contrat « requête invalide » par défaut (HTTP 400).
        /// </summary>
        public static FieldReader FromValues(DataBag contenu)
        {
            return new FieldReader(contenu, Resources.Messages.kf(), 400, string.Empty);
        }

        /// <summary>Préfixe un chemin relatif avec le préfixe courant.</summary>
        private string PrefixPath(string chemin)
        {
            // A root reader has an empty prefix, so its paths are the bare key. Nested readers
            // join the prefix and the key with the separator from Messages.jW().
            if (this.Path().Length != 0)
            {
                return this.Path() + Resources.Messages.jW() + chemin;
            }

            return chemin;
        }

        /// <summary>Construit une erreur métier rattachée au chemin <paramref name="chemin"/> courant.</summary>
        public ServiceException BuildRequest(string chemin, string precision = null)
        {
            DataBag donnees = new DataBag();
            // The full prefixed path goes into the error data, so the field can be located
            // whatever the message text says.
            donnees[Resources.Messages.iJ()] = this.PrefixPath(chemin);

            // The plain message is used only when the error code is exactly "REQUETE_INVALIDE";
            // precision is read only in the other form. A null precision leaves its part empty.
            string message = this.ErrorCode() == "REQUETE_INVALIDE"
                ? Localizer.Format("APIAD.REQUETE_INVALIDE", this.PrefixPath(chemin))
                : Localizer.Format("APIAD.REQUETE_INVALIDE_AVEC_PRECISION", this.PrefixPath(chemin), precision == null ? string.Empty : " (" + precision + Resources.Messages.Eb());

            return new ServiceException(this.ErrorCode(), message, this.StatusCode(), donnees);
        }

        /// <summary>Indique si la clé <paramref name="cle"/> est présente dans la structure, y compris à <see langword="null"/>.</summary>
        public bool Has(string cle)
        {
            return this.Values().Contains(cle);
        }

        /// <summary>Indique si la clé <paramref name="cle"/> est explicitement à <see langword="null"/>.</summary>
        public bool IsNull(string cle)
        {
            return this.Values().Contains(cle) && this.Values()[cle] == null;
        }

        /// <summary>Lit une chaîne obligatoire ; lève si absente ou d’un autre type.</summary>
        public string GetString(string cle)
        {
            // An absent key, a null and a value of another type all raise the same error. An empty
            // string is accepted.
            if (this.Values().Get(cle, null) is string texte)
            {
                return texte;
            }

            throw this.BuildRequest(cle, null);
        }

        /// <summary>Lit une chaîne optionnelle ; <see langword="null"/> si la clé est absente ou explicitement à <see langword="null"/>.</summary>
        public string GetStringOrNull(string cle)
        {
            // An absent key and an explicit null are treated alike here. Only a present value of
            // another type raises.
            object valeur = this.Values().Get(cle, null);
            if (valeur == null)
            {
                return null;
            }

            if (valeur is string texte)
            {
                return texte;
            }

            throw this.BuildRequest(cle, null);
        }

        /// <summary>Lit une chaîne optionnelle, avec retour à une valeur par défaut si l’élément n’existe pas ou est à <see langword="null"/>.</summary>
        public string GetStringOrDefault(string cle, string parDefaut)
        {
            // The default also replaces an explicit null. GetIntOrDefault differs: it returns its
            // default only when the key is absent.
            return this.GetStringOrNull(cle) ?? parDefaut;
        }

        /// <summary>Lit un entier obligatoire, lève si absent / null / non représentable en Int32.</summary>
        public int GetInt(string cle)
        {
            // Numbers may arrive as int or long. A long is accepted only inside Int32 range, so
            // 2147483648 raises instead of wrapping. A double such as 3.0 also raises.
            object valeur = this.Values().Get(cle, null);
            if (valeur is int entier)
            {
                return entier;
            }

            if (valeur is long entierLong && entierLong >= -2147483648L && entierLong <= 2147483647L)
            {
                return (int)entierLong;
            }

            throw this.BuildRequest(cle, null);
        }

        /// <summary>Lit un entier optionnel.</summary>
        public int? GetNullableInt(string cle)
        {
            // An absent or null value gives null. Any other value must pass GetInt.
            if (this.Values().Get(cle, null) == null)
            {
                return null;
            }

            return this.GetInt(cle);
        }

        /// <summary>Lit un entier avec retour à une valeur par défaut si l’élément n’existe pas.</summary>
        public int GetIntOrDefault(string cle, int parDefaut)
        {
            // Only an absent key yields the default. A key present with null goes on to GetInt and
            // raises.
            if (!this.Values().Contains(cle))
            {
                return parDefaut;
            }

            return this.GetInt(cle);
        }

        /// <summary>Lit un entier long obligatoire, en acceptant un Int32 ou un Int64.</summary>
        public long GetLong(string cle)
        {
            object valeur = this.Values().Get(cle, null);
            if (valeur is int entier)
            {
                return entier;
            }

            if (valeur is long entierLong)
            {
                return entierLong;
            }

            throw this.BuildRequest(cle, null);
        }

        /// <summary>Lit un décimal obligatoire, en convertissant un Int32 ou un Int64 vers double.</summary>
        public double GetDouble(string cle)
        {
            // Integers widen to double, so a long above 2^53 loses precision. For example,
            // 9007199254740993 reads as 9007199254740992.
            object valeur = this.Values().Get(cle, null);
            if (valeur is int entier)
            {
                return entier;
            }

            if (valeur is long entierLong)
            {
                return entierLong;
            }

            if (valeur is double reel)
            {
                return reel;
            }

            throw this.BuildRequest(cle, null);
        }

        /// <summary>Lit un booléen obligatoire.</summary>
        public bool GetBool(string cle)
        {
            if (this.Values().Get(cle, null) is bool booleen)
            {
                return booleen;
            }

            throw this.BuildRequest(cle, null);
        }

        /// <summary>Lit un booléen optionnel.</summary>
        public bool? GetNullableBool(string cle)
        {
            if (this.Values().Get(cle, null) == null)
            {
                return null;
            }

            return this.GetBool(cle);
        }

        /// <summary>Lit un booléen avec retour à une valeur par défaut.</summary>
        public bool GetBoolOrDefault(string cle, bool parDefaut)
        {
            if (!this.Values().Contains(cle))
            {
                return parDefaut;
            }

            return this.GetBool(cle);
        }

        /// <summary>Lit un objet imbriqué obligatoire ; le chemin des imbriqués est préfixé par le chemin de la clé parente pour produire des messages d’erreur précis.</summary>
        public FieldReader GetObject(string cle)
        {
            // The nested reader keeps this reader's error code and status. Its prefix is the full
            // path to the key, so errors at any depth report the whole path.
            if (this.Values().Get(cle, null) is DataBag imbrique)
            {
                return new FieldReader(imbrique, this.ErrorCode(), this.StatusCode(), this.PrefixPath(cle));
            }

            throw this.BuildRequest(cle, null);
        }

        /// <summary>Lit un objet imbriqué optionnel.</summary>
        public FieldReader GetObjectOrNull(string cle)
        {
            if (this.Values().Get(cle, null) == null)
            {
                return null;
            }

            return this.GetObject(cle);
        }

        /// <summary>Lit un objet imbriqué obligatoire en tant que <see cref="DataBag" /> brut.</summary>
        public DataBag GetValuesOf(string cle)
        {
            if (this.Values().Get(cle, null) is DataBag imbrique)
            {
                return imbrique;
            }

            throw this.BuildRequest(cle, null);
        }

        /// <summary>Lit un objet imbriqué optionnel en tant que <see cref="DataBag" /> brut.</summary>
        public DataBag GetValuesOfOrNull(string cle)
        {
            if (this.Values().Get(cle, null) == null)
            {
                return null;
            }

            return this.GetValuesOf(cle);
        }

        /// <summary>Lit un tableau obligatoire brut.</summary>
        public IReadOnlyList<object> GetList(string cle)
        {
            // Only values exposed as IReadOnlyList<object> count as arrays. Anything else,
            // including null, raises.
            if (this.Values().Get(cle, null) is IReadOnlyList<object> liste)
            {
                return liste;
            }

            throw this.BuildRequest(cle, null);
        }

        /// <summary>Lit un tableau optionnel brut.</summary>
        public IReadOnlyList<object> GetListOrNull(string cle)
        {
            if (this.Values().Get(cle, null) == null)
            {
                return null;
            }

            return this.GetList(cle);
        }

        /// <summary>Lit un tableau obligatoire de chaînes ; les éléments non-string lèvent.</summary>
        public IReadOnlyList<string> GetStringList(string cle)
        {
            // The first non-string element raises. The error names the list key, not the element's
            // index.
            List<string> resultat = new List<string>();
            foreach (object element in this.GetList(cle))
            {
                if (element is string texte)
                {
                    resultat.Add(texte);
                }
                else
                {
                    throw this.BuildRequest(cle, Localizer.Translate("APIAD.LISTE_NON_COMPATIBLE"));
                }
            }

            return resultat;
        }

        /// <summary>Lit un tableau optionnel de chaînes.</summary>
        public IReadOnlyList<string> GetStringListOrNull(string cle)
        {
            if (this.Values().Get(cle, null) == null)
            {
                return null;
            }

            return this.GetStringList(cle);
        }

        /// <summary>Lit un tableau obligatoire d’objets imbriqués ; chaque élément est transformé par <paramref name="transformation" /> et le chemin des imbriqués est indexé pour produire des messages d’erreur précis.</summary>
        public IReadOnlyList<T> GetItems<T>(string cle, Func<FieldReader, T> transformation)
        {
            List<T> resultat = new List<T>();
            int index = 0;
            foreach (object element in this.GetList(cle))
            {
                if (element is DataBag imbrique)
                {
                    // Each element's reader gets the list path plus its zero-based index between
                    // the two markers, so an error inside the third item names index 2.
                    resultat.Add(transformation(new FieldReader(imbrique, this.ErrorCode(), this.StatusCode(), this.PrefixPath(cle) + Resources.Messages.afl() + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + Resources.Messages.ZJ())));
                }
                else
                {
                    throw this.BuildRequest(cle, Localizer.Translate("APIAD.OBJET_NON_COMPATIBLE"));
                }

                // Any bad element throws before this point, so index always equals the element's
                // position in the list.
                index++;
            }

            return resultat;
        }

        /// <summary>Lit un tableau optionnel d’objets imbriqués.</summary>
        public IReadOnlyList<T> GetItemsOrNull<T>(string cle, Func<FieldReader, T> transformation)
        {
            if (this.Values().Get(cle, null) == null)
            {
                return null;
            }

            return this.GetItems(cle, transformation);
        }

        /// <summary>Lit un GUID obligatoire au format attendu.</summary>
        public Guid GetGuid(string cle)
        {
            // The text must match the exact format from Messages.aa(). A GUID written in any other
            // layout raises.
            if (this.Values().Get(cle, null) is string texte && Guid.TryParseExact(texte, Resources.Messages.aa(), out Guid guid))
            {
                return guid;
            }

            throw this.BuildRequest(cle, null);
        }

        /// <summary>Lit un GUID optionnel.</summary>
        public Guid? GetGuidOrNull(string cle)
        {
            if (this.Values().Get(cle, null) == null)
            {
                return null;
            }

            return this.GetGuid(cle);
        }

        /// <summary>Lit un tableau obligatoire de GUID.</summary>
        public IReadOnlyList<Guid> GetGuidList(string cle)
        {
            List<Guid> resultat = new List<Guid>();
            foreach (object element in this.GetList(cle))
            {
                if (element is string texte && Guid.TryParseExact(texte, Resources.Messages.aa(), out Guid guid))
                {
                    resultat.Add(guid);
                }
                else
                {
                    throw this.BuildRequest(cle, Localizer.Translate("APIAD.LISTE_NON_GUID"));
                }
            }

            return resultat;
        }

        /// <summary>Lit une date calendaire obligatoire sous forme de <see cref="CalendarDate" />.</summary>
        public CalendarDate GetEnum(string cle)
        {
            // An absent or null value reaches TryParse as null and must fail there to raise. A
            // present non-string value raises earlier, inside GetStringOrNull, with no precision.
            if (CalendarDate.TryParse(this.GetStringOrNull(cle)) is CalendarDate date)
            {
                return date;
            }

            throw this.BuildRequest(cle, Localizer.Translate("APIAD.BOOLEEN_NON_COMPATIBLE"));
        }

        /// <summary>Lit une date calendaire optionnelle.</summary>
        public CalendarDate? GetEnumOrNull(string cle)
        {
            if (this.GetStringOrNull(cle) == null)
            {
                return null;
            }

            return this.GetEnum(cle);
        }

        /// <summary>Lit un instant obligatoire depuis une chaîne.</summary>
        public DateTimeOffset GetDateTimeOffset(string cle)
        {
            if (DateTimeFormatting.TryParseDateTimeOffset(this.GetStringOrNull(cle)) is DateTimeOffset instant)
            {
                return instant;
            }

            throw this.BuildRequest(cle, Localizer.Translate("APIAD.DATE_NON_COMPATIBLE"));
        }

        /// <summary>Lit un instant optionnel depuis une chaîne.</summary>
        public DateTimeOffset? GetDateTimeOffsetOrNull(string cle)
        {
            if (this.GetStringOrNull(cle) == null)
            {
                return null;
            }

            return this.GetDateTimeOffset(cle);
        }

        /// <summary>Lit une valeur d’énumération obligatoire, en prenant la chaîne présente à <paramref name="nom" /> et en la passant à <paramref name="depuis" />.</summary>
        public TEnum GetItems<TEnum>(string nom, Func<string, TEnum?> depuis) where TEnum : struct
        {
            // This overload shares its name with the list reader and is chosen by the delegate's
            // parameter type: string here, FieldReader there. GetString raises first for a missing
            // or non-string value; a null from depuis raises with the enumeration precision.
            if (depuis(this.GetString(nom)) is TEnum valeur)
            {
                return valeur;
            }

            throw this.BuildRequest(nom, Localizer.Translate("APIAD.ENUMERATION_NON_COMPATIBLE"));
        }

        /// <summary>Lit une valeur d’énumération optionnelle.</summary>
        public TEnum? GetItemsOrNull<TEnum>(string nom, Func<string, TEnum?> depuis) where TEnum : struct
        {
            if (this.GetStringOrNull(nom) == null)
            {
                return null;
            }

            return this.GetItems(nom, depuis);
        }
    }
}
