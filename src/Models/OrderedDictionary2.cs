/*
 * A read-only, string-keyed map of Advisory values that remembers insertion order. keyOrder drives
 * Keys, Values, enumeration and JSON output, while the ordinal dictionary serves lookups. Only the
 * internal SetEntry adds or replaces entries.
 */
using Core;
namespace Models
{
    public sealed class OrderedDictionary2 : System.Collections.Generic.IReadOnlyDictionary<string, Advisory>, Serializable2
    {
        private readonly System.Collections.Generic.Dictionary<string, Advisory> entries = new System.Collections.Generic.Dictionary<string, Advisory>(System.StringComparer.Ordinal);
        private readonly System.Collections.Generic.List<string> keyOrder = new System.Collections.Generic.List<string>();

        /// <summary>
        /// A new key is appended to keyOrder; an existing key keeps its position and only its value
        /// is replaced, so no key is ever listed twice.
        /// </summary>
        internal void SetEntry(string key, Advisory value)
        {
            if (!entries.ContainsKey(key))
            {
                keyOrder.Add(key);
            }
            entries[key] = value;
        }

        public System.Collections.Generic.IReadOnlyList<string> KeyList
        {
            get { return keyOrder; }
        }

        public Advisory this[string key]
        {
            // An absent key throws KeyNotFoundException from the inner dictionary.
            get { return entries[key]; }
        }

        public System.Collections.Generic.IEnumerable<string> Keys
        {
            get { return keyOrder; }
        }

        public System.Collections.Generic.IEnumerable<Advisory> Values
        {
            get
            {
                foreach (string key in keyOrder)
                {
                    yield return entries[key];
                }
            }
        }

        /// <summary>
        /// Count comes from keyOrder, which holds exactly one entry per dictionary key.
        /// </summary>
        public int Count
        {
            get { return keyOrder.Count; }
        }

        public bool ContainsKey(string key)
        {
            return entries.ContainsKey(key);
        }

        public bool TryGetValue(string key, out Advisory value)
        {
            return entries.TryGetValue(key, out value);
        }

        public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, Advisory>> GetEnumerator()
        {
            foreach (string key in keyOrder)
            {
                yield return new System.Collections.Generic.KeyValuePair<string, Advisory>(key, entries[key]);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Writes one JSON object whose members follow insertion order, passing each value to the
        /// writer's Write.
        /// </summary>
        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            foreach (string key in keyOrder)
            {
                writer.WriteName(key).Write(entries[key]);
            }
            writer.EndContainer();
        }
    }
}
