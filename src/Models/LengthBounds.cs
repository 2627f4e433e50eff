/*
 * Holds a minimum and a maximum integer, read through GetInt and written back under the same two
 * keys as one JSON object.
 */
using Core;
using Resources;
using Messages = Resources.Messages;

namespace Models;

public sealed class LengthBounds : Serializable2
{
    public LengthBounds(int minimum, int maximum)
    {
        Minimum = minimum;
        Maximum = maximum;
    }

    public int Minimum { get; }

    public int Maximum { get; }

    public static LengthBounds Read(FieldReader reader)
    {
        return new LengthBounds(
            reader.GetInt(Messages.MinimumKey()),
            reader.GetInt(Messages.MaximumKey()));
    }

    public void Write(JsonWriter writer, bool omitSensitive)
    {
        writer.BeginObject();
        writer.WriteName(Messages.MinimumKey()).Write(Minimum);
        writer.WriteName(Messages.MaximumKey()).Write(Maximum);
        writer.EndContainer();
    }
}
