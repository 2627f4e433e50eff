/*
 * Holds one answer record (a code, optional choices, a subject kind and a list of parties) and
 * moves it to and from the keyed format. Read builds it from a FieldReader, and Write emits the
 * same keys in name, tags, type and options order.
 */
#nullable enable
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Access;
using Core;

namespace App.Accounts
{
    public sealed class Answer : Serializable2
    {
        private readonly string code;
        /// <summary>
        /// Null means there was no tags key. Read leaves it null when the key is absent, and Write
        /// then omits the key, so absence survives a round trip.
        /// </summary>
        private readonly IReadOnlyList<string>? choices;
        private readonly DetailKind subject;
        private readonly IReadOnlyList<Party> parties;

        public string Code() => this.code;

        public IReadOnlyList<string>? Choices { get => this.choices; }

        public DetailKind Subject() => this.subject;

        public IReadOnlyList<Party> Parties() => this.parties;

        public Answer(string code, IReadOnlyList<string>? refs, DetailKind subject, IReadOnlyList<Party> parties)
        {
            this.code = code;
            this.choices = refs;
            this.subject = subject;
            this.parties = parties;
        }

        /// <summary>
        /// The subject is stored as a label and turned back into a DetailKind through
        /// LabelsForJ.FindCode. Parties are rebuilt one by one with Party.Read.
        /// </summary>
        public static Answer Read(FieldReader reader) => new Answer(reader.GetString(Resources.Messages.NameKey()), reader.Has(Resources.Messages.TagsKey()) ? reader.GetStringListOrNull(Resources.Messages.TagsKey()) : null, reader.GetItems(Resources.Messages.TypeKey(), new System.Func<string, DetailKind?>(EnumLabels.LabelsForJ.FindCode)), reader.GetItems(Resources.Messages.OptionsKey(), Party.Read));

        public void Write(JsonWriter writer, bool full)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.NameKey()).WriteString(this.Code());
            if (this.Choices != null)
                writer.WriteName(Resources.Messages.TagsKey()).Write(this.Choices);
            writer.WriteName(Resources.Messages.TypeKey()).WriteString(EnumLabels.GetLabel(this.Subject()));
            writer.WriteName(Resources.Messages.OptionsKey()).Write(this.Parties());
            writer.EndContainer();
        }
    }
}
