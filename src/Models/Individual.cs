/*
 * Represents an individual record as immutable values: a date, a code, a subject kind, optional
 * names, an external Guid and a birthplace. It converts the record to and from JSON. Load and
 * Parse feed Read through a FieldReader, Write leaves out null optional fields, and ToText
 * serializes the whole object through Json.Serialize.
 */
using System;
using App.Commands;
using Access;
using Core;
using Messages = Resources.Messages;

namespace Models;

public sealed class Individual : Serializable2
{
   public const string Wildcard = "*";

   private readonly DateTimeOffset date;
   private readonly string code;
   private readonly EventKind subject;
   private readonly string? middleName;
   private readonly Guid? externalId;
   private readonly string? suffix;
   private readonly string? fatherName;
   private readonly string? motherName;
   private readonly string? birthplace;

   public DateTimeOffset Date() => this.date;
   public string Code => this.code;
   public EventKind Subject() => this.subject;
   public string? MiddleName() => this.middleName;
   public Guid? ExternalId() => this.externalId;
   public string? Suffix() => this.suffix;
   public string? FatherName() => this.fatherName;
   public string? MotherName() => this.motherName;
   public string? Birthplace() => this.birthplace;

   /// <summary>
   /// The op argument becomes Code. All arguments after subject are optional and default to null.
   /// </summary>
   public Individual(
      DateTimeOffset date,
      string op,
      EventKind subject,
      string? middleName = default,
      Guid? externalId = default,
      string? suffix = default,
      string? fatherName = default,
      string? motherName = default,
      string? birthplace = default)
   {
      this.date = date;
      this.code = op;
      this.subject = subject;
      this.middleName = middleName;
      this.externalId = externalId;
      this.suffix = suffix;
      this.fatherName = fatherName;
      this.motherName = motherName;
      this.birthplace = birthplace;
   }

   public static Individual Load(DataBag data) => Read(new(data, Messages.amg(), 500, Messages.a()));
   /// <summary>
   /// The date, code and kind names (Zl, adV, Gd) match those Applicant uses. The kind label,
   /// however, is resolved with LabelsForO.FindCode rather than Applicant's LabelsForLowerO.
   /// </summary>
   public static Individual Read(FieldReader reader) => new
      (
         reader.GetDateTimeOffset(Messages.Zl()),
         reader.GetString(Messages.adV()),
         reader.GetItems<EventKind>(Messages.Gd(), EnumLabels.LabelsForO.FindCode),
         reader.GetStringOrNull(Messages.Wd()),
         reader.GetGuidOrNull(Messages.EO()),
         reader.GetStringOrNull(Messages.dU()),
         reader.GetStringOrNull(Messages.du()),
         reader.GetStringOrNull(Messages.GH()),
         reader.GetStringOrNull(Messages.QG())
      );
   /// <summary>
   /// Null or whitespace text gives null without parsing.
   /// </summary>
   public static Individual? Parse(string? text) => string.IsNullOrWhiteSpace(text) ? default : Load(Json.ParseObject(text!));

   /// <summary>
   /// Produces JSON text through Json.Serialize, passing false for its flag. Parse reads such text
   /// back.
   /// </summary>
   public string ToText() => Json.Serialize(this, false);
   public void Write(JsonWriter writer, bool flag)
   {
      writer.BeginObject();
      writer.WriteName(Messages.Zl()).Write(this.Date());
      writer.WriteName(Messages.adV()).WriteString(this.Code);
      writer.WriteName(Messages.Gd()).WriteString(EnumLabels.GetLabel(this.Subject()));
      if (this.MiddleName() != default) { writer.WriteName(Messages.Wd()).WriteString(this.MiddleName()!); }
      // The Guid is written with Write, not WriteString, and only when present. Read takes it back
      // through GetGuidOrNull.
      if (this.ExternalId() != default) { writer.WriteName(Messages.EO()).Write(this.ExternalId()); }
      if (this.Suffix() != default) { writer.WriteName(Messages.dU()).WriteString(this.Suffix()!); }
      if (this.FatherName() != default) { writer.WriteName(Messages.du()).WriteString(this.FatherName()!); }
      if (this.MotherName() != default) { writer.WriteName(Messages.GH()).WriteString(this.MotherName()!); }
      if (this.Birthplace() != default) { writer.WriteName(Messages.QG()).WriteString(this.Birthplace()!); }
      writer.EndContainer();
   }
}
