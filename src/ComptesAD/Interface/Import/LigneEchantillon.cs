using System;
using System.Globalization;
using Core;

namespace ComptesAD.Interface.Import;

/// <summary>Une ligne de l'echantillon : les champs d'un eleve, un marqueur pour une valeur vide.</summary>
public sealed class LigneEchantillon
{
    /// <summary>Le marqueur des valeurs vides ou absentes.</summary>
    public const string DashPlaceholder = "—";

    /// <summary>
    ///  le nom de l'eleve, ou le marqueur en l'absence de valeur.
    /// </summary>
    public string Nom { get; }

    /// <summary>
    ///  le prenom de l'eleve, ou le marqueur en l'absence de valeur.
    /// </summary>
    public string Prenom { get; }

    /// <summary>
    ///  la classe de l'eleve, ou le marqueur en l'absence de valeur.
    /// </summary>
    public string Classe { get; }

    /// <summary>
    ///  la date de naissance de l'eleve, ou le marqueur en l'absence de valeur.
    /// </summary>
    public string DateNaissance { get; }

    /// <summary>
    /// Le code INE de l'eleve.
    /// </summary>
    public string Ine { get; }

    /// <summary>
    /// L'identifiant de l'eleve, ou le marqueur en l'absence de valeur.
    /// </summary>
    public string Identifiant { get; }

    /// <summary>Lit les champs de la fiche de l'echantillon.</summary>
    public LigneEchantillon(DataBag fiche)
    {
        Nom = Valeur(fiche, Resources.Messages.dX());
        Prenom = Valeur(fiche, Resources.Messages.dx());
        Classe = Valeur(fiche, Resources.Messages.dY());
        DateNaissance = Valeur(fiche, Resources.Messages.dy());
        Ine = Valeur(fiche, Resources.Messages.dZ());
        Identifiant = Valeur(fiche, Resources.Messages.dv());
    }

    /// <summary>
    /// Converts with the invariant culture so dates and numbers do not depend on the user's locale.
    /// Null values and empty text both become the dz marker.
    /// </summary>
    private static string Valeur(DataBag fiche, string cle)
    {
        object? valeur = fiche[cle];
        string texte = valeur != null ? Convert.ToString(valeur, CultureInfo.InvariantCulture) ?? Resources.Messages.a() : Resources.Messages.a();
        return texte.Length != 0 ? texte : Resources.Messages.dz();
    }
}
