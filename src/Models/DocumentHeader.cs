namespace Models;

/// <summary>
/// Stratégie de mot de passe affinée : nom, priorité, longueur minimale, complexité, historique et
/// lecture effective.
/// </summary>
public sealed class DocumentHeader
{
   private readonly string name;
   private readonly int precedence;
   private readonly object extra;

   public DocumentHeader(string name, int precedence, int size, bool isActive, int priority, bool isLocked, object extra)
   {
      this.name = name;
      this.precedence = precedence;
      this.Size = size;
      this.IsActive = isActive;
      this.Priority = priority;
      this.IsLocked = isLocked;
      this.extra = extra;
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
