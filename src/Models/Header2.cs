/*
 * Holds a record header of id, title, version, revision, creation time and install mode, and
 * converts it to and from a JSON object. Read and Write use the same field names. The mode is
 * stored as its label from EnumLabels and read back through LabelsForH.FindCode.
 */
using System;
using Access;
using App.Commands;
using Core;
using Messages = Resources.Messages;

namespace Models;

public sealed class Header2 : Serializable2
{
   private readonly int recordId;
   private readonly string title;
   private readonly int version;
   private readonly int revision;
   private readonly DateTimeOffset createdAt;
   private readonly InstallMode kind;

   public int RecordId() => this.recordId;
   public string Title() => this.title;
   public int Version() => this.version;
   public int Revision() => this.revision;
   public DateTimeOffset CreatedAt() => this.createdAt;
   public InstallMode Kind() => this.kind;

   public Header2(
      int recordId,
      string title,
      int version,
      int revision,
      DateTimeOffset createdAt,
      InstallMode kind)
   {
      this.recordId = recordId;
      this.title = title;
      this.version = version;
      this.revision = revision;
      this.createdAt = createdAt;
      this.kind = kind;
   }
   public static Header2 Load(DataBag data) => Read(new(data, Messages.amC(), 500, Messages.a()));
   /// <summary>
   /// None of the six reads uses an OrNull getter, unlike the optional fields of the other models.
   /// The arguments follow constructor order.
   /// </summary>
   public static Header2 Read(FieldReader reader) => new
      (
         reader.GetInt(Messages.eU()),
         reader.GetString(Messages.amc()),
         reader.GetInt(Messages.HM()),
         reader.GetInt(Messages.amD()),
         reader.GetDateTimeOffset(Messages.GG()),
         reader.GetItems<InstallMode>(Messages.fR(), EnumLabels.LabelsForH.FindCode)
      );

   public void Write(JsonWriter writer, bool flag)
   {
      writer.BeginObject();
      // Every field is written unconditionally, so the output always carries each name Read asks
      // for.
      writer.WriteName(Messages.eU()).Write(this.RecordId());
      writer.WriteName(Messages.amc()).WriteString(this.Title());
      writer.WriteName(Messages.HM()).Write(this.Version());
      writer.WriteName(Messages.amD()).Write(this.Revision());
      writer.WriteName(Messages.GG()).Write(this.CreatedAt());
      writer.WriteName(Messages.fR()).WriteString(EnumLabels.GetLabel(this.Kind()));
      writer.EndContainer();
   }
}
