/*
 * Holds optional character permissions and forbidden word and character lists, reading them from a
 * FieldReader and writing them back as one JSON object.
 */
using System.Collections.Generic;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace Models;

public sealed class CharacterRules : Serializable2
{
    /// <summary>
    /// Shared instance with both flags unset and both lists empty, used when a profile carries no
    /// inherited rules.
    /// </summary>
    public static readonly CharacterRules Empty = new CharacterRules(null, null, new string[0], new string[0]);

    public CharacterRules(bool? allowSpaces, bool? allowUnicode, IReadOnlyList<string> forbiddenWords, IReadOnlyList<string> forbiddenCharacters)
    {
        AllowSpaces = allowSpaces;
        AllowUnicode = allowUnicode;
        ForbiddenWords = forbiddenWords;
        ForbiddenCharacters = forbiddenCharacters;
    }

    public bool? AllowSpaces { get; }

    public bool? AllowUnicode { get; }

    public IReadOnlyList<string> ForbiddenWords { get; }

    public IReadOnlyList<string> ForbiddenCharacters { get; }

    /// <summary>
    /// Missing flags stay null, meaning unspecified rather than false, while missing lists become
    /// empty arrays, so the properties are never null after reading.
    /// </summary>
    public static CharacterRules Read(FieldReader reader)
    {
        return new CharacterRules(
            reader.GetNullableBool(Messages.AllowSpacesKey()),
            reader.GetNullableBool(Messages.AllowUnicodeKey()),
            reader.GetStringListOrNull(Messages.ForbiddenWordsKey()) ?? new string[0],
            reader.GetStringListOrNull(Messages.ForbiddenCharactersKey()) ?? new string[0]);
    }

    /// <summary>
    /// All four fields are always written, with null flags written as they are, so a later Read
    /// restores the same values.
    /// </summary>
    public void Write(JsonWriter writer, bool omitSensitive)
    {
        writer.BeginObject();
        writer.WriteName(Messages.AllowSpacesKey()).Write(AllowSpaces);
        writer.WriteName(Messages.AllowUnicodeKey()).Write(AllowUnicode);
        writer.WriteName(Messages.ForbiddenWordsKey()).Write((IEnumerable<string>)ForbiddenWords);
        writer.WriteName(Messages.ForbiddenCharactersKey()).Write((IEnumerable<string>)ForbiddenCharacters);
        writer.EndContainer();
    }
}
