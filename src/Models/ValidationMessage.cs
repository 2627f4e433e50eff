#nullable enable
using Access;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace Models;

/// <summary>
/// A coded message with a severity, localized text and optional details.
/// </summary>
public sealed class ValidationMessage : Serializable2
{
    public ValidationMessage(string code, MessageSeverity severity, string text, DataBag? details)
    {
        Code = code;
        Severity = severity;
        Text = text;
        Details = details;
    }

    public string Code { get; }

    public MessageSeverity Severity { get; }

    public string Text { get; }

    public DataBag? Details { get; }

    /// <summary>
    /// Code, severity and text are required. Severity is parsed from a label rather than a number,
    /// and missing details stay null. The code goes under the alert code the screens read (dU);
    /// CodeKey is the plan steps' code key.
    /// </summary>
    public static ValidationMessage Read(FieldReader reader)
    {
        return new ValidationMessage(
            reader.GetString(Messages.dU()),
            reader.GetItems<MessageSeverity>(Messages.SeverityKey(), EnumLabels.LabelsForK.FindCode),
            reader.GetString(Messages.TextKey()),
            reader.GetValuesOfOrNull(Messages.DetailsKey()));
    }

    /// <summary>
    /// Details are written even when null, so the key is always present.
    /// </summary>
    public void Write(JsonWriter writer, bool omitSensitive)
    {
        writer.BeginObject();
        writer.WriteName(Messages.dU()).WriteString(Code);
        writer.WriteName(Messages.SeverityKey()).WriteString(EnumLabels.GetLabel(Severity));
        writer.WriteName(Messages.TextKey()).WriteString(Text);
        writer.WriteName(Messages.DetailsKey()).Write((object?)Details);
        writer.EndContainer();
    }
}
