using System;
using System.Collections;
using System.Collections.Generic;

namespace Core
{
    /// <summary>
    /// Objet JSON : noms et valeurs dans leur ordre d'insertion. Les valeurs sont des chaînes,
    /// des nombres, des booléens, null, des listes (IReadOnlyList&lt;object&gt;) ou des DataBag.
    /// </summary>
    public sealed class DataBag : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<string> keys = new List<string>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>Valeur d'un nom ; null s'il est absent. L'affectation garde la place d'un nom existant.</summary>
        public object this[string key]
        {
            get { return this.values.TryGetValue(key, out object value) ? value : null; }
            set
            {
                if (!this.values.ContainsKey(key))
                {
                    this.keys.Add(key);
                }
                this.values[key] = value;
            }
        }

        public object Get(string key, object defaultValue)
        {
            return this.values.TryGetValue(key, out object value) ? value : defaultValue;
        }

        /// <summary>La chaîne d'un nom ; null s'il est absent ou d'un autre type.</summary>
        public string GetString(string key)
        {
            return this.Get(key, null) as string;
        }

        public DataBag GetBag(string key)
        {
            return this.Get(key, null) as DataBag;
        }

        /// <summary>La liste d'un nom ; vide s'il est absent ou d'un autre type.</summary>
        public IReadOnlyList<object> GetList(string key)
        {
            return this.Get(key, null) as IReadOnlyList<object> ?? Array.Empty<object>();
        }

        /// <summary>Les chaînes d'une liste ; vide si le nom n'est pas une liste. Les éléments d'un autre type sont ignorés.</summary>
        public IReadOnlyList<string> GetStrings(string key)
        {
            IReadOnlyList<object> list = this.GetList(key);
            List<string> result = new List<string>(list.Count);
            foreach (object item in list)
            {
                if (item is string text)
                {
                    result.Add(text);
                }
            }
            return result;
        }

        public bool GetBool(string key, bool defaultValue)
        {
            return this.Get(key, null) is bool value ? value : defaultValue;
        }

        /// <summary>Un entier ; un long hors de la plage d'Int32 ou une autre valeur donne la valeur par défaut.</summary>
        public int GetInt(string key, int defaultValue)
        {
            object value = this.Get(key, null);
            if (value is int number)
            {
                return number;
            }
            if (value is long longNumber && longNumber >= int.MinValue && longNumber <= int.MaxValue)
            {
                return (int)longNumber;
            }
            return defaultValue;
        }

        public bool Contains(string key)
        {
            return this.values.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            this.keys.Remove(key);
            return this.values.Remove(key);
        }

        /// <summary>Copie des noms et valeurs ; les objets et listes imbriqués sont partagés.</summary>
        public DataBag Clone()
        {
            DataBag copy = new DataBag();
            foreach (KeyValuePair<string, object> entry in this)
            {
                copy[entry.Key] = entry.Value;
            }
            return copy;
        }

        public IReadOnlyList<string> Keys()
        {
            return this.keys.ToArray();
        }

        public int Count()
        {
            return this.keys.Count;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            foreach (string key in this.keys.ToArray())
            {
                yield return new KeyValuePair<string, object>(key, this.values[key]);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
