/*
 * Holds a label, a Guid and a note, and converts them between a FieldReader and a JsonWriter.
 */
#nullable enable
using System;
using System.Diagnostics.CodeAnalysis;
using Core;

namespace App.Accounts
{
    public sealed class Reference : Serializable2
    {
        private readonly string label;
        private readonly Guid identifier;
        private readonly string note;

        public string Label() => this.label;

        public Guid Identifier() => this.identifier;

        public string Note() => this.note;

        public Reference(string label, Guid identifier, string note)
        {
            this.label = label;
            this.identifier = identifier;
            this.note = note;
        }

        /// <summary>
        /// Label and Guid use reference-specific keys, while the note shares NoteKey with Link. The
        /// two types therefore differ on the wire only in their label and id keys.
        /// </summary>
        public static Reference Read(FieldReader reader) => new Reference(reader.GetString(Resources.Messages.ReferenceLabelKey()), reader.GetGuid(Resources.Messages.ReferenceIdKey()), reader.GetString(Resources.Messages.NoteKey()));

        public void Write(JsonWriter writer, bool full)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.ReferenceLabelKey()).WriteString(this.Label());
            // The Guid goes to the writer's Guid overload, matching Read's GetGuid.
            writer.WriteName(Resources.Messages.ReferenceIdKey()).Write(this.Identifier());
            writer.WriteName(Resources.Messages.NoteKey()).WriteString(this.Note());
            writer.EndContainer();
        }
    }
}
