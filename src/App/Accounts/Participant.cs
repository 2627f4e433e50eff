#nullable enable
using Core;

namespace App.Accounts
{
    /// <summary>
    /// Group of a run record: domain, name, distinguished name, role and key. Written with the keys
    /// that ExecutionRecord.Load reads back.
    /// </summary>
    public sealed class Participant : Serializable2
    {
        private readonly string first;
        private readonly string second;
        private readonly string third;

        public Participant(string first, string second, string third, string? role, string? key)
        {
            this.first = first;
            this.second = second;
            this.third = third;
            this.Role = role;
            this.Key = key;
        }

        public string First() => this.first;

        public string Second() => this.second;

        public string Third() => this.third;

        public string? Role { get; }

        public string? Key { get; }

        /// <summary>Role and key are read back as null when absent, so they are written only when set.</summary>
        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.dX()).WriteString(this.First());
            writer.WriteName(Resources.Messages.hs()).WriteString(this.Second());
            writer.WriteName(Resources.Messages.Im()).WriteString(this.Third());
            if (this.Role != null)
            {
                writer.WriteName(Resources.Messages.PL()).WriteString(this.Role);
            }
            if (this.Key != null)
            {
                writer.WriteName(Resources.Messages.SQ()).WriteString(this.Key);
            }
            writer.EndContainer();
        }
    }
}
