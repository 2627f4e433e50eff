/*
 * Holds a party's name and role, each a required string, and reads or writes them as a two-key
 * object. Answer and Question read their lists of parties through Party.Read.
 */
#nullable enable
using System.Diagnostics.CodeAnalysis;
using Access;
using Core;

namespace App.Accounts
{
    public sealed class Party : Serializable2
    {
        private readonly string name;
        private readonly string role;

        public string Name() => this.name;

        public string Role() => this.role;

        public Party(string name, string role)
        {
            this.name = name;
            this.role = role;
        }

        /// <summary>
        /// Uses the party-name key rather than the generic name key, so Party objects are keyed
        /// differently from Answer and Link.
        /// </summary>
        public static Party Read(FieldReader reader) => new Party(reader.GetString(Resources.Messages.PartyNameKey()), reader.GetString(Resources.Messages.RoleKey()));

        public void Write(JsonWriter writer, bool full)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.PartyNameKey()).WriteString(this.Name());
            writer.WriteName(Resources.Messages.RoleKey()).WriteString(this.Role());
            writer.EndContainer();
        }
    }
}
