/*
 * Represents a question with a subject kind, text, parties, a required flag, an optional response
 * and optional tags, and converts it to and from the keyed format. WithResponse is the only shown
 * way to change the response: it builds a new Question that carries every other field unchanged,
 * so instances stay immutable.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Access;
using Core;

namespace App.Accounts
{
    public sealed class Question : Serializable2
    {
        private readonly DetailKind subject;
        private readonly string text;
        private readonly IReadOnlyList<Party> parties;
        private readonly bool isRequired;
        private readonly string? response;
        private readonly IReadOnlyList<string>? tags;

        public DetailKind Subject() => this.subject;

        public string Text() => this.text;

        public IReadOnlyList<Party> Parties() => this.parties;

        public bool IsRequired() => this.isRequired;

        public string? Response { get => this.response; }

        public IReadOnlyList<string>? Tags { get => this.tags; }

        /// <summary>
        /// The refs parameter fills Tags and defaults to null, so callers may leave tags out.
        /// </summary>
        public Question(DetailKind subject, string text, IReadOnlyList<Party> parties, bool isRequired, string? reponse, IReadOnlyList<string>? refs = null)
        {
            this.subject = subject;
            this.text = text;
            this.parties = parties;
            this.isRequired = isRequired;
            this.response = reponse;
            this.tags = refs;
        }

        public Question WithResponse(string? reponse) => new Question(this.Subject(), this.Text(), this.Parties(), this.IsRequired(), reponse, this.Tags);

        /// <summary>
        /// Response is read with GetStringOrNull. Tags are read only when their key is present and
        /// otherwise stay null.
        /// </summary>
        public static Question Read(FieldReader reader) => new Question(reader.GetItems(Resources.Messages.TypeKey(), new Func<string, DetailKind?>(EnumLabels.LabelsForJ.FindCode)), reader.GetString(Resources.Messages.TextKey()), reader.GetItems(Resources.Messages.OptionsKey(), Party.Read), reader.GetBool(Resources.Messages.RequiredKey()), reader.GetStringOrNull(Resources.Messages.ResponseKey()), reader.Has(Resources.Messages.TagsKey()) ? reader.GetStringListOrNull(Resources.Messages.TagsKey()) : null);

        public void Write(JsonWriter writer, bool full)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.TypeKey()).WriteString(EnumLabels.GetLabel(this.Subject()));
            writer.WriteName(Resources.Messages.TextKey()).WriteString(this.Text());
            writer.WriteName(Resources.Messages.OptionsKey()).Write(this.Parties());
            writer.WriteName(Resources.Messages.RequiredKey()).Write(this.IsRequired());
            // The response key is written even when Response is null, whereas the tags below are
            // skipped when null. Read accepts both forms.
            writer.WriteName(Resources.Messages.ResponseKey()).WriteString(this.Response);
            if (this.Tags != null)
                writer.WriteName(Resources.Messages.TagsKey()).Write(this.Tags);
            writer.EndContainer();
        }
    }
}
