using System;
using System.Collections.Generic;

namespace Core
{
    /// <summary>Listes de valeurs rangées par clé.</summary>
    public sealed class KeyedLists
    {
        private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> lists;

        public KeyedLists(IReadOnlyDictionary<string, IReadOnlyList<string>> lists)
        {
            this.lists = lists;
        }

        /// <summary>Les valeurs d'une clé ; aucune si la clé est absente.</summary>
        public IReadOnlyList<string> ValuesFor(string key)
        {
            return this.lists.TryGetValue(key, out IReadOnlyList<string> values) ? values : Array.Empty<string>();
        }
    }

    /// <summary>Deux listes de mots.</summary>
    public sealed class ListPair
    {
        public ListPair(IReadOnlyList<string> firstList, IReadOnlyList<string> secondList)
        {
            this.FirstList = firstList;
            this.SecondList = secondList;
        }

        public IReadOnlyList<string> FirstList { get; }

        public IReadOnlyList<string> SecondList { get; }
    }

    /// <summary>Ensemble de mots, comparés à l'identique.</summary>
    public sealed class StringSet
    {
        public StringSet(IEnumerable<string> values)
        {
            this.Values = new HashSet<string>(values, StringComparer.Ordinal);
        }

        public HashSet<string> Values { get; }
    }
}
