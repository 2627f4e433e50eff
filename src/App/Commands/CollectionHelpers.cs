using System;
using System.Collections.Generic;
using System.Globalization;

namespace App.Commands
{
    public static class CollectionHelpers
    {
        public static HashSet<string> CreateIgnoreCaseSet()
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a new array of items ordered by their matching key; items and keys must have the
        /// same count or ArgumentException is thrown.
        /// </summary>
        public static T[] SortByKeys<T>(IReadOnlyList<T> items, IReadOnlyList<string> cles)
        {
            if (items.Count != cles.Count)
            {
                throw new ArgumentException(Resources.Messages.aGt());
            }
            int count = items.Count;
            string[] sortKeys = new string[count];
            T[] sorted = new T[count];
            for (int index = 0; index < count; index++)
            {
                // Appending the index makes every sort key distinct, so entries with equal keys
                // are ordered by their index text rather than by Array.Sort, which is not stable.
                sortKeys[index] = cles[index] + Resources.Messages.aGU() + index.ToString(Resources.Messages.po(), CultureInfo.InvariantCulture);
                sorted[index] = items[index];
            }
            // Sorts sortKeys and reorders sorted in step with it, so each item follows its own
            // key.
            Array.Sort(sortKeys, sorted, StringComparer.Ordinal);
            return sorted;
        }

        public static string[] SortStrings(IEnumerable<string> values)
        {
            string[] sorted = new List<string>(values).ToArray();
            Array.Sort(sorted, StringComparer.Ordinal);
            return sorted;
        }
    }
}
