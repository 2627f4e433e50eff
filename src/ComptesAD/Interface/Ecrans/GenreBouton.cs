namespace ComptesAD.Interface.Ecrans;

/// <summary>Le genre d’un bouton ; Secondaire est celui par défaut.</summary>
public enum GenreBouton
{
    Secondaire,
    Principal,
    Danger,
    Discret
}
