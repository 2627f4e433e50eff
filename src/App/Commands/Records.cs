/*
 * Holds the data types used by the commands: an access record, a comparison result set, the rules
 * read from a folder, entry info, typed text and a decode error. ComparaisonRegles compares the
 * records read from a folder with the expected rules through Record.Matches and packs the outcome
 * into a RecordSet. Matching ignores case in names, compares masks after CodeLabels.Normalize and
 * never looks at the inherited flag.
 */
using System;
using System.Collections.Generic;
using Messages = Resources.Messages;

namespace App.Commands
{
    /// <summary>Ensemble d'entrées d'accès lues pour un objet.</summary>
    public sealed class RecordSet
    {
        public IReadOnlyList<Record> Primary { get; }
        public IReadOnlyList<Record> Optional { get; }
        public IReadOnlyList<Record> Extras { get; }
        public bool Flagged { get; }
        public int Limit { get; }

        public RecordSet(IReadOnlyList<Record> primary, IReadOnlyList<Record> optional, IReadOnlyList<Record> extras, bool flagged, int limit)
        {
            Primary = primary;
            Optional = optional;
            Extras = extras;
            Flagged = flagged;
            Limit = limit;
        }

        /// <summary>
        /// Primary and Limit are not consulted. A set with present rules and inherited entries is
        /// still empty when protection is set, no rule is missing and no entry is extra.
        /// </summary>
        public bool IsEmpty => !Flagged && Optional.Count == 0 && Extras.Count == 0;
    }

    /// <summary>Entrée d'accès : SID, masque de droits, portée d'héritage, autorisation et héritage.</summary>
    public sealed class Record
    {
        public string Name { get; }
        public int Id { get; }
        public Priority Kind { get; }
        public bool Visible { get; }
        public bool Flagged { get; }

        public Record(string name, int id, Priority kind, bool visible = true, bool flagged = false)
        {
            Name = name;
            Id = id;
            Kind = kind;
            Visible = visible;
            Flagged = flagged;
        }

        /// <summary>
        /// Flagged is not compared, so an inherited entry matches an explicit rule with the same
        /// values. Masks are compared after normalization, so 0x301BF matches 0x1301BF.
        /// </summary>
        public bool Matches(Record autre)
            => string.Equals(Name, autre.Name, StringComparison.OrdinalIgnoreCase)
               && Visible == autre.Visible
               && Kind == autre.Kind
               && CodeLabels.Normalize(Id) == CodeLabels.Normalize(autre.Id);
    }

    /// <summary>Erreur de décodage accompagnée de son code.</summary>
    public sealed class DecodeException : Exception
    {
        public int ErrorCode { get; }

        public DecodeException(string message, int errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }
    }

    /// <summary>Description d'une entrée partagée.</summary>
    public sealed class EntryInfo
    {
        public const int LimitFlag = 0x800;
        public const int NoneFlag = 0;

        const int MASQUE_TYPE = 0xFF;
        const int DRAPEAU_SPECIAL = int.MinValue;

        public string Title { get; }
        public string Description { get; }
        public int Flags { get; }
        public string? Remark { get; }
        public byte[]? Descriptor { get; }
        public int Index { get; }

        public EntryInfo(string title, string description, int flags, string? remarque, byte[]? descripteur, int index)
        {
            Title = title;
            Description = description;
            Flags = flags;
            Remark = remarque;
            Descriptor = descripteur;
            Index = index;
        }

        /// <summary>
        /// Valid only when the low eight bits are zero and the sign bit is clear. Flags 0x800 pass,
        /// while 0x1 and int.MinValue fail.
        /// </summary>
        public bool IsValid => (Flags & MASQUE_TYPE) == 0 && (Flags & DRAPEAU_SPECIAL) == 0;

        public bool IsLimited => (Index & LimitFlag) != 0;
    }

    /// <summary>Texte accompagné de sa catégorie.</summary>
    public sealed class TypedText
    {
        public Severity Category { get; }
        public string Detail { get; }

        public TypedText(Severity category, string detail)
        {
            Category = category;
            Detail = detail;
        }

        public static string CategoryText(Severity categorie)
        {
            switch (categorie)
            {
                case Severity.Trace:
                    return Localizer.Translate(Messages.CategorieTrace);
                case Severity.Debug:
                    return Localizer.Translate(Messages.CategorieDebug);
                case Severity.Info:
                    return Localizer.Translate(Messages.CategorieInfo);
                case Severity.Warning:
                    return Localizer.Translate(Messages.CategorieAvertissement);
                case Severity.Error:
                    return Localizer.Translate(Messages.CategorieErreur);
                case Severity.Fatal:
                    return Localizer.Translate(Messages.CategorieFatale);
                // Any Severity value not listed above, including an integer cast outside the enum,
                // gets the alert label.
                default:
                    return Localizer.Translate(Messages.CategorieAlerte);
            }
        }

        public override string ToString()
            => CategoryText(Category) + Messages.SeparateurCategorie + Detail;
    }

    /// <summary>Règles d'accès lues sur un dossier, et si elles sont protégées de l'héritage.</summary>
    public sealed class DescripteurDossier
    {
        /// <summary>
        /// The list given to the constructor is stored as is and returned by Entrees, so later
        /// changes to that list show through.
        /// </summary>
        private readonly List<Record> entrees;

        public bool Protege { get; }

        public DescripteurDossier(bool protege, List<Record> entrees)
        {
            Protege = protege;
            this.entrees = entrees;
        }

        /// <summary>Explicit and inherited entries, in the order read.</summary>
        public IReadOnlyList<Record> Entrees() => entrees;
    }

    /// <summary>Comparaison des règles d'un dossier avec les règles attendues.</summary>
    public static class ComparaisonRegles
    {
        /// <summary>
        /// Primary: the expected rules already present. Optional: the expected rules missing.
        /// Extras: the explicit entries that no expected rule matches. Flagged: protection is still
        /// to set (no descriptor, or not protected). Limit: the inherited entries that protection
        /// removes.
        /// </summary>
        public static RecordSet Comparer(DescripteurDossier existant, IReadOnlyList<Record> regles)
        {
            // A null descriptor is treated as having no entries, so every rule lands in Optional.
            IReadOnlyList<Record> entrees = existant?.Entrees() ?? Array.Empty<Record>();
            List<Record> presentes = new List<Record>();
            List<Record> manquantes = new List<Record>();
            // A rule counts as present when any entry matches it, whether inherited or explicit,
            // because Matches ignores Flagged.
            foreach (Record regle in regles)
            {
                (Contient(entrees, regle) ? presentes : manquantes).Add(regle);
            }
            List<Record> enTrop = new List<Record>();
            int heritees = 0;
            foreach (Record entree in entrees)
            {
                // Inherited entries are only counted and never reported as extras, even when no
                // rule matches them.
                if (entree.Flagged)
                {
                    heritees++;
                }
                else if (!Contient(regles, entree))
                {
                    enTrop.Add(entree);
                }
            }
            // Each list keeps the order of its source. Both passes run Contient inside a loop, so
            // the cost grows with entries times rules.
            return new RecordSet(presentes, manquantes, enTrop, existant == null || !existant.Protege, heritees);
        }

        /// <summary>
        /// True when both lists hold the same entries, in any order. A null list never matches, so
        /// a missing descriptor is rewritten.
        /// </summary>
        public static bool MemesEntrees(IReadOnlyList<Record> premier, IReadOnlyList<Record> second)
        {
            // Unequal counts end the check before any scan.
            if (premier == null || second == null || premier.Count != second.Count)
            {
                return false;
            }
            foreach (Record entree in premier)
            {
                if (!Contient(second, entree))
                {
                    return false;
                }
            }
            // The reverse pass is needed because the forward pass only proves that each entry of
            // the first list has a match. For example, [A, A] against [A, B] passes forward but
            // fails here on B.
            foreach (Record entree in second)
            {
                if (!Contient(premier, entree))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A linear scan that returns at the first Matches hit, so an empty list never contains
        /// anything.
        /// </summary>
        private static bool Contient(IReadOnlyList<Record> liste, Record cherche)
        {
            foreach (Record entree in liste)
            {
                if (entree.Matches(cherche))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
