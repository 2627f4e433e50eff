/*
 * Holds two strings and a flag, exposed as Server, UpnSuffix and UseTls, and converts them to and
 * from keyed data. Read treats a missing flag as false. Write emits the flag only when it is true,
 * so an object whose flag is false writes no flag key and reads back as false.
 */
using Core;

namespace Models
{
  public sealed class FlaggedText : Serializable2
  {
    private readonly string key;

    private readonly string text;

    private readonly bool required;

    public string Server => this.key;

    public string UpnSuffix => this.text;

    public bool UseTls => this.required;

    public FlaggedText(string key, string text, bool required = false)
    {
      this.key = key;
      this.text = text;
      this.required = required;
    }

    public static FlaggedText Read(FieldReader reader)
    {
      return new FlaggedText(reader.GetString(Resources.Messages.TextEntryKey()), reader.GetString(Resources.Messages.TextValueKey()), reader.GetBoolOrDefault(Resources.Messages.RequiredKey(), false));
    }

    public void Write(JsonWriter writer, bool nested)
    {
      writer.BeginObject();
      writer.WriteName(Resources.Messages.TextEntryKey()).WriteString(this.Server);
      writer.WriteName(Resources.Messages.TextValueKey()).WriteString(this.UpnSuffix);
      if (this.UseTls)
        writer.WriteName(Resources.Messages.RequiredKey()).Write(true);
      writer.EndContainer();
    }
  }
}
