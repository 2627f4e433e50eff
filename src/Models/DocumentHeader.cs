namespace Models;

/// <summary>
/// Stratégie de mot de passe affinée : nom, priorité, longueur minimale, complexité, historique et
/// lecture effective.
/// </summary>
public sealed class DocumentHeader
{
   /// <summary>Le nom, la précédence et la valeur annexe sont aussi donnés ; rien ne les lit.</summary>
   public DocumentHeader(string name, int precedence, int size, bool isActive, int priority, bool isLocked, object extra)
   {
      this.Size = size;
      this.IsActive = isActive;
      this.Priority = priority;
      this.IsLocked = isLocked;
   }

   /// <summary>Longueur minimale.</summary>
   public int Size { get; }

   /// <summary>Complexité exigée.</summary>
   public bool IsActive { get; }

   /// <summary>Historique des mots de passe.</summary>
   public int Priority { get; }

   /// <summary>Stratégie lue depuis son entrée.</summary>
   public bool IsLocked { get; }
}
