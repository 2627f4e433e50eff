/*
 * Holds a target, a Guid and a note, and reads or writes them as a three-key object.
 */
#nullable enable
using System;
using System.Diagnostics.CodeAnalysis;
using Core;

namespace App.Accounts
{
    public sealed class Link : Serializable2
    {
        private readonly string target;
        private readonly Guid identifier;
        private readonly string note;

        public string Target() => this.target;

        public Guid Identifier() => this.identifier;

        public string Note() => this.note;

        public Link(string target, Guid identifier, string note)
        {
            this.target = target;
            this.identifier = identifier;
            this.note = note;
        }

        /// <summary>
        /// The target is stored under the generic name key rather than a link-specific one, the
        /// same key Answer and Attachment use for their names. The note is required and read with
        /// GetString, not with a null-tolerant getter.
        /// </summary>
        public static Link Read(FieldReader reader) => new Link(reader.GetString(Resources.Messages.NameKey()), reader.GetGuid(Resources.Messages.IdKey()), reader.GetString(Resources.Messages.NoteKey()));

        public void Write(JsonWriter writer, bool full)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.NameKey()).WriteString(this.Target());
            writer.WriteName(Resources.Messages.IdKey()).Write(this.Identifier());
            writer.WriteName(Resources.Messages.NoteKey()).WriteString(this.Note());
            writer.EndContainer();
        }
    }
}
