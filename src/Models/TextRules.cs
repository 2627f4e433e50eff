/*
 * An immutable set of text-matching rules, made of a case flag plus required and excluded word
 * lists, serialized as one JSON object with three named members.
 */
using Core;
using Resources;
using Messages = Resources.Messages;
namespace Models
{
    public sealed class TextRules : Serializable2
    {
        private readonly bool ignoreCase;
        private readonly System.Collections.Generic.IReadOnlyList<string> requiredWords;
        private readonly System.Collections.Generic.IReadOnlyList<string> excludedWords;

        public bool IgnoreCase
        {
            get { return ignoreCase; }
        }

        public System.Collections.Generic.IReadOnlyList<string> RequiredWords
        {
            get { return requiredWords; }
        }

        public System.Collections.Generic.IReadOnlyList<string> ExcludedWords
        {
            get { return excludedWords; }
        }

        public TextRules(bool ignoreCase, System.Collections.Generic.IReadOnlyList<string> requiredWords, System.Collections.Generic.IReadOnlyList<string> excludedWords)
        {
            // The lists are stored by reference without null checks, so later changes the caller
            // makes to them show through the properties and Write.
            this.ignoreCase = ignoreCase;
            this.requiredWords = requiredWords;
            this.excludedWords = excludedWords;
        }

        public void Write(JsonWriter writer, bool omitSensitive)
        {
            // Member names come from resource texts, written in the order flag, required words,
            // excluded words.
            writer.BeginObject();
            writer.WriteName(Messages.Uj()).Write(IgnoreCase);
            writer.WriteName(Messages.JJ()).Write(RequiredWords);
            writer.WriteName(Messages.GA()).Write(ExcludedWords);
            writer.EndContainer();
        }
    }
}
