/*
 * Pairs a batch name with a list of Guids, and reads or writes both under the batch-name and
 * identifiers keys.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Core;

namespace App.Accounts
{
    public sealed class Batch : Serializable2
    {
        private readonly string name;
        private readonly IReadOnlyList<Guid> identifiers;

        public string Name() => this.name;

        public IReadOnlyList<Guid> Identifiers() => this.identifiers;

        public Batch(string name, IReadOnlyList<Guid> identifiers)
        {
            this.name = name;
            this.identifiers = identifiers;
        }

        /// <summary>
        /// The identifiers come from GetGuidList as one list, and Write emits that list under the
        /// same key, so Read and Write agree on field names.
        /// </summary>
        public static Batch Read(FieldReader reader) => new Batch(reader.GetString(Resources.Messages.BatchNameKey()), reader.GetGuidList(Resources.Messages.IdentifiersKey()));

        public void Write(JsonWriter writer, bool full)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.BatchNameKey()).WriteString(this.Name());
            writer.WriteName(Resources.Messages.IdentifiersKey()).Write(this.Identifiers());
            writer.EndContainer();
        }
    }
}
