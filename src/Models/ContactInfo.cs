using Core;
using Messages = Resources.Messages;

namespace Models;

/// <summary>
/// Identité Windows de l'utilisateur qui lance le programme. Read et Write utilisent les mêmes
/// noms de champs.
/// </summary>
public sealed class ContactInfo : Serializable2
{
   public ContactInfo(string name, string email, bool isVerified, bool isAdmin, bool isEnabled, bool isExpired)
   {
      this.Name = name;
      this.Email = email;
      this.IsVerified = isVerified;
      this.IsAdmin = isAdmin;
      this.IsEnabled = isEnabled;
      this.IsExpired = isExpired;
   }

   /// <summary>Nom du compte.</summary>
   public string Name { get; }

   /// <summary>SID du compte.</summary>
   public string Email { get; }

   public bool IsVerified { get; }

   public bool IsAdmin { get; }

   public bool IsEnabled { get; }

   /// <summary>Processus élevé.</summary>
   public bool IsExpired { get; }

   public static ContactInfo Read(FieldReader reader) => new
      (
         reader.GetStringOrNull(Messages.ContactInfoNameKey()),
         reader.GetStringOrNull(Messages.ContactInfoSidKey()),
         reader.GetBool(Messages.ContactInfoVerifiedKey()),
         reader.GetBool(Messages.ContactInfoAdminKey()),
         reader.GetBool(Messages.ContactInfoEnabledKey()),
         reader.GetBool(Messages.ContactInfoElevatedKey())
      );

   public void Write(JsonWriter writer, bool omitSensitive)
   {
      writer.BeginObject();
      writer.WriteName(Messages.ContactInfoNameKey()).WriteString(this.Name);
      writer.WriteName(Messages.ContactInfoSidKey()).WriteString(this.Email);
      writer.WriteName(Messages.ContactInfoVerifiedKey()).Write(this.IsVerified);
      writer.WriteName(Messages.ContactInfoAdminKey()).Write(this.IsAdmin);
      writer.WriteName(Messages.ContactInfoEnabledKey()).Write(this.IsEnabled);
      writer.WriteName(Messages.ContactInfoElevatedKey()).Write(this.IsExpired);
      writer.EndContainer();
   }
}
