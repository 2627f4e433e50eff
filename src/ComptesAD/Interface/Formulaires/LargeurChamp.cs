namespace ComptesAD.Interface.Formulaires;

/// <summary>La largeur d’un champ de formulaire.</summary>
public enum LargeurChamp
{
    Petite,
    Moyenne,
    Large
}
