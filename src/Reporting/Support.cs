using App.Columns;
using Access;
using Directory;
using Annotations;
using Core;
using System;
using Reporting;
using Resources;
using Messages = Resources.Messages;
using Models;
using App.Commands;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Reporting
{
    internal static class CacheEntryWriter
    {
        [ByteTag(2)] public static void WriteEntry([Bytes(1)] ErrorReport rapport,
            string nom,
            string complement,
            global::Access.ReferenceTarget origine)
        {
            // A null or empty name returns before the store is loaded.
            if (string.IsNullOrEmpty(nom))
            {
                return;
            }

            global::App.Columns.DocumentStore magasin = rapport.GetStorage().GetClock();
            global::Models.ReferenceList references = magasin.Refresh();

            // Duplicates are checked only for origin a. The name is normalized in Table mode and
            // compared ordinally against references with the same target. A match skips the write,
            // and other origins always upsert.
            if (origine == global::Access.ReferenceTarget.Locked)
            {
                string normalise = global::App.Commands.TextNormalizer.NormalizeWithMode(nom, global::App.Commands.ViewMode.Table);

                foreach (Models.Reference reference in references.Items())
                {
                    if (reference.Target() == origine && string.Equals(reference.Value(), normalise, StringComparison.Ordinal))
                    {
                        return;
                    }
                }
            }

            // Each call saves right away, so N calls save N times.
            magasin.Upsert(nom, complement, origine);
            magasin.Save();
        }
    }
}

#region Helpers locaux

namespace Reporting
{
    // Verdict d'une lecture-vérification de présence d'attributs.
    [ByteTag(1)]
    [Bytes(0)]
    internal sealed class ValidationResult
    {
        private readonly ValidationOutcome verdict;

        [Bytes(2)]
        private readonly string attributEchoue;

        private readonly System.Collections.Generic.HashSet<string> noms;

        public ValidationOutcome Outcome()
        {
            return verdict;
        }

        // Premier attribut divergent si refusée, sinon null.
        [Bytes(2)]
        public string FailedAttribute
        {
            [ByteTag(2)]
            get
            {
                return attributEchoue;
            }
        }

        /// <summary>
        /// Returns the same set Evaluate built, not a copy.
        /// </summary>
        public System.Collections.Generic.HashSet<string> Names()
        {
            return noms;
        }

        public ValidationResult(ValidationOutcome resultat, [Bytes(2)] string attribut, System.Collections.Generic.HashSet<string> presents)
        {
            verdict = resultat;
            attributEchoue = attribut;
            noms = presents;
        }

        // Raccourci de lecture pour les choix de remplissage des handlers.
        public bool HasName(string nom)
        {
            // Inherits the set's comparer. Sets from Evaluate ignore case.
            return this.Names().Contains(nom);
        }
    }

    // Aides communes de vérification par attribut.
    [ByteTag(1)]
    [Bytes(0)]
    internal static class PageValidator
    {
        /// <summary>
        /// Order sets the order in which EditPageHandler batches these fields.
        /// </summary>
        public static readonly string[] TrackedFieldNames = new string[]
        {
            Messages.md(),
            Messages.mE(),
            Messages.mD(),
            Messages.me(),
            Messages.hw(),
            Messages.mc(),
            Messages.mg(),
            Messages.mI(),
            Messages.mH(),
            Messages.mh()
        };

        // Relecture par identifiant ; null si l'objet a disparu entre-temps.
        [return: Bytes(2)]
        public static global::Directory.SearchEntry FindPage(ErrorReport contexte, Guid identifiant)
        {
            return contexte.GetUserAccount().FindByGuid(identifiant, AdAttributeHelpers.AllObjectAttributes);
        }

        /// <summary>
        /// Returns null when allowed, otherwise a refusal label. Checks run in order: DN suffix
        /// (product name or version), then the mF marker, then classification. With detache, a
        /// missing marker is accepted and any other marker must equal marqueurVise, ignoring case.
        /// Otherwise the marker must exist and start with QA.
        /// </summary>
        [return: Bytes(2)]
        public static string ValidateAccess(ErrorReport contexte, global::Directory.SearchEntry entree, bool detache = false, [Bytes(2)] string marqueurVise = null)
        {
            string chemin = entree.DistinguishedName();
            if (!global::Core.StringEscaper.EndsWithSuffix(chemin, contexte.GetProductName()) && !global::Core.StringEscaper.EndsWithSuffix(chemin, contexte.GetProductVersion()))
            {
                return Messages.pz();
            }

            string marqueur = DirectoryHelper2.GetAttributeValue(entree, Messages.mF());
            if (detache)
            {
                if (marqueur != null && !string.Equals(marqueur, marqueurVise, StringComparison.OrdinalIgnoreCase))
                {
                    return Messages.pV();
                }
            }
            else if (marqueur == null || !marqueur.StartsWith(Messages.QA(), StringComparison.OrdinalIgnoreCase))
            {
                return Messages.pV();
            }

            // No classification means allowed. Any classification is refused with its label.
            global::Access.RestrictionReason? classement = DirectoryHelper2.ClassifyAccount(entree, contexte.GetSelectedFiles(), contexte.GetKnownKeys());
            if (!classement.HasValue)
            {
                return null;
            }

            return global::Access.EnumLabels.GetLabel(classement.Value);
        }

        [return: Bytes(2)]
        public static object ReadField(global::Directory.SearchEntry entree, string attribut)
        {
            // Pseudo-attributes map to parts of the DN or the name. Qa reads a bool from mi, and
            // any other name reads the raw attribute.
            if (attribut == Messages.IM())
            {
                return global::Core.StringEscaper.RemainingAfterComma(entree.DistinguishedName());
            }

            if (attribut == Messages.Im())
            {
                return entree.DistinguishedName();
            }

            if (attribut == Messages.hT())
            {
                return DirectoryHelper2.GetDisplayName(entree);
            }

            if (attribut == Messages.hs())
            {
                return DirectoryHelper2.GetAttributeValue(entree, Messages.Mc());
            }

            if (attribut == Messages.ht())
            {
                return DirectoryHelper2.GetAttributeValue(entree, Messages.MD());
            }

            if (attribut == Messages.Qa())
            {
                return AdAttributeHelpers.IsAccountEnabled(entree.GetInt32(Messages.mi()));
            }

            return DirectoryHelper2.GetAttributeValue(entree, attribut);
        }

        // Comparaison par attribut.
        [ByteTag(2)]
        public static bool FieldsMatch([Bytes(1)] string attribut, object attendu, object actuel)
        {
            // Qa compares as booleans, so true and a string ToBool accepts can match.
            if (string.Equals(attribut, Messages.Qa(), StringComparison.Ordinal))
            {
                return ToBool(attendu) == ToBool(actuel);
            }

            // Both sides are trimmed, so differences in outer whitespace still match.
            string expected = ToText(attendu).Trim();
            string actual = ToText(actuel).Trim();

            // Casse ignorée sur les identifiants.
            if (attribut == Messages.IM() || attribut == Messages.Im() || attribut == Messages.mF())
            {
                return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
            }

            if (attribut == Messages.mc())
            {
                return global::App.Columns.CodeListHelper.SameCodes(expected, actual);
            }

            return string.Equals(expected, actual, StringComparison.Ordinal);
        }

        /// <summary>
        /// Strings are true if they equal HZ (ignoring case) or QB (ordinal). Non-zero int and long
        /// are true. null and any other type are false.
        /// </summary>
        [ByteTag(2)]
        public static bool ToBool(object valeur)
        {
            if (valeur is bool bool2)
            {
                return bool2;
            }

            if (valeur is string value)
            {
                return string.Equals(value, Messages.HZ(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, Messages.QB(), StringComparison.Ordinal);
            }

            if (valeur is int value2)
            {
                return value2 != 0;
            }

            if (valeur is long value3)
            {
                return value3 != 0L;
            }

            return false;
        }

        // Projection texte d'une valeur ; absence neutralisée.
        public static string ToText([Bytes(2)] object v)
        {
            // Bools map to QC or Qb. Other values use the invariant culture, so 1.5 gives "1.5"
            // everywhere.
            if (v == null)
            {
                return Messages.a();
            }

            if (v is string text)
            {
                return text;
            }

            if (v is bool flag)
            {
                return flag
                    ? Messages.QC()
                    : Messages.Qb();
            }

            return Convert.ToString(v, CultureInfo.InvariantCulture) ?? Messages.a();
        }

        // Lecture-vérification d'un ensemble d'attributs, valeurs de repli incluses.
        public static ValidationResult Evaluate(ErrorReport contexte,
            global::Directory.SearchEntry entree,
            [Bytes(new byte[]
            {
                2,
                1,
                1,
                1
            })] System.Collections.Generic.IReadOnlyDictionary<string, string[]> intermediaires = null)
        {
            global::Core.DataBag attendus = contexte.GetDetailsOrEmpty();
            global::Core.DataBag demandes = contexte.GetExtraDetails();

            // Keys are gathered requested-first, then expected. Duplicates are dropped ignoring
            // case, and first-seen order is kept.
            System.Collections.Generic.List<string> ordre = new System.Collections.Generic.List<string>();
            System.Collections.Generic.HashSet<string> vus = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (global::Core.DataBag sac in new[]
            {
                demandes,
                attendus
            })
            {
                foreach (string cle in sac.Keys())
                {
                    if (vus.Add(cle))
                    {
                        ordre.Add(cle);
                    }
                }
            }

            System.Collections.Generic.HashSet<string> presents = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string cle in ordre)
            {
                object valeur = ReadField(entree, cle);

                // A key already at its requested value is skipped. Otherwise, if an expected value
                // exists, the key must match it or an alternate, and the first miss returns B.
                // Example: requested a=x, expected a=y. Current x is skipped, current y is
                // present, current z returns B on a.
                if (!demandes.Contains(cle) || !FieldsMatch(cle, valeur, demandes[cle]))
                {
                    if (attendus.Contains(cle))
                    {
                        bool conforme = FieldsMatch(cle, valeur, attendus[cle]);

                        if (!conforme && intermediaires != null && intermediaires.TryGetValue(cle, out string[] replis))
                        {
                            // Any matching alternate is enough. The loop runs to the end, but the
                            // result is the same.
                            foreach (string repli in replis)
                            {
                                if (FieldsMatch(cle, valeur, repli))
                                {
                                    conforme = true;
                                }
                            }
                        }

                        if (!conforme)
                        {
                            return new ValidationResult(ValidationOutcome.Invalid, cle, presents);
                        }
                    }

                    presents.Add(cle);
                }
            }

            // No key left to write gives A.
            return new ValidationResult(presents.Count == 0 ? ValidationOutcome.Unchanged : ValidationOutcome.Changed, null, presents);
        }

        public static bool IsLocked(ErrorReport contexte, global::Directory.SearchEntry entree)
        {
            // When the descriptor bytes are present, they decide the answer. Otherwise the account
            // is asked by object guid.
            byte[] descripteur = entree.GetBytes(Messages.pA());

            if (descripteur != null)
            {
                return SecurityDescriptorCodec.HasAllSecurityFlags(descripteur);
            }

            return contexte.GetUserAccount().IsDaclProtected(entree.ObjectGuid());
        }

        // Remplissage en lot : valeurs vides effacées, après les valeurs remplies.
        public static void ApplyValues(ErrorReport contexte,
            string chemin,
            [Bytes(new byte[]
            {
                1,
                0,
                1,
                2
            })] System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, object>> valeurs)
        {
            System.Collections.Generic.List<global::Directory.DiagnosticMessage> remplies = new System.Collections.Generic.List<global::Directory.DiagnosticMessage>();
            System.Collections.Generic.List<global::Directory.DiagnosticMessage> effacees = new System.Collections.Generic.List<global::Directory.DiagnosticMessage>();

            foreach (System.Collections.Generic.KeyValuePair<string, object> valeur in valeurs)
            {
                string texte = PageValidator.ToText(valeur.Value);

                // A whitespace-only value is erased. Non-blank text is written untrimmed.
                if (texte.Trim().Length == 0)
                {
                    effacees.Add(global::Directory.DiagnosticMessage.CreateEmpty(valeur.Key));
                }
                else
                {
                    remplies.Add(global::Directory.DiagnosticMessage.Create(valeur.Key, texte));
                }
            }

            remplies.AddRange(effacees);

            // No call is made when nothing is given.
            if (remplies.Count > 0)
            {
                contexte.GetUserAccount().ModifyEntry(chemin, remplies, true);
            }
        }
    }
}
#endregion Helpers locaux
