using System;
using Annotations;

namespace ComptesAD.Interface.Import;

/// <summary>Une option affichee par le questionnaire des reponses.</summary>
public sealed class OptionReponse : ObservableObject
{
    private bool choisie;

    private readonly Action<string> groupeCoche;

    /// <summary>Initialise les membres de l'instance.</summary>
    public OptionReponse(string groupe, string valeur, string libelle, bool choisie, Action<string> groupeCoche)
    {
        Groupe = groupe;
        Valeur = valeur;
        Libelle = libelle;
        this.choisie = choisie;
        this.groupeCoche = groupeCoche;
    }

    /// <summary>Le reglage que l'option renseigne.</summary>
    public string Groupe { get; }

    /// <summary>La valeur portee par l'option.</summary>
    public string Valeur { get; }

    /// <summary>Le libelle affiche.</summary>
    public string Libelle { get; }

    /// <summary>Le prefixe des identifiants d'automatisation de l'option.</summary>
    public string IdAutomatisation => Groupe + Resources.Messages.PI() + Valeur;

    /// <summary>True si l'option est cochee.</summary>
    public bool Choisie
    {
        get { return choisie; } 
        set
        {
            // Setting the same state does nothing.
            if (!SetProperty(ref choisie, value, Resources.Messages.aKx()))
                return;
            // The group callback runs only when the option becomes checked. Unchecking stays local
            // to this option.
            if (value)
                groupeCoche(Valeur);
        }
    }
}
