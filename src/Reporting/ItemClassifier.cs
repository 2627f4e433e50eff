/*
 * Classifies items by class name against a fixed table and several name lists, all built from
 * Messages values when the type initializes. ContainsClass is the case-insensitive membership test
 * behind IsBaseClass, IsCoreClass and IsExtendedClass. GetClassChain, GetDisplayName and
 * PickMostSpecific read the parCategorie table of ClassEntry records. Each record's chain runs
 * from Messages.Md() down to the class itself, so the length of a chain measures how deep a class
 * sits. The other public collections are lookup data for callers, and most of them match keys
 * without regard to case.
 */
using System;
using System.Collections.Generic;
using Messages = Resources.Messages;

namespace Reporting
{
    internal static class ItemClassifier
    {
        /// <summary>
        /// Scans linearly with ordinal case-insensitive equality. An empty array returns false, and
        /// a null classe matches only a null candidate.
        /// </summary>
        public static bool ContainsClass(string? classe, string[] classes)
        {
            foreach (string candidate in classes)
            {
                if (string.Equals(candidate, classe, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks against SecondaryClasses, not PrimaryClasses. The three lists these helpers use
        /// are nested: PrimaryClasses sits within SecondaryClasses, which sits within
        /// ExtendedClasses. So any class that passes IsBaseClass also passes IsCoreClass and
        /// IsExtendedClass.
        /// </summary>
        public static bool IsCoreClass(string? classe)
        {
            return ContainsClass(classe, SecondaryClasses);
        }

        public static bool IsBaseClass(string? classe)
        {
            return ContainsClass(classe, PrimaryClasses);
        }

        public static bool IsExtendedClass(string? classe)
        {
            return ContainsClass(classe, ExtendedClasses);
        }

        /// <summary>
        /// For a known class, matched without regard to case, returns the chain stored in the
        /// table.
        /// </summary>
        public static IReadOnlyList<string> GetClassChain(string classe)
        {
            ClassEntry entree;
            if (!parCategorie.TryGetValue(classe, out entree))
            {
                // An unknown class gets a new two-element chain with Messages.Md() first and the
                // input as the leaf, the same shape as the table's two-element entries. For
                // example, an unknown "Foo" yields [Messages.Md(), "Foo"].
                return new string[] { Messages.Md(), classe };
            }
            return entree.Chain;
        }

        public static string GetDisplayName(string classe)
        {
            ClassEntry entree;
            if (!parCategorie.TryGetValue(classe, out entree))
            {
                // Unknown classes fall back to Messages.ME(). The table also gives that label to
                // the MK, Ml and MN entries, so the label alone cannot tell an unknown class from
                // those.
                return Messages.ME();
            }
            return entree.Label;
        }

        public static string? PickMostSpecific(IReadOnlyList<string> classes)
        {
            string? result = null;
            int longueur = -1;
            foreach (string classe in classes)
            {
                ClassEntry entree;
                // Keeps the known class with the longest chain. The test is strict, so on a tie
                // the earlier class wins. Unknown names are skipped, and an empty list or a list
                // with no known class returns null. The result is the table's Name, whose casing
                // may differ from the input. For [MG, MK, Ml] the chain lengths are 2, 4 and 5, so
                // Ml is returned.
                if (parCategorie.TryGetValue(classe, out entree) && entree.Chain.Count > longueur)
                {
                    longueur = entree.Chain.Count;
                    result = entree.Name;
                }
            }
            return result;
        }

        /// <summary>
        /// In each entry the key equals Name and is also the last element of Chain, and every chain
        /// starts with Messages.Md(). Chains share prefixes: Ml and MM each extend MK's chain by
        /// one, MN branches off MK's first three elements, and Mx extends MW's chain. Because the
        /// indexer initializer is used, a repeated key would silently replace the earlier entry
        /// instead of throwing.
        /// </summary>
        private static readonly Dictionary<string, ClassEntry> parCategorie = new Dictionary<string, ClassEntry>(StringComparer.OrdinalIgnoreCase) {
            [Messages.Me()] = new ClassEntry(Messages.Me(), Messages.MF(),
                new string[] { Messages.Md(), Messages.Mf(), Messages.Me() }),
            [Messages.MG()] = new ClassEntry(Messages.MG(), Messages.Mg(), new string[] { Messages.Md(), Messages.MG() }),
            [Messages.MH()] = new ClassEntry(Messages.MH(), Messages.Mh(), new string[] { Messages.Md(), Messages.MH() }),
            [Messages.MI()] = new ClassEntry(Messages.MI(), Messages.Mi(), new string[] { Messages.Md(), Messages.MI() }),
            [Messages.MJ()] = new ClassEntry(Messages.MJ(), Messages.Mj(), new string[] { Messages.Md(), Messages.MJ() }),
            [Messages.MK()] = new ClassEntry(Messages.MK(), Messages.ME(),
                new string[] { Messages.Md(), Messages.Mk(), Messages.ML(), Messages.MK() }),
            [Messages.Ml()] = new ClassEntry(Messages.Ml(), Messages.ME(),
                new string[] { Messages.Md(), Messages.Mk(), Messages.ML(), Messages.MK(), Messages.Ml() }),
            [Messages.MM()] = new ClassEntry(Messages.MM(), Messages.Mm(),
                new string[] { Messages.Md(), Messages.Mk(), Messages.ML(), Messages.MK(), Messages.MM() }),
            [Messages.MN()] = new ClassEntry(Messages.MN(), Messages.ME(),
                new string[] { Messages.Md(), Messages.Mk(), Messages.ML(), Messages.MN() }),
            [Messages.Mn()] = new ClassEntry(Messages.Mn(), Messages.MO(),
                new string[] { Messages.Md(), Messages.Mo(), Messages.MP(), Messages.Mn() }),
            [Messages.iW()] = new ClassEntry(Messages.iW(), Messages.Mp(), new string[] { Messages.Md(), Messages.iW() }),
            [Messages.MQ()] = new ClassEntry(Messages.MQ(), Messages.Mq(), new string[] { Messages.Md(), Messages.MQ() }),
            [Messages.MR()] = new ClassEntry(Messages.MR(), Messages.Mr(), new string[] { Messages.Md(), Messages.MR() }),
            [Messages.MS()] = new ClassEntry(Messages.MS(), Messages.Ms(), new string[] { Messages.Md(), Messages.MS() }),
            [Messages.MT()] = new ClassEntry(Messages.MT(), Messages.Mt(), new string[] { Messages.Md(), Messages.MT() }),
            [Messages.MU()] = new ClassEntry(Messages.MU(), Messages.Mu(), new string[] { Messages.Md(), Messages.MU() }),
            [Messages.MV()] = new ClassEntry(Messages.MV(), Messages.Mv(), new string[] { Messages.Md(), Messages.MV() }),
            [Messages.MW()] = new ClassEntry(Messages.MW(), Messages.Mw(),
                new string[] { Messages.Md(), Messages.MX(), Messages.MW() }),
            [Messages.Mx()] = new ClassEntry(Messages.Mx(), Messages.MY(),
                new string[] { Messages.Md(), Messages.MX(), Messages.MW(), Messages.Mx() }),
            [Messages.My()] = new ClassEntry(Messages.My(), Messages.MZ(),
                new string[] { Messages.Md(), Messages.MX(), Messages.My() }),
            [Messages.Mz()] = new ClassEntry(Messages.Mz(), Messages.mA(), new string[] { Messages.Md(), Messages.Mz() }),
            [Messages.ma()] = new ClassEntry(Messages.ma(), Messages.mB(), new string[] { Messages.Md(), Messages.ma() }),
            [Messages.mb()] = new ClassEntry(Messages.mb(), Messages.mC(), new string[] { Messages.Md(), Messages.mb() })
        };

        /// <summary>
        /// Every class listed here is a key of parCategorie, so GetClassChain and GetDisplayName
        /// resolve each of them from the table.
        /// </summary>
        public static readonly string[] AllClasses = new string[]
        {
            Messages.MK(),
            Messages.Ml(),
            Messages.MJ(),
            Messages.MH(),
            Messages.MM(),
            Messages.MI(),
            Messages.MN()
        };

        /// <summary>
        /// Keep the nesting intact: each class here must also appear in SecondaryClasses,
        /// ExtendedClasses and AllClasses.
        /// </summary>
        public static readonly string[] PrimaryClasses = new string[]
        {
            Messages.MK(),
            Messages.Ml()
        };

        public static readonly string[] SecondaryClasses = new string[]
        {
            Messages.MK(),
            Messages.Ml(),
            Messages.MM()
        };

        public static readonly string[] ExtendedClasses = new string[]
        {
            Messages.MK(),
            Messages.Ml(),
            Messages.MM(),
            Messages.MJ()
        };

        /// <summary>
        /// Limits are looked up by name without regard to case. Every key here also appears in
        /// KnownNames, and KnownNames adds three names that have no limit.
        /// </summary>
        public static readonly Dictionary<string, int> SizeLimits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) {
            [Messages.hw()] = 1024,
            [Messages.mc()] = 512,
            [Messages.eg()] = 1024,
            [Messages.mD()] = 256,
            [Messages.md()] = 64,
            [Messages.mE()] = 64,
            [Messages.me()] = 64,
            [Messages.mF()] = 256,
            [Messages.mf()] = 16,
            [Messages.mG()] = 1024,
            [Messages.mg()] = 260,
            [Messages.mH()] = 260,
            [Messages.mh()] = 260,
            [Messages.mI()] = 3,
            [Messages.MD()] = 1024
        };

        /// <summary>
        /// All three name sets compare without regard to case. A name repeated in an initializer is
        /// dropped by HashSet.Add rather than raising an error.
        /// </summary>
        public static readonly HashSet<string> ReservedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            Messages.mi(),
            Messages.mJ(),
            Messages.mj(),
            Messages.mK(),
            Messages.mk(),
            Messages.mL(),
            Messages.ml(),
            Messages.mM()
        };

        public static readonly HashSet<string> SpecialNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            Messages.mm(),
            Messages.mN()
        };

        public static readonly HashSet<string> ExcludedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            Messages.lw(),
            Messages.mn(),
            Messages.mO(),
            Messages.mo(),
            Messages.hT(),
            Messages.mP(),
            Messages.mp(),
            Messages.mQ(),
            Messages.mq(),
            Messages.mR(),
            Messages.mr(),
            Messages.mS(),
            Messages.ms(),
            Messages.mT(),
            Messages.mt()
        };

        /// <summary>
        /// This is a plain array, so it keeps this order and has no comparer of its own. It
        /// includes Messages.Mc() and Messages.MD(), the two attributes ItemIndex reads for its
        /// alias and alternate keys.
        /// </summary>
        public static readonly string[] KnownNames = new string[]
        {
            Messages.mG(),
            Messages.me(),
            Messages.hw(),
            Messages.mD(),
            Messages.mf(),
            Messages.mc(),
            Messages.mF(),
            Messages.md(),
            Messages.mg(),
            Messages.mI(),
            Messages.eg(),
            Messages.mU(),
            Messages.mH(),
            Messages.Mc(),
            Messages.mh(),
            Messages.mE(),
            Messages.mi(),
            Messages.MD()
        };

        /// <summary>
        /// Holds one class: its canonical Name, its display Label, and its Chain from Messages.Md()
        /// down to Name.
        /// </summary>
        public sealed class ClassEntry
        {
            public string Name { get; }

            public IReadOnlyList<string> Chain { get; }

            public string Label { get; }

            /// <summary>
            /// The params parameter lets a chain be passed as separate arguments. The table passes
            /// arrays directly, and each array is stored as Chain.
            /// </summary>
            public ClassEntry(string nom, string libelle, params string[] chaine)
            {
                Name = nom;
                Label = libelle;
                Chain = chaine;
            }
        }
    }
}
