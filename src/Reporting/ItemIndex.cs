using System;
using System.Collections.Generic;
using System.Globalization;
using Messages = Resources.Messages;

namespace Reporting
{
    /// <summary>
    /// Cache en mémoire : stocke les éléments déjà chargés avec leurs relations.
    /// </summary>
    internal sealed class ItemIndex
    {
        #region Indexes

        /// <summary>
        /// ItemsById and InsertionOrder hold every registered item, including those for which
        /// IsDeleted is true. The other dictionaries are secondary indexes that map back to IdText,
        /// and AddToIndexes and RemoveFromIndexes must keep them in step. Key casing follows each
        /// comparer: ids, codes and link targets ignore case, the rest are ordinal.
        /// </summary>
        private readonly Dictionary<string, Binding> itemsById = new Dictionary<string, Binding>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, string> namesById = new Dictionary<string, string>(StringComparer.Ordinal);

        private readonly Dictionary<string, string> namesByAlias = new Dictionary<string, string>(StringComparer.Ordinal);

        private readonly Dictionary<string, string> namesByAlternate = new Dictionary<string, string>(StringComparer.Ordinal);

        private readonly Dictionary<string, string> namesByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by NormalizedParentDn. GetDescendants and GetItemsByKey look up an item's
        /// NormalizedDn here, so an item counts as a child of any item whose NormalizedDn equals
        /// its NormalizedParentDn.
        /// </summary>
        private readonly Dictionary<string, List<string>> namesByCategory = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        /// <summary>
        /// Reverse link index: maps a target id to the ids of items whose Links contains it.
        /// </summary>
        private readonly Dictionary<string, List<string>> namesByLink = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Identifiants dans l'ordre d'insertion.
        /// </summary>
        private readonly List<string> insertionOrder = new List<string>();

        #endregion

        public Dictionary<string, Binding> ItemsById => itemsById;

        public Dictionary<string, string> NamesById => namesById;

        public Dictionary<string, string> NamesByAlias => namesByAlias;

        public Dictionary<string, string> NamesByAlternate => namesByAlternate;

        public Dictionary<string, string> NamesByCode => namesByCode;

        public Dictionary<string, List<string>> NamesByCategory => namesByCategory;

        public Dictionary<string, List<string>> NamesByLink => namesByLink;

        public List<string> InsertionOrder => insertionOrder;

        /// <summary>
        /// The keys built here are rebuilt on removal. So NormalizedDn, the two attributes, Tag,
        /// NormalizedParentDn and Links must not change between AddToIndexes and RemoveFromIndexes;
        /// Rename goes through both for that reason.
        /// </summary>
        public void AddToIndexes(Binding element)
        {
            string identifiant = element.IdText;
            // GetByName normalises its argument before the lookup, so NormalizedDn only matches if
            // it is already in normalised form.
            NamesById[element.NormalizedDn] = identifiant;
            string alias = element.GetFirstString(Messages.Mc());
            if (!string.IsNullOrEmpty(alias))
            {
                NamesByAlias[NameNormalizer.Normalize(alias)] = identifiant;
            }
            string alternatif = element.GetFirstString(Messages.MD());
            if (!string.IsNullOrEmpty(alternatif))
            {
                NamesByAlternate[NameNormalizer.Normalize(alternatif)] = identifiant;
            }
            if (element.Tag != null)
            {
                NamesByCode[element.Tag] = identifiant;
            }
            List<string> membres;
            if (!NamesByCategory.TryGetValue(element.NormalizedParentDn, out membres)) {
                membres = new List<string>();
                NamesByCategory[element.NormalizedParentDn] = membres;
            }
            membres.Add(identifiant);
            if (element.Links != null) {
                foreach (string lien in element.Links) {
                    List<string> liens;
                    if (!NamesByLink.TryGetValue(lien, out liens)) {
                        liens = new List<string>();
                        NamesByLink[lien] = liens;
                    }
                    liens.Add(identifiant);
                }
            }
        }

        public void RemoveFromIndexes(Binding element)
        {
            string identifiant = element.IdText;
            string existant;
            // Each name or code key is cleared only if it still points to this id, so an item that
            // has since taken the same key keeps it. The comparison ignores case, like itemsById.
            if (NamesById.TryGetValue(element.NormalizedDn, out existant) && string.Equals(existant, identifiant, StringComparison.OrdinalIgnoreCase))
            {
                NamesById.Remove(element.NormalizedDn);
            }
            string alias = element.GetFirstString(Messages.Mc());
            List<string> membres;
            if (!string.IsNullOrEmpty(alias))
            {
                string cleAlias = NameNormalizer.Normalize(alias);
                if (NamesByAlias.TryGetValue(cleAlias, out existant) && string.Equals(existant, identifiant, StringComparison.OrdinalIgnoreCase))
                {
                    NamesByAlias.Remove(cleAlias);
                }
            }
            string alternatif = element.GetFirstString(Messages.MD());
            if (!string.IsNullOrEmpty(alternatif))
            {
                string cleAlternative = NameNormalizer.Normalize(alternatif);
                if (NamesByAlternate.TryGetValue(cleAlternative, out existant) && string.Equals(existant, identifiant, StringComparison.OrdinalIgnoreCase))
                {
                    NamesByAlternate.Remove(cleAlternative);
                }
            }
            if (element.Tag != null && NamesByCode.TryGetValue(element.Tag, out existant) && string.Equals(existant, identifiant, StringComparison.OrdinalIgnoreCase))
            {
                NamesByCode.Remove(element.Tag);
            }
            if (NamesByCategory.TryGetValue(element.NormalizedParentDn, out membres))
            {
                membres.Remove(identifiant);
            }
            if (element.Links != null)
            {
                foreach (string lien in element.Links)
                {
                    List<string> liens;
                    if (NamesByLink.TryGetValue(lien, out liens))
                    {
                        liens.Remove(identifiant);
                    }
                }
            }
        }

        /// <summary>
        /// Registering the same IdText again replaces the entry and appends the id to
        /// InsertionOrder once more. Items with IsDeleted true stay out of the secondary indexes.
        /// </summary>
        public void Register(Binding element)
        {
            ItemsById[element.IdText] = element;
            InsertionOrder.Add(element.IdText);
            if (!element.IsDeleted)
            {
                AddToIndexes(element);
            }
        }

        public Binding? GetById(Guid guid)
        {
            Binding result;
            // The Guid is formatted with Messages.aa() and matched ignoring case, so stored ids
            // must use that layout.
            if (!ItemsById.TryGetValue(guid.ToString(Messages.aa(), CultureInfo.InvariantCulture), out result) || result.IsDeleted)
            {
                return null;
            }
            return result;
        }

        public Binding? GetByName(string nom)
        {
            string identifiant;
            Binding element;
            if (NamesById.TryGetValue(NameNormalizer.Normalize(nom), out identifiant) && ItemsById.TryGetValue(identifiant, out element) && !element.IsDeleted)
            {
                return element;
            }
            return null;
        }

        public Binding? GetByAlias(string alias)
        {
            string identifiant;
            Binding element;
            if (NamesByAlias.TryGetValue(NameNormalizer.Normalize(alias), out identifiant) && ItemsById.TryGetValue(identifiant, out element) && !element.IsDeleted)
            {
                return element;
            }
            return null;
        }

        public Binding? GetByCode(string code)
        {
            string identifiant;
            Binding element;
            if (NamesByCode.TryGetValue(code, out identifiant) && ItemsById.TryGetValue(identifiant, out element) && !element.IsDeleted)
            {
                return element;
            }
            return null;
        }

        public IReadOnlyList<string> GetReferrerNames(Binding element)
        {
            List<string> list = new List<string>();
            List<string> referents;
            if (NamesByLink.TryGetValue(element.IdText, out referents)) {
                foreach (string referent in referents) {
                    Binding entree;
                    if (ItemsById.TryGetValue(referent, out entree) && !entree.IsDeleted)
                    {
                        list.Add(entree.DistinguishedName);
                    }
                }
            }
            return list;
        }

        public IReadOnlyList<string> GetLinkedNames(Binding element)
        {
            List<string> list = new List<string>();
            if (element.Links != null) {
                foreach (string lien in element.Links) {
                    Binding entree;
                    if (ItemsById.TryGetValue(lien, out entree) && !entree.IsDeleted)
                    {
                        list.Add(entree.DistinguishedName);
                    }
                }
            }
            return list;
        }

        public IReadOnlyList<Binding> GetItemsFor(Binding element)
        {
            return GetItemsByKey(element.NormalizedDn);
        }

        public IReadOnlyList<Binding> GetItemsByKey(string cle)
        {
            List<Binding> list = new List<Binding>();
            List<string> membres;
            if (NamesByCategory.TryGetValue(cle, out membres) && membres.Count > 0)
            {
                // Output follows InsertionOrder rather than the category list order. The set makes
                // each check constant time, but the scan covers every registered id.
                HashSet<string> hashSet = new HashSet<string>(membres, StringComparer.OrdinalIgnoreCase);
                foreach (string identifiant in InsertionOrder) {
                    Binding entree;
                    if (hashSet.Contains(identifiant) && ItemsById.TryGetValue(identifiant, out entree) && !entree.IsDeleted)
                    {
                        list.Add(entree);
                    }
                }
            }
            return list;
        }

        public IReadOnlyList<Binding> GetDescendants(Binding element)
        {
            List<Binding> list = new List<Binding>();
            Queue<string> queue = new Queue<string>();
            // Breadth-first from NormalizedDn: each child found has its own NormalizedDn queued to
            // reach its children in turn. Items with IsDeleted true are neither returned nor
            // expanded.
            queue.Enqueue(element.NormalizedDn);
            while (queue.Count > 0) {
                string key = queue.Dequeue();
                List<string> membres;
                if (!NamesByCategory.TryGetValue(key, out membres))
                    continue;
                foreach (string enfant in membres.ToArray()) {
                    Binding entree;
                    if (ItemsById.TryGetValue(enfant, out entree) && !entree.IsDeleted)
                    {
                        list.Add(entree);
                        queue.Enqueue(entree.NormalizedDn);
                    }
                }
            }
            return list;
        }

        public IEnumerable<Binding> EnumerateItems()
        {
            foreach (string identifiant in InsertionOrder) {
                Binding entree;
                if (ItemsById.TryGetValue(identifiant, out entree) && !entree.IsDeleted) {
                    yield return entree;
                }
            }
        }

        public void Rename(Binding element, string nouveauNom, Action<Binding> action)
        {
            // Collected before any index or name changes, so the walk still uses the current keys.
            IReadOnlyList<Binding> descendants = GetDescendants(element);
            string name = element.DistinguishedName;
            foreach (Binding descendant in descendants)
            {
                // Removal must happen while the old values are still in place; otherwise the
                // rebuilt keys would not match what is stored.
                RemoveFromIndexes(descendant);
            }
            RemoveFromIndexes(element);
            element.SetDistinguishedName(nouveauNom);
            AddToIndexes(element);
            action(element);
            foreach (Binding descendant in descendants)
            {
                // Assumes each descendant's DistinguishedName ends with the old DistinguishedName
                // of element and swaps only that tail. With old "P" and new "Q", "c1.P" keeps "c1."
                // and becomes "c1.Q".
                string text = descendant.DistinguishedName.Substring(0, descendant.DistinguishedName.Length - name.Length);
                descendant.SetDistinguishedName(text + nouveauNom);
                AddToIndexes(descendant);
                action(descendant);
            }
        }

        public void Delete(Binding element, Action<Binding> action)
        {
            // Referrers lose this id from their Links and are passed to action, then the reverse
            // entry for this id is dropped.
            List<string> referents;
            if (NamesByLink.TryGetValue(element.IdText, out referents))
            {
                foreach (string referent in referents.ToArray()) {
                    Binding entree;
                    if (ItemsById.TryGetValue(referent, out entree) && entree.Links != null)
                    {
                        entree.Links.Remove(element.IdText);
                        action(entree);
                    }
                }
                NamesByLink.Remove(element.IdText);
            }
            // Next, this item is taken out of the reverse lists of everything it links to.
            if (element.Links != null) {
                foreach (string lien in element.Links.ToArray()) {
                    List<string> liens;
                    if (NamesByLink.TryGetValue(lien, out liens))
                    {
                        liens.Remove(element.IdText);
                    }
                }
            }
            // The item stays in ItemsById and InsertionOrder; only the secondary indexes forget it
            // before IsDeleted = true and the final callback.
            RemoveFromIndexes(element);
            element.IsDeleted = true;
            action(element);
        }
    }
}
