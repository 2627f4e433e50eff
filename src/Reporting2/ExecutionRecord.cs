/*
 * Stores and restores the execution record kept beside a submission for resuming. Load reads a
 * DataBag into an immutable ExecutionRecord, and Write emits the same keys in a fixed order, so a
 * written record can be loaded again. Participants are kept as an ordered key/value list rather
 * than a dictionary.
 */
namespace Reporting2
{
    /// <summary>
    /// Enregistrement d'exécution persisté avec la soumission pour la reprise.
    /// </summary>
    public sealed class ExecutionRecord : global::Core.Serializable2
    {
        private readonly int count;
        /// <summary>Compteur enregistré (1 par défaut).</summary>
        public int Count()
        {
            return count;
        }

        private readonly System.Nullable<System.DateTimeOffset> timestamp;
        /// <summary>Horodatage enregistré (null si absent).</summary>
        public System.Nullable<System.DateTimeOffset> Timestamp()
        {
            return timestamp;
        }

        private readonly string nom;
        public string Nom()
        {
            return nom;
        }

        private readonly string owner;
        public string Owner()
        {
            return this.owner;
        }

        private readonly string note;
        public string Note()
        {
            return note;
        }

        /// <summary>
        /// Holds the pairs in the order Load enumerated them; Write emits them in this same order.
        /// </summary>
        private readonly System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, global::App.Accounts.Participant>> groups;
        /// <summary>
        /// Participants par clé, dans l'ordre de lecture.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, global::App.Accounts.Participant>> Groups
        {
            get
            {
                return groups;
            }
        }
        public ExecutionRecord(
            int count,
            System.Nullable<System.DateTimeOffset> timestamp,
            string nom,
            string owner,
            string note,
            System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<string, global::App.Accounts.Participant>> groupes)
        
        {
            this.count = count;
            this.timestamp = timestamp;
            this.nom = nom;
            this.owner = owner;
            this.note = note;
            this.groups = groupes;
        }

        /// <summary>Lit l'enregistrement d'exécution depuis son document.</summary>
        /// <param name="bag">Document source.</param>
        /// <returns>L'enregistrement lu.</returns>
        public static ExecutionRecord Load(global::Core.DataBag bag)
        {
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, global::App.Accounts.Participant>> groupList = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, global::App.Accounts.Participant>>();
            // A missing or non-bag entries value leaves the list empty; entries whose value is not
            // a bag are skipped.
            global::Core.DataBag entries = bag.Get(Resources.Messages.eW(), null) as global::Core.DataBag;
            if (entries is not null)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, object> entry in entries)
                {
                    global::Core.DataBag fields = entry.Value as global::Core.DataBag;
                    if (fields is not null)
                    {
                        // The first three participant values fall back through ReadString; the
                        // last two stay null when missing.
                        groupList.Add(new System.Collections.Generic.KeyValuePair<string, global::App.Accounts.Participant>(entry.Key, new global::App.Accounts.Participant(
                            ReadString(fields, Resources.Messages.dX()), ReadString(fields, Resources.Messages.hs()), ReadString(fields, Resources.Messages.Im()),
                            fields.GetString(Resources.Messages.PL()), fields.GetString(Resources.Messages.SQ()))));
                    }
                }
            }

            // Count defaults to 1 when absent. A missing or unparsable timestamp becomes null
            // rather than raising an error.
            return new ExecutionRecord(bag.GetInt(Resources.Messages.eU(), 1), global::Core.DateTimeFormatting.TryParseDateTimeOffset(bag.GetString(Resources.Messages.eY())),
                ExecutionRecord.ReadString(bag, Resources.Messages.fD()), ExecutionRecord.ReadString(bag, Resources.Messages.fd()), ExecutionRecord.ReadString(bag, Resources.Messages.fE()), groupList);
        }

        private static string ReadString(global::Core.DataBag bag, string key)
        {
            // A missing key yields the fallback value, never null.
            return bag.GetString(key) ?? Resources.Messages.a();
        }

        /// <summary>
        /// Écrit l'enregistrement d'exécution dans le document JSON.
        /// </summary>
        public void Write(global::Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.eU()).Write(this.Count());
            writer.WriteName(Resources.Messages.eY()).Write(this.Timestamp());
            writer.WriteName(Resources.Messages.fD()).WriteString(this.Nom());
            writer.WriteName(Resources.Messages.fd()).WriteString(this.Owner());
            writer.WriteName(Resources.Messages.fE()).WriteString(this.Note());
            // Participants are written as a nested object named by each pair's key. The first
            // EndContainer closes that object and the second closes the record.
            writer.WriteName(Resources.Messages.eW()).BeginObject();
            foreach (System.Collections.Generic.KeyValuePair<string, global::App.Accounts.Participant> group in this.Groups)
            {
                writer.WriteName(group.Key).Write(group.Value);
            }

            writer.EndContainer();
            writer.EndContainer();
        }
    }
}
