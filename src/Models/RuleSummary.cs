/*
 * Holds a rule's name, a count and whether it is required, read from and written to one JSON
 * object under matching keys.
 */
using Core;
using Resources;
using Messages = Resources.Messages;

namespace Models;

public sealed class RuleSummary : Serializable2
{
    public RuleSummary(string name, int count, bool isRequired)
    {
        Name = name;
        Count = count;
        IsRequired = isRequired;
    }

    public string Name { get; }

    public int Count { get; }

    public bool IsRequired { get; }

    /// <summary>
    /// All three fields are read through non-null getters; unlike the other models, no default is
    /// supplied for a missing value.
    /// </summary>
    public static RuleSummary Read(FieldReader reader)
    {
        return new RuleSummary(
            reader.GetString(Messages.RuleNameKey()),
            reader.GetInt(Messages.CountKey()),
            reader.GetBool(Messages.IsRequiredKey()));
    }

    public void Write(JsonWriter writer, bool omitSensitive)
    {
        writer.BeginObject();
        writer.WriteName(Messages.RuleNameKey()).WriteString(Name);
        writer.WriteName(Messages.CountKey()).Write(Count);
        writer.WriteName(Messages.IsRequiredKey()).Write(IsRequired);
        writer.EndContainer();
    }
}
