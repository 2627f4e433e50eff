namespace Models;

/// <summary>
/// Stratégie de mot de passe du domaine : longueur minimale, complexité, historique et lecture
/// effective depuis le domaine.
/// </summary>
public sealed class PageLayout
{
   /// <summary>La valeur annexe est aussi donnée ; rien ne la lit.</summary>
   public PageLayout(int width, bool isWide, int height, bool isTall, object extra)
   {
      this.Width = width;
      this.IsWide = isWide;
      this.Height = height;
      this.IsTall = isTall;
   }

   /// <summary>Longueur minimale.</summary>
   public int Width { get; }

   /// <summary>Complexité exigée.</summary>
   public bool IsWide { get; }

   /// <summary>Historique des mots de passe.</summary>
   public int Height { get; }

   /// <summary>Stratégie lue depuis le domaine.</summary>
   public bool IsTall { get; }
}
