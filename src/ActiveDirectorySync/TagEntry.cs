/*
 * Immutable code-and-text pair that writes itself as a two-member JSON object, code first.
 */
using Core;
using Resources;
using Messages = Resources.Messages;

namespace ActiveDirectorySync;

public sealed class TagEntry : Serializable2
{
    private readonly string code;

    private readonly string text;

    public string Code()
    {
        return code;
    }

    public string Text()
    {
        return text;
    }

    public TagEntry(string code, string text)
    {
        this.code = code;
        this.text = text;
    }

    /// <summary>
    /// Both strings are passed to WriteString exactly as stored, with no trimming or null
    /// substitution.
    /// </summary>
    public void Write(JsonWriter writer, bool omitSensitive)
    {
        writer.BeginObject();
        writer.WriteName(Messages.hs()).WriteString(Code());
        writer.WriteName(Messages.dW()).WriteString(Text());
        writer.EndContainer();
    }
}
