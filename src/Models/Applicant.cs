/*
 * Represents an applicant record as immutable values and converts it to and from JSON objects. The
 * static factories fix the category and decide which optional fields are filled. Load and Parse
 * wrap raw data in a FieldReader that Read consumes field by field, and Write emits the same field
 * names so Read can restore its output. Optional string and flag fields are left out of the JSON
 * when null, and the category is stored as its label.
 */
using System;
using App.Commands;
using Access;
using Core;
using Messages = Resources.Messages;

namespace Models;

public sealed class Applicant : Serializable2
{
   private readonly DateTimeOffset date;
   private readonly string lastName;
   private readonly string? nickname;
   private readonly string? street;
   private readonly string firstName;
   private readonly string? city;
   private readonly string? postalCode;
   private readonly bool? isActive;
   private readonly ApplicantCategory category;
   private readonly string? title;
   private readonly string? suffix;

   public DateTimeOffset Date() => this.date;
   public string LastName => this.lastName;
   public string? Nickname() => this.nickname;
   public string? Street() => this.street;
   public string FirstName => this.firstName;
   public string? City() => this.city;
   public string? PostalCode() => this.postalCode;
   public bool? IsActive() => this.isActive;
   public ApplicantCategory Category() => this.category;
   public string? Title() => this.title;
   public string? Suffix() => this.suffix;

   /// <summary>
   /// The op and sam arguments become LastName and FirstName. Only these two, the date and the
   /// category have non-nullable types.
   /// </summary>
   public Applicant(
      DateTimeOffset date,
      string op,
      string? nickname,
      string? street,
      string sam,
      string? city,
      string? postalCode,
      bool? isActive,
      ApplicantCategory category,
      string? title = default,
      string? suffix = default)
   {
      this.date = date;
      this.lastName = op;
      this.nickname = nickname;
      this.street = street;
      this.firstName = sam;
      this.city = city;
      this.postalCode = postalCode;
      this.isActive = isActive;
      this.category = category;
      this.title = title;
      this.suffix = suffix;
   }

   /// <summary>
   /// Always marks the applicant Complete. The optional nom and prenom arguments fill Title and
   /// Suffix, not the name fields.
   /// </summary>
   public static Applicant Create(DateTimeOffset date, string op, string nickname, string street, string sam, string city, string postalCode, bool isActive, string? nom = default, string? prenom = default) =>
      new(date, op, nickname, street, sam, city, postalCode, isActive, ApplicantCategory.Complete, nom, prenom);
   /// <summary>
   /// Keeps only the date and the two names, leaves every optional field null, and sets the Minimal
   /// category. CreateAlternate below does the same with Alternate.
   /// </summary>
   public static Applicant CreateMinimal(DateTimeOffset date, string op, string sam) =>
      new(date, op, default, default, sam, default, default, default, ApplicantCategory.Minimal);
   public static Applicant CreateAlternate(DateTimeOffset date, string op, string sam) =>
      new(date, op, default, default, sam, default, default, default, ApplicantCategory.Alternate);

   /// <summary>
   /// Messages.adB() and 500 are handed to the FieldReader along with the data, as in the other
   /// models' Load methods.
   /// </summary>
   public static Applicant Load(DataBag data) => Read(new(data, Messages.adB(), 500, Messages.a()));
   /// <summary>
   /// Arguments must stay in constructor order. The reader looks fields up by name, but the
   /// constructor takes them by position, so swapping two string reads would silently swap fields.
   /// </summary>
   public static Applicant Read(FieldReader reader) => new
      (
         reader.GetDateTimeOffset(Messages.Zl()),
         reader.GetString(Messages.adV()),
         reader.GetStringOrNull(Messages.dY()),
         reader.GetStringOrNull(Messages.dW()),
         reader.GetString(Messages.hs()),
         reader.GetStringOrNull(Messages.ht()),
         reader.GetStringOrNull(Messages.aFV()),
         reader.GetNullableBool(Messages.lC()),
         reader.GetItems<ApplicantCategory>(Messages.Gd(), EnumLabels.LabelsForLowerO.FindCode),
         reader.GetStringOrNull(Messages.dX()),
         reader.GetStringOrNull(Messages.dx())
      );
   /// <summary>
   /// Null, empty or whitespace text yields null instead of a parse attempt.
   /// </summary>
   public static Applicant? Parse(string? text) => string.IsNullOrWhiteSpace(text) ? default : Load(Json.ParseObject(text!));

   public void Write(JsonWriter writer, bool flag)
   {
      writer.BeginObject();
      writer.WriteName(Messages.Zl()).Write(this.Date());
      writer.WriteName(Messages.adV()).WriteString(this.LastName);
      // Each null optional field is skipped, and Read's GetStringOrNull or GetNullableBool turns
      // the missing name back into null.
      if (this.Nickname() != default) { writer.WriteName(Messages.dY()).WriteString(this.Nickname()!); }
      if (this.Street() != default) { writer.WriteName(Messages.dW()).WriteString(this.Street()!); }
      if (this.Title() != default) { writer.WriteName(Messages.dX()).WriteString(this.Title()!); }
      if (this.Suffix() != default) { writer.WriteName(Messages.dx()).WriteString(this.Suffix()!); }
      writer.WriteName(Messages.hs()).WriteString(this.FirstName);
      if (this.City() != default) { writer.WriteName(Messages.ht()).WriteString(this.City()!); }
      if (this.PostalCode() != default) { writer.WriteName(Messages.aFV()).WriteString(this.PostalCode()!); }
      if (this.IsActive() != default) { writer.WriteName(Messages.lC()).Write(this.IsActive()!.Value); }
      // The category is written as its label from EnumLabels.GetLabel, and Read maps it back with
      // LabelsForLowerO.FindCode.
      writer.WriteName(Messages.Gd()).WriteString(EnumLabels.GetLabel(this.Category()));
      writer.EndContainer();
   }
}
