/*
 * Immutable pair of strings plus a boolean flag, written as one JSON object. NameSplitter returns
 * its split in this form, with the key holding the chosen words and the flag set by its rules.
 */
using Core;
using Resources;
using Messages = Resources.Messages;

namespace ActiveDirectorySync;

public sealed class KeyValueEntry : Serializable2
{
    private readonly string key;

    private readonly string value;

    private readonly bool enabled;

    public string Key()
    {
        return key;
    }

    public string Value()
    {
        return value;
    }

    public bool Enabled()
    {
        return enabled;
    }

    public KeyValueEntry(string key, string value, bool enabled)
    {
        this.key = key;
        this.value = value;
        this.enabled = enabled;
    }

    /// <summary>
    /// Emits key, value and flag in that order, and the flag is written as a JSON boolean rather
    /// than a string.
    /// </summary>
    public void Write(JsonWriter writer, bool omitSensitive)
    {
        writer.BeginObject();
        writer.WriteName(Messages.dX()).WriteString(Key());
        writer.WriteName(Messages.dx()).WriteString(Value());
        writer.WriteName(Messages.alz()).Write(Enabled());
        writer.EndContainer();
    }
}
