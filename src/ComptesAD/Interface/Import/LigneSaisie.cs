using System;
using System.Globalization;
using Annotations;
using App.Commands;
using ComptesAD.Interface.Formulaires;

namespace ComptesAD.Interface.Import;

/// <summary>Une ligne du questionnaire de saisie d'un eleve.</summary>
public sealed class LigneSaisie : ObservableObject
{
    private int numero;

    private bool peutRetirer;

    private DateTime? date;

    private readonly RelayCommand commandeRetirer;

    /// <summary>Le nom de l'eleve.</summary>
    public ChampTexte Nom { get; }

    /// <summary>Le prenom de l'eleve.</summary>
    public ChampTexte Prenom { get; }

    /// <summary>La classe suivie.</summary>
    public ChampTexte Classe { get; }

    /// <summary>Le code INE de l'eleve.</summary>
    public ChampTexte Ine { get; }

    /// <summary>Le libelle de la date de naissance.</summary>
    public string LibelleDate => Localizer.Translate(Resources.Messages.aKs());

    /// <summary>La date de naissance, ou null.</summary>
    public DateTime? Date
    {
        get { return date; } 
        set
        {
            // A change of date also notifies DateNaissance, which is computed from date.
            if (SetProperty(ref date, value, Resources.Messages.aKT()))
                OnPropertyChanged(Resources.Messages.aKt());
        }
    }

    /// <summary>La date de naissance au format des autres sources, vide sans date.</summary>
    public string DateNaissance
    {
        get
        {
            // No date gives a(). Remplie relies on the length of this text to count the date.
            if (!(date != null)) return Resources.Messages.a();
            // Formatted with the qy pattern and the invariant culture, so the text does not vary
            // with the user's locale.
            return date.Value.ToString(Resources.Messages.qy(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Le rang de la ligne.</summary>
    public int Numero
    {
        get { return numero; } 
        set
        {
            // Two further notifications, since the legend and the automation prefix are computed
            // from numero.
            if (SetProperty(ref numero, value, Resources.Messages.aKU()))
            {
                OnPropertyChanged(Resources.Messages.aKu());
                OnPropertyChanged(Resources.Messages.aKV());
            }
        }
    }

    /// <summary>La legende de la ligne, avec son numero.</summary>
    public string Legende => Localizer.Format(Resources.Messages.aKv(), new object[]{numero});

    /// <summary>Le prefixe des identifiants d'automatisation de la ligne.</summary>
    public string IdLigne => Resources.Messages.aKW() + numero.ToString();

    /// <summary>True si la ligne peut se retirer.</summary>
    public bool PeutRetirer
    {
        get { return peutRetirer; } 
        set { SetProperty(ref peutRetirer, value, Resources.Messages.aKw()); }
    }

    /// <summary>La commande du bouton de retrait.</summary>
    public RelayCommand Retirer => commandeRetirer;

    /// <summary>Le libelle du bouton de retrait.</summary>
    public string LibelleRetirer => Localizer.Translate(Resources.Messages.aKX());

    /// <summary>True si la ligne porte au moins une valeur.</summary>
    public bool Remplie => Nom.Valeur.Trim().Length > 0 || Prenom.Valeur.Trim().Length > 0 || Classe.Valeur.Trim().Length > 0 || Ine.Valeur.Trim().Length > 0 || DateNaissance.Length > 0;

    /// <summary>Initialise les membres de l'instance.</summary>
    public LigneSaisie(int numero, string classe, Action<LigneSaisie> retirer)
    {
        this.numero = numero;
        // Field ids take the number given at construction. A later change to Numero does not
        // rename them.
        Nom = new ChampTexte(numero.ToString() + Resources.Messages.aKo(), Localizer.Translate(Resources.Messages.aKP()), Resources.Messages.a(), null, null, null, LargeurChamp.Moyenne, false);
        Prenom = new ChampTexte(numero.ToString() + Resources.Messages.aKp(), Localizer.Translate(Resources.Messages.aKQ()), Resources.Messages.a(), null, null, null, LargeurChamp.Moyenne, false);
        Classe = new ChampTexte(numero.ToString() + Resources.Messages.aKq(), Localizer.Translate(Resources.Messages.aKR()), Resources.Messages.a(), null, classe, null, LargeurChamp.Petite, false);
        Ine = new ChampTexte(numero.ToString() + Resources.Messages.aKr(), Localizer.Translate(Resources.Messages.aKS()), Resources.Messages.a(), null, null, null, LargeurChamp.Moyenne, false);
        commandeRetirer = new RelayCommand(() =>
        {
            // Hands the row itself to the owner's callback.
            retirer(this);
        }, null);
    }
}
