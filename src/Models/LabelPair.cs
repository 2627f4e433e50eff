/*
 * Pairs a name with a value, exposed as Name and Identifier. Read requires both through GetString,
 * and Write emits both under the same two Resources.Messages keys.
 */
using Core;

namespace Models
{
  public sealed class LabelPair : Serializable2
  {
    private readonly string name;

    private readonly string value;

    public string Name => this.name;

    public string Identifier => this.value;

    public LabelPair(string name, string value)
    {
      this.name = name;
      this.value = value;
    }

    public static LabelPair Read(FieldReader reader)
    {
      return new LabelPair(reader.GetString(Resources.Messages.PairNameKey()), reader.GetString(Resources.Messages.PairValueKey()));
    }

    public void Write(JsonWriter writer, bool nested)
    {
      writer.BeginObject();
      writer.WriteName(Resources.Messages.PairNameKey()).WriteString(this.Name);
      writer.WriteName(Resources.Messages.PairValueKey()).WriteString(this.Identifier);
      writer.EndContainer();
    }
  }
}
