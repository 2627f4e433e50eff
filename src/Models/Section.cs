using App.Commands;
using Core;
using Messages = Resources.Messages;

namespace Models;

/// <summary>Partie d'un envoi à importer : liste saisie, fichier ou sections de texte.</summary>
public abstract class Section : Serializable2
{
   public abstract SectionKind Kind();

   /// <summary>Efface le contenu une fois lu.</summary>
   public abstract void Flush();

   public abstract void Write(JsonWriter writer, bool omitSensitive);

   /// <summary>Erreur d'un envoi trop volumineux.</summary>
   public static ServiceException CreateDefault()
      => new ServiceException(Messages.SectionTooLargeCode(), Localizer.Translate(Messages.SectionTooLargeMessage()), 200, null);
}

/// <summary>Une section de texte nommée, telle qu'une feuille de classeur.</summary>
public sealed class Entry
{
   private readonly string title;

   public Entry(string title, string note)
   {
      this.title = title;
      this.Note = note;
   }

   public static Entry FromReader(FieldReader reader)
      => new Entry(reader.GetStringOrNull(Messages.SectionTitleKey()), reader.GetStringOrNull(Messages.SectionTextKey()));

   public string Title() => this.title;

   public string Note { get; }
}
