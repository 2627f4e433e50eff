/*
 * Holds a label, a date and a count read from one row of a server result. It is built only through
 * FromRecord and is read-only afterwards.
 */
using System.Text;
using Core;
using Messages = global::Resources.Messages;

namespace Annotations
{
    /// <summary>
    /// Entrée lue dans un résultat du serveur.
    /// </summary>
    public sealed class DirectoryEntry
    {
        private readonly string label;

        private readonly string date;

        private readonly int count;

        public string GetLabel()
        {
            return label;
        }

        public string Date
        {
            get { return date; }
        }

        public int GetCount()
        {
            return count;
        }

        private DirectoryEntry(string label, string date, int count)
        {
            this.label = label;
            this.date = date;
            this.count = count;
        }

        /// <param name="record">
        /// Ligne de la table d'un résultat de serveur.
        /// </param>
        public static DirectoryEntry FromRecord(DataBag record)
        {
            // Only the label has a fallback when GetString gives null, so Date can be null. The
            // count comes from GetInt, which is given 0 as its second argument.
            return new DirectoryEntry(record.GetString(Messages.ES()) ?? Messages.a(), record.GetString(Messages.fF()), record.GetInt(Messages.Fc(), 0));
        }
    }
}
