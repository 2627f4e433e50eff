using System.Collections.Generic;
using System.Threading.Tasks;

namespace ComptesAD.Interface.Ecrans;

/// <summary>
/// Les services de la fenêtre dont les écrans ont besoin : confirmations, choix et
/// enregistrement de fichiers, presse-papiers, langue, commande, fermeture.
/// </summary>
public interface IAppHost
{
    /// <summary>Demande une confirmation ; vrai seulement sur le bouton de validation.</summary>
    Task<bool> ConfirmAsync(string titre, string texte, string libelleOk, bool danger, string? libelleAnnuler);

    /// <summary>Fait choisir un fichier à ouvrir ; rend son chemin, ou null.</summary>
    string? OpenFile(string titre, string filtre);

    /// <summary>Fait choisir un fichier, y écrit le contenu et rend son chemin, ou null si l’usager renonce.</summary>
    string? SaveFile(string titre, string nomFichier, string filtre, string contenu);

    /// <summary>Fait choisir une option parmi plusieurs ; rend sa valeur, ou null si l’usager renonce.</summary>
    Task<string?> ChooseOptionAsync(string titre, string texte, List<(string, string)> options, string valeurParDefaut, string libelleOk, string note);

    /// <summary>Copie un texte dans le presse-papiers.</summary>
    void CopyToClipboard(string texte);

    /// <summary>Termine l’application sans rien demander.</summary>
    void Quit();

    /// <summary>Lance une commande dans une console.</summary>
    void RunCommand(string commande);

    /// <summary>Ouvre la page pour contribuer.</summary>
    void OuvrirContribuer();

    /// <summary>La langue choisie, ou null pour suivre Windows.</summary>
    string? LangueChoisie { get; }

    /// <summary>La langue de Windows.</summary>
    string LangueWindows();

    /// <summary>Change la langue (null : suivre Windows) ; vrai si elle est appliquée.</summary>
    bool ChangerLangue(string? langue);
}
