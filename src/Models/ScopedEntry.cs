using System;
using System.Runtime.CompilerServices;

using Access;

using Core;

namespace Models
{
  /// <summary>
  /// Immutable entry holding an identifier, a ContactVisibility, label, description, reference and a secret
  /// flag.
  /// </summary>
  public sealed class ScopedEntry : Serializable2
  {
    private readonly string identifier;

    private readonly ContactVisibility kind;

    private readonly string label;

    private readonly string description;

    private readonly string reference;

    private readonly bool secret;

    [SpecialName]
    public string GetIdentifier()
    {
      return this.identifier;
    }

    [SpecialName]
    public ContactVisibility GetKind()
    {
      return this.kind;
    }

    [SpecialName]
    public string GetLabel()
    {
      return this.label;
    }

    [SpecialName]
    public string GetDescription()
    {
      return this.description;
    }

    [SpecialName]
    public string GetReference()
    {
      return this.reference;
    }

    [SpecialName]
    public bool IsSecret()
    {
      return this.secret;
    }

    public ScopedEntry(string identifier, ContactVisibility kind, string label, string description, string reference, bool secret)
    {
      this.identifier = identifier;
      this.kind = kind;
      this.label = label;
      this.description = description;
      this.reference = reference;
      this.secret = secret;
    }

    public static ScopedEntry Read(FieldReader reader)
    {
      // Kind, label, description and reference are under the keys the settings validator reads in
      // this section (GT, kz, ir, is): the readable keys of the same names are other sections' or
      // a plan step's.
      // Every text field here uses GetString, none through GetStringOrNull. Label, description and
      // reference are neighbouring strings that must stay in constructor order, or they swap
      // silently. Kind is parsed from its label with EnumLabels.LabelsForP.FindCode.
      return new ScopedEntry(reader.GetString(Resources.Messages.IdentifierKey()), reader.GetItems<ContactVisibility>(Resources.Messages.GT(), new Func<string, ContactVisibility?>(EnumLabels.LabelsForP.FindCode)), reader.GetString(Resources.Messages.kz()), reader.GetString(Resources.Messages.ir()), reader.GetString(Resources.Messages.@is()), reader.GetBool(Resources.Messages.SecretKey()));
    }

    public void Write(JsonWriter writer, bool nested)
    {
      writer.BeginObject();
      writer.WriteName(Resources.Messages.IdentifierKey()).WriteString(this.GetIdentifier());
      // Kind is written as text. The label must be one that LabelsForP.FindCode accepts, or this
      // entry will not read back.
      writer.WriteName(Resources.Messages.GT()).WriteString(EnumLabels.GetLabel(this.GetKind()));
      writer.WriteName(Resources.Messages.kz()).WriteString(this.GetLabel());
      writer.WriteName(Resources.Messages.ir()).WriteString(this.GetDescription());
      writer.WriteName(Resources.Messages.@is()).WriteString(this.GetReference());
      writer.WriteName(Resources.Messages.SecretKey()).Write(this.IsSecret());
      writer.EndContainer();
    }
  }
}
