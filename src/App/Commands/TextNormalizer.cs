using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace App.Commands
{
    public static class TextNormalizer
    {
        private static readonly Regex plainTextPattern = new Regex(Resources.Messages.aGI(), RegexOptions.CultureInvariant);
        private static readonly Regex diacriticPattern = new Regex(Resources.Messages.aGi(), RegexOptions.CultureInvariant);
        private static readonly Regex treeModePattern = new Regex(Resources.Messages.aGJ(), RegexOptions.CultureInvariant);
        private static readonly Regex otherModePattern;
        private static readonly Regex separatorPattern;
        private static readonly KeyValuePair<Regex, string>[] classRules;
        private static readonly Dictionary<string, string> classLabelCache;
        private static readonly object classLabelLock;

        private static KeyValuePair<Regex, string> CreateRule(string pattern, string label)
        {
            return new KeyValuePair<Regex, string>(new Regex(pattern, RegexOptions.CultureInvariant), label);
        }

        /// <summary>
        /// Null or empty input returns the default message text without further work.
        /// </summary>
        public static string Normalize2(string texte)
        {
            if (string.IsNullOrEmpty(texte))
            {
                return Resources.Messages.a();
            }
            string text = texte;
            // Mapped characters are replaced before decomposition because letters such as ß, æ, ø
            // and ł do not split into a base letter plus a mark under FormD. The IndexOfAny check
            // skips the builder when none are present.
            if (text.IndexOfAny(CharacterMaps.charKeys) >= 0)
            {
                // Some replacements are longer than one character, hence the extra capacity.
                StringBuilder builder = new StringBuilder(text.Length + 8);
                string source = text;
                for (int index = 0; index < source.Length; index++)
                {
                    char character = source[index];
                    string replacement;
                    if (CharacterMaps.charReplacements.TryGetValue(character, out replacement))
                    {
                        builder.Append(replacement);
                    }
                    else
                    {
                        builder.Append(character);
                    }
                }
                text = builder.ToString();
            }
            // Text that already matches the plain pattern is returned without the normalise, strip
            // and recompose pass.
            if (plainTextPattern.IsMatch(text))
            {
                return text;
            }
            // FormD separates base letters from combining marks so the pattern can remove the
            // marks; FormC recomposes what is left.
            string decomposed = text.Normalize(NormalizationForm.FormD);
            return diacriticPattern.Replace(decomposed, Resources.Messages.a()).Normalize(NormalizationForm.FormC);
        }

        public static string NormalizeWithMode(string texte, ViewMode mode)
        {
            string upper = Normalize2(texte).ToUpperInvariant();
            // Tree mode uses its own pattern; every other mode shares otherModePattern.
            if (mode != ViewMode.Tree)
            {
                return otherModePattern.Replace(upper, Resources.Messages.a());
            }
            return treeModePattern.Replace(upper, Resources.Messages.a());
        }

        public static string ExpandAbbreviations(string texte)
        {
            // Null input is replaced by the default text; the replacements run in order, so each
            // one sees the output of the previous ones.
            return (texte ?? Resources.Messages.a()).Replace(Resources.Messages.aGa(), Resources.Messages.q()).Replace(Resources.Messages.aGB(), Resources.Messages.s()).Replace(Resources.Messages.aGb(), Resources.Messages.aGC()).Replace(Resources.Messages.aGc(), Resources.Messages.r()).Replace(Resources.Messages.aGD(), Resources.Messages.t())
                .Replace(Resources.Messages.aGd(), Resources.Messages.aGE());
        }

        public static bool AreSameName(string first, string second)
        {
            // An empty normalised first name never matches anything, including another empty name.
            string normalized = NormalizeWithMode(first, ViewMode.Tree);
            if (normalized.Length == 0)
            {
                return false;
            }
            // Only the second name is also tried with abbreviations expanded, so swapping the
            // arguments can change the result.
            return string.Equals(normalized, NormalizeWithMode(second, ViewMode.Tree), StringComparison.Ordinal) || string.Equals(normalized, NormalizeWithMode(ExpandAbbreviations(second), ViewMode.Tree), StringComparison.Ordinal);
        }

        public static string GetClassLabel(string classe)
        {
            if (string.IsNullOrEmpty(classe))
            {
                return Resources.Messages.a();
            }
            string key = classe;
            object syncRoot = classLabelLock;
            // The lookup and the store use the lock, but the label is computed outside it, so two
            // threads may compute the same key at once; the result is the same and the last write
            // wins.
            lock (syncRoot)
            {
                if (classLabelCache.TryGetValue(key, out string cached))
                {
                    return cached;
                }
            }
            string cleaned = separatorPattern.Replace(Normalize2(key).ToUpperInvariant(), Resources.Messages.EF()).Trim();
            string label = Resources.Messages.a();
            // Rules are tried in array order and the first match decides, so a broader pattern
            // placed earlier hides later ones.
            foreach (KeyValuePair<Regex, string> rule in classRules)
            {
                Match match = rule.Key.Match(cleaned);
                if (!match.Success)
                {
                    continue;
                }
                string ruleLabel = rule.Value;
                // An empty rule label means the first captured group becomes the label.
                if (ruleLabel.Length == 0)
                {
                    label = match.Groups[1].Value;
                }
                else if (ruleLabel == Resources.Messages.XA())
                {
                    string level = match.Groups[1].Value;
                    if (level == Resources.Messages.QB())
                    {
                        label = Resources.Messages.aGe();
                    }
                    else if (level == Resources.Messages.rf())
                    {
                        label = Resources.Messages.aGF();
                    }
                    else
                    {
                        // A level outside the accepted values stops the search and leaves the
                        // default label, which is cached like any other result.
                        if (!(level == Resources.Messages.rF()) && !(level == Resources.Messages.aGf()) && !(level == Resources.Messages.aGG()) && !(level == Resources.Messages.aGg()))
                        {
                            break;
                        }
                        label = level + Resources.Messages.qZ();
                    }
                }
                else if ((ruleLabel == Resources.Messages.aGH() || ruleLabel == Resources.Messages.aGh()) && match.Groups.Count > 1 && match.Groups[1].Success)
                {
                    label = ruleLabel + match.Groups[1].Value;
                }
                else
                {
                    label = ruleLabel;
                }
                break;
            }
            syncRoot = classLabelLock;
            lock (syncRoot)
            {
                // The whole cache is dropped once it passes 20000 entries, which bounds memory at
                // the cost of recomputing labels.
                if (classLabelCache.Count > 20000)
                {
                    classLabelCache.Clear();
                }
                // Keys are the raw input compared ordinally, so inputs differing only in case or
                // spacing get separate entries.
                classLabelCache[key] = label;
            }
            return label;
        }

        static TextNormalizer()
        {
            otherModePattern = new Regex(Resources.Messages.aGj(), RegexOptions.CultureInvariant);
            separatorPattern = new Regex(Resources.Messages.RD(), RegexOptions.CultureInvariant);
            classRules = new KeyValuePair<Regex, string>[]
            {
                CreateRule(Resources.Messages.aGK(), Resources.Messages.a()), CreateRule(Resources.Messages.aGk(), Resources.Messages.aGF()), CreateRule(Resources.Messages.aGL(), Resources.Messages.aGe()), CreateRule(Resources.Messages.aGl(), Resources.Messages.aGM()), CreateRule(Resources.Messages.aGm(), Resources.Messages.aGN()), CreateRule(Resources.Messages.aGn(), Resources.Messages.aGO()), CreateRule(Resources.Messages.aGo(), Resources.Messages.aGP()), CreateRule(Resources.Messages.aGp(), Resources.Messages.aGQ()), CreateRule(Resources.Messages.aGq(), Resources.Messages.aGH()), CreateRule(Resources.Messages.aGR(), Resources.Messages.aGH()),
                CreateRule(Resources.Messages.aGr(), Resources.Messages.aGh()), CreateRule(Resources.Messages.aGS(), Resources.Messages.aGh()), CreateRule(Resources.Messages.aGs(), Resources.Messages.aGM()), CreateRule(Resources.Messages.aGT(), Resources.Messages.XA())
            };
            classLabelCache = new Dictionary<string, string>(StringComparer.Ordinal);
            classLabelLock = new object();
        }
    }
    public static class CharacterMaps
    {
        public static readonly IReadOnlyList<KeyValuePair<char, string>> characterPairs = new KeyValuePair<char, string>[]
        {
            Pair('ß', Resources.Messages.o()), Pair('ẞ', Resources.Messages.p()), Pair('æ', Resources.Messages.q()), Pair('Æ', Resources.Messages.r()), Pair('œ', Resources.Messages.s()), Pair('Œ', Resources.Messages.t()), Pair('ø', Resources.Messages.u()), Pair('Ø', Resources.Messages.v()), Pair('ł', Resources.Messages.w()), Pair('Ł', Resources.Messages.x()),
            Pair('ı', Resources.Messages.y()), Pair('đ', Resources.Messages.z()), Pair('Đ', Resources.Messages.aa()), Pair('ð', Resources.Messages.z()), Pair('Ð', Resources.Messages.aa()), Pair('þ', Resources.Messages.ac()), Pair('Þ', Resources.Messages.ad()), Pair('ŋ', Resources.Messages.ae()), Pair('Ŋ', Resources.Messages.af()), Pair('‐', Resources.Messages.hM()),
            Pair('‑', Resources.Messages.hM()), Pair('–', Resources.Messages.hM()), Pair('—', Resources.Messages.hM()), Pair('’', Resources.Messages.uu()), Pair('ʼ', Resources.Messages.uu()), Pair('‘', Resources.Messages.uu()), Pair('´', Resources.Messages.uu()), Pair('`', Resources.Messages.uu())
        };

        internal static readonly Dictionary<char, string> charReplacements = BuildReplacements();

        /// <summary>
        /// The initialisers run in textual order, so charReplacements must stay above charKeys;
        /// otherwise BuildKeys would read a null dictionary.
        /// </summary>
        internal static readonly char[] charKeys = BuildKeys();

        private static KeyValuePair<char, string> Pair(char character, string replacement)
        {
            return new KeyValuePair<char, string>(character, replacement);
        }

        private static Dictionary<char, string> BuildReplacements()
        {
            Dictionary<char, string> replacements = new Dictionary<char, string>();
            foreach (KeyValuePair<char, string> pair in characterPairs)
            {
                // The indexer is used, so a repeated character keeps its last replacement instead
                // of throwing.
                replacements[pair.Key] = pair.Value;
            }
            return replacements;
        }

        private static char[] BuildKeys()
        {
            char[] keys = new char[charReplacements.Count];
            charReplacements.Keys.CopyTo(keys, 0);
            return keys;
        }
    }
}
