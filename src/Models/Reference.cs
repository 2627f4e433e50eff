/*
 * Holds one reference entry: an original key, its normalized value, an optional label, a calendar
 * date and a target kind. It reads and writes JSON under matching names.
 */
using Access;
using App.Commands;
using Core;
using Messages = Resources.Messages;

namespace Models;

public sealed class Reference : Serializable2
{
   private readonly string key;
   private readonly string value;
   private readonly string? label;
   private readonly CalendarDate owner;
   private readonly ReferenceTarget target;

   public string Key() => this.key;
   public string Value() => this.value;
   public string? Label => this.label;
   public CalendarDate Owner() => this.owner;
   public ReferenceTarget Target() => this.target;

   /// <summary>
   /// DocumentStore.Upsert passes the raw key, its normalized form as value, and the reporter's
   /// current date as owner.
   /// </summary>
   public Reference(
      string key,
      string value,
      string? cle,
      CalendarDate owner,
      ReferenceTarget target)
   {
      this.key = key;
      this.value = value;
      this.label = cle;
      this.owner = owner;
      this.target = target;
   }
   /// <summary>
   /// The target is stored as its label and resolved through LabelsForLowerU.FindCode. The label
   /// may be absent, which gives null.
   /// </summary>
   public static Reference Read(FieldReader reader) => new
      (
         reader.GetString(Messages.hs()),
         reader.GetString(Messages.amB()),
         reader.GetStringOrNull(Messages.SQ()),
         reader.GetEnum(Messages.amb()),
         reader.GetItems<ReferenceTarget>(Messages.GH(), EnumLabels.LabelsForLowerU.FindCode)
      );
   public void Write(JsonWriter writer, bool flag)
   {
      writer.BeginObject();
      writer.WriteName(Messages.hs()).WriteString(this.Key());
      writer.WriteName(Messages.amB()).WriteString(this.Value());
      writer.WriteName(Messages.SQ()).WriteString(this.Label!);
      writer.WriteName(Messages.amb()).Write(this.Owner());
      writer.WriteName(Messages.GH()).WriteString(EnumLabels.GetLabel(this.Target()));
      writer.EndContainer();
   }
}
