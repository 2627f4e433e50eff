using System.Windows.Input;

namespace ComptesAD.Interface.Ecrans;

/// <summary>
/// Une action proposée avec un message affiché par un écran : son libellé, sa commande,
/// son genre de bouton et un identifiant d’automatisation facultatif.
/// </summary>
public sealed class ActionMessage
{
    public string Libelle { get; }
    public ICommand Commande { get; }
    public GenreBouton Genre { get; }
    public string? IdAutomatisation { get; }

    public ActionMessage(string libelle, ICommand commande, GenreBouton genre = GenreBouton.Secondaire, string? idAutomatisation = null)
    {
        Libelle = libelle;
        Commande = commande;
        Genre = genre;
        IdAutomatisation = idAutomatisation;
    }

    /// <summary>
    /// The default Secondaire leaves all three flags false; any other genre sets exactly one.
    /// </summary>
    public bool EstPrincipal => Genre == GenreBouton.Principal;
    public bool EstDanger => Genre == GenreBouton.Danger;
    public bool EstDiscret => Genre == GenreBouton.Discret;
}
