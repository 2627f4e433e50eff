/*
 * Builds header lookup tables from a KeyedLists instance and hands out one shared instance per
 * lists object. The constructor reads the lists once. Values under each key of
 * ImportHelpers.ExtendedHeaders feed the header-to-column map, the header-to-position map and the
 * alias pairs. The Rg list feeds the known and required headers, and the wl list feeds the
 * selected headers; allHeaders gathers all of them. GetInstance caches the last instance it built,
 * under a lock, and returns it again while the same lists object is passed.
 */
#nullable enable

namespace App.Columns
{
    /// <summary>
    /// Index des en-têtes reconnus, construit une fois par source de listes et
    /// conservé tant que la même source est demandée.
    /// </summary>
    internal sealed class HeaderIndex
    {
        /// <summary>
        /// GetInstance compares this by reference. Both static fields are read and written only
        /// inside the lock on sync, so they stay consistent as a pair.
        /// </summary>
        private static global::Core.KeyedLists? cachedLists;

        private static HeaderIndex? cachedInstance;

        private readonly global::System.Collections.Generic.Dictionary<string, string> columnByHeader = new global::System.Collections.Generic.Dictionary<string, string>(global::System.StringComparer.Ordinal);

        /// <summary>
        /// Returns the live dictionary, not a copy. Because the instance is shared, a change made
        /// by one caller is seen by every later caller that passes the same lists.
        /// </summary>
        public global::System.Collections.Generic.Dictionary<string, string> GetColumnByHeader()
        {
            return columnByHeader;
        }

        private readonly global::System.Collections.Generic.Dictionary<string, int> indexByHeader = new global::System.Collections.Generic.Dictionary<string, int>(global::System.StringComparer.Ordinal);

        public global::System.Collections.Generic.Dictionary<string, int> GetIndexByHeader()
        {
            return indexByHeader;
        }

        private readonly global::System.Collections.Generic.HashSet<string> knownHeaders = global::App.Commands.CollectionHelpers.CreateIgnoreCaseSet();

        public global::System.Collections.Generic.HashSet<string> GetKnownHeaders()
        {
            return knownHeaders;
        }

        /// <summary>
        /// Gets one pair for each occurrence of a value longer than three characters, so a value
        /// listed under several keys can appear more than once.
        /// </summary>
        private readonly global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, string>> aliasPairs = new global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, string>>();

        public global::System.Collections.Generic.List<global::System.Collections.Generic.KeyValuePair<string, string>> AliasPairs
        {
            get {
                return aliasPairs;
            }
        }

        private readonly global::System.Collections.Generic.List<string> requiredHeaders = new global::System.Collections.Generic.List<string>();

        public global::System.Collections.Generic.List<string> GetRequiredHeaders()
        {
            return requiredHeaders;
        }

        private readonly global::System.Collections.Generic.HashSet<string> selectedHeaders = global::App.Commands.CollectionHelpers.CreateIgnoreCaseSet();

        public global::System.Collections.Generic.HashSet<string> GetSelectedHeaders()
        {
            return selectedHeaders;
        }

        private readonly global::System.Collections.Generic.HashSet<string> allHeaders = global::App.Commands.CollectionHelpers.CreateIgnoreCaseSet();

        public global::System.Collections.Generic.HashSet<string> GetAllHeaders()
        {
            return allHeaders;
        }

        private static readonly object sync = new object();

        private HeaderIndex(global::Core.KeyedLists lists)
        {
            // The key from Messages.wl() is appended so that its values also reach allHeaders. The
            // check below keeps those values out of the two maps and the alias pairs.
            System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>(global::App.Columns.ImportHelpers.ExtendedHeaders);
            keys.Add(global::Resources.Messages.wl());
            foreach (string key in keys) {
                int position = 0;
                foreach (string value in lists.ValuesFor(key)) {
                    GetAllHeaders().Add(value);
                    if (!global::System.String.Equals(key, global::Resources.Messages.wl(), global::System.StringComparison.Ordinal)) {
                        // The first occurrence wins: a value listed under two keys maps to the key
                        // that comes first in the list. Position counts every value of the key,
                        // repeats included. For example, values x, y, x under one key give x→0 and
                        // y→1, and the second x is skipped.
                        if (!GetColumnByHeader().ContainsKey(value)) {
                            GetColumnByHeader()[value] = key;
                            GetIndexByHeader()[value] = position;
                        }
                        position++;
                        if (value.Length > 3) {
                            AliasPairs.Add(new System.Collections.Generic.KeyValuePair<string, string>(value, key));
                        }
                    }
                }
            }
            foreach (string header in lists.ValuesFor(global::Resources.Messages.Rg())) {
                GetKnownHeaders().Add(header);
                GetAllHeaders().Add(header);
                // Headers of three characters or fewer are known but never required.
                if (header.Length > 3) {
                    GetRequiredHeaders().Add(header);
                }
            }
            foreach (string header in lists.ValuesFor(global::Resources.Messages.wl())) {
                GetSelectedHeaders().Add(header);
            }
        }

        public static global::App.Columns.HeaderIndex GetInstance(global::Core.KeyedLists lists)
        {
            if (lists is null) {
                throw new global::System.ArgumentNullException(global::Resources.Messages.dT());
            }
            lock (sync) {
                // Only one lists object is remembered. Passing a different instance, even one with
                // equal content, rebuilds the index and replaces the cache.
                if (cachedInstance is not null && (object?)cachedLists == (object)lists) {
                    return cachedInstance;
                }
                cachedInstance = new global::App.Columns.HeaderIndex(lists);
                cachedLists = lists;
                return cachedInstance;
            }
        }
    }
}
