using System;
using System.Collections.Generic;
using App.Commands;
using Messages = Resources.Messages;

namespace Reporting
{
    internal static class NameNormalizer
    {
    /// <summary>
    /// Keyed by the raw text with ordinal comparison, so differently cased inputs are cached
    /// separately.
    /// </summary>
    private static readonly Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly object cacheLock = new object();

        public static string Normalize(string texte)
        {
            // Null and empty input are never cached, and AreEquivalent treats them as equal.
            if (string.IsNullOrEmpty(texte))
                return Messages.a();
            string key = texte;
            lock (NameNormalizer.cacheLock)
            {
                string upperInvariant;
                if (NameNormalizer.cache.TryGetValue(key, out upperInvariant))
                    return upperInvariant;
                string str = TextNormalizer.Normalize2(key).ToUpperInvariant();
                // Past 200000 entries the whole cache is dropped rather than trimmed.
                if (NameNormalizer.cache.Count > 200000)
                    NameNormalizer.cache.Clear();
                NameNormalizer.cache[key] = str;
                return str;
            }
        }

        public static bool AreEquivalent(string first, string second) => string.Equals(NameNormalizer.Normalize(first), NameNormalizer.Normalize(second), StringComparison.Ordinal);
    }
}
