/*
 * Describes an attachment by name, Guid and two marker enums, and converts it between a
 * FieldReader and a JsonWriter using the same four keys.
 */
#nullable enable
using System;
using System.Diagnostics.CodeAnalysis;
using Access;
using Core;

namespace App.Accounts
{
    public sealed class Attachment : Serializable2
    {
        private readonly string name;
        private readonly Guid identifier;
        private readonly StartMarker format;
        private readonly EndMarker mode;

        public string Name() => this.name;

        public Guid Identifier() => this.identifier;

        public StartMarker Format() => this.format;

        public EndMarker Mode() => this.mode;

        public Attachment(string name, Guid identifier, StartMarker format, EndMarker mode)
        {
            this.name = name;
            this.identifier = identifier;
            this.format = format;
            this.mode = mode;
        }

        /// <summary>
        /// Format and mode arrive as labels: LabelsForLowerW.FindCode maps the format label to a
        /// StartMarker, and LabelsForX.FindCode maps the mode label to an EndMarker.
        /// </summary>
        public static Attachment Read(FieldReader reader) => new Attachment(reader.GetString(Resources.Messages.NameKey()), reader.GetGuid(Resources.Messages.IdKey()), reader.GetItems(Resources.Messages.FormatKey(), new Func<string, StartMarker?>(EnumLabels.LabelsForLowerW.FindCode)), reader.GetItems(Resources.Messages.ModeKey(), new Func<string, EndMarker?>(EnumLabels.LabelsForX.FindCode)));

        public void Write(JsonWriter writer, bool full)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.NameKey()).WriteString(this.Name());
            writer.WriteName(Resources.Messages.IdKey()).Write(this.Identifier());
            // Both enums are written as their labels via EnumLabels.GetLabel, which is the form
            // Read maps back through FindCode.
            writer.WriteName(Resources.Messages.FormatKey()).WriteString(EnumLabels.GetLabel(this.Format()));
            writer.WriteName(Resources.Messages.ModeKey()).WriteString(EnumLabels.GetLabel(this.Mode()));
            writer.EndContainer();
        }
    }
}
