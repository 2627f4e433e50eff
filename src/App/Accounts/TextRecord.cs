#nullable enable
using Core;

namespace App.Accounts
{
    /// <summary>
    /// An account listed by a plan: login, distinguished name and display name. Read and Write use
    /// the same keys.
    /// </summary>
    public sealed class TextRecord : Serializable2
    {
        private readonly string samAccountName;
        private readonly string distinguishedName;
        private readonly string displayName;

        public TextRecord(string samAccountName, string distinguishedName, string displayName)
        {
            this.samAccountName = samAccountName;
            this.distinguishedName = distinguishedName;
            this.displayName = displayName;
        }

        public static TextRecord Read(FieldReader reader) => new TextRecord(
            reader.GetString(Resources.Messages.TextRecordLoginKey()),
            reader.GetString(Resources.Messages.TextRecordDnKey()),
            reader.GetString(Resources.Messages.TextRecordDisplayNameKey()));

        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.TextRecordLoginKey()).WriteString(this.samAccountName);
            writer.WriteName(Resources.Messages.TextRecordDnKey()).WriteString(this.distinguishedName);
            writer.WriteName(Resources.Messages.TextRecordDisplayNameKey()).WriteString(this.displayName);
            writer.EndContainer();
        }
    }
}
