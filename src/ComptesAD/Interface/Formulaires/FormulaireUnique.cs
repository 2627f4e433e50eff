using System;
using System.Collections.ObjectModel;
using Annotations;
using App.Commands;
using Messages = Resources.Messages;

namespace ComptesAD.Interface.Formulaires;

/// <summary>
/// Champ de formulaire de base : un champ "technique" identifié stable, un libellé affiché à l'utilisateur, un message d'erreur optionnel (null = pas d'erreur).
/// </summary>
public abstract class ChampFormulaire : ObservableObject
{
    private string? erreur;

    private string? aide;

    private readonly string champ;

    private readonly string libelle;

    private bool visible = true;

    protected ChampFormulaire(string champ, string libelle, string? aide)
    {
        this.champ = champ;
        this.libelle = libelle;
        this.aide = aide;
    }

    /// <summary>Identifiant technique du champ.</summary>
    public string Champ => champ;

    /// <summary>Libellé affiché à l'utilisateur.</summary>
    public string Libelle => libelle;

    /// <summary>Texte d'aide contextuelle éventuel, modifiable.</summary>
    public string? Aide { get => aide; set => SetProperty(ref aide, value, Messages.akD()); }

    /// <summary>Message d'erreur lisible si la valeur est invalide, sinon null.</summary>
    public string? Erreur
    {
        get => erreur;
        set
        {
            // A second property-change notification is raised only when the stored message
            // actually changed; setting the same message again raises nothing.
            if (SetProperty(ref erreur, value, Messages.EE()))
            {
                OnPropertyChanged(Messages.akd());
            }
        }
    }

    /// <summary>True dès qu'un message d'erreur est présent.</summary>
    public bool EnErreur => erreur != null;

    /// <summary>Visibilité du champ.</summary>
    public bool Visible { get => visible; set => SetProperty(ref visible, value, Messages.akE()); }
}

/// <summary>
/// Champ de saisie de texte.
/// </summary>
public sealed class ChampTexte : ChampFormulaire
{
    private string valeur;

    private readonly Action<string>? quandChange;

    private readonly string? exemple;

    private readonly LargeurChamp largeur;

    private readonly bool nombre;

    public ChampTexte(string champ, string libelle, string? valeur, Action<string>? quandChange = null, string? aide = null, string? exemple = null,
        LargeurChamp largeur = LargeurChamp.Moyenne, bool nombre = false) : base(champ, libelle, aide)
    {
        // A null initial value gets the same substitute the setter uses, so Valeur never returns
        // null.
        this.valeur = valeur ?? Messages.a();
        this.quandChange = quandChange;
        this.exemple = exemple;
        this.largeur = largeur;
        this.nombre = nombre;
    }

    /// <summary>Exemple indicatif affiché dans la zone de saisie vide, ou null.</summary>
    public string? Exemple => exemple;

    /// <summary>Largeur d'affichage conseillée du champ.</summary>
    public LargeurChamp Largeur => largeur;

    /// <summary>True si le champ n'accepte qu'un nombre entier.</summary>
    public bool Nombre => nombre;

    /// <summary>Valeur saisie ; la modifier efface l'erreur et prévient l'abonné.</summary>
    public string Valeur
    {
        get => valeur;
        set
        {
            var v = value ?? Messages.a();
            // Assigning an equal value returns here, so the error is not cleared and the callback
            // does not fire.
            if (!SetProperty(ref valeur, v, Messages.akJ()))
            {
                return;
            }
            Erreur = null;
            // The callback receives the substituted value, never null.
            quandChange?.Invoke(v);
        }
    }

    /// <summary>Remplace la valeur sans prévenir l'abonné, en effaçant l'erreur.</summary>
    public void Pousser(string valeur)
    {
        if (SetProperty(ref this.valeur, valeur ?? Messages.a(), Messages.aPX()))
        {
            Erreur = null;
            base.OnPropertyChanged(Messages.akJ());
        }
    }
}

/// <summary>
/// Ensemble de choix mutuellement exclusifs : une seule <see cref="Valeur"/> parmi les options.
/// </summary>
public sealed class GroupeChoix : ChampFormulaire
{
    private string valeur;

    private readonly Action<string>? quandChange;

    private readonly ObservableCollection<OptionChoix> options = [];

    public GroupeChoix(string champ, string libelle, string valeur, Action<string>? quandChange = null, string? aide = null) : base(champ, libelle, aide)
    {
        this.valeur = valeur;
        this.quandChange = quandChange;
    }

    /// <summary>Options proposées, dans l'ordre d'affichage.</summary>
    public ObservableCollection<OptionChoix> Options => options;

    /// <summary>Ajoute une option et renvoie le groupe.</summary>
    public GroupeChoix AddOption(string valeur, string libelle, string? detail = null, bool avertissement = false)
    {
        // Each option keeps a reference to this group so RefreshState can read the current Valeur.
        Options.Add(new OptionChoix(this, valeur, libelle, detail, avertissement));
        return this;
    }

    /// <summary>Option dont la valeur est <paramref name="valeur"/> (comparaison ordinale), ou null si aucune.</summary>
    public OptionChoix? FindOption(string valeur)
    {
        // Linear scan; when several options share a value, the first one added wins.
        foreach (var o in Options)
        {
            if (string.Equals(o.Valeur, valeur, StringComparison.Ordinal))
            {
                return o;
            }
        }
        return null;
    }

    /// <summary>Valeur de l'option cochée.</summary>
    public string Valeur
    {
        get => valeur;
        set
        {
            var v = value ?? Messages.a();
            if (!SetProperty(ref valeur, v, Messages.akJ()))
            {
                return;
            }
            // Options refresh only after the new value is stored, so each one compares against it.
            foreach (var o in Options)
            {
                o.RefreshState();
            }
            Erreur = null;
            quandChange?.Invoke(valeur);
        }
    }

    /// <summary>
    /// Unlike the Valeur setter, this applies no null substitution, leaves Erreur as it is and
    /// never invokes the change callback.
    /// </summary>
    public void SetValueFromText(string texte)
    {
        if (!SetProperty(ref valeur, texte, Messages.aPX()))
        {
            return;
        }
        foreach (var o in Options)
        {
            o.RefreshState();
        }
        base.OnPropertyChanged(Messages.akJ());
    }
}

/// <summary>Un point de contrôle du récapitulatif : <see cref="Niveau"/> parmi <see cref="Ok"/>, <see cref="Ko"/>, <see cref="Alert"/> ou <see cref="Info"/>.</summary>
public sealed class LigneControle
{
    public const string Ok = "ok";

    public const string Ko = "ko";

    public const string Alert = "alerte";

    public const string Info = "info";

    private readonly string niveau;

    private readonly string texte;

    public LigneControle(string niveau, string texte)
    {
        this.niveau = niveau;
        this.texte = texte;
    }

    /// <summary>Niveau du point.</summary>
    public string Niveau => niveau;

    /// <summary>Message du point, déjà construit.</summary>
    public string Texte => texte;

    /// <summary>Symbole du point selon son niveau.</summary>
    public string Symbole
    {
        get
        {
            // A level that matches none of the three comparisons, including an unknown string,
            // gets the last symbol.
            if (Niveau == Messages.ds())
            {
                return Messages.Ee();
            }
            if (Niveau == Messages.FF())
            {
                return Messages.EJ();
            }
            if (Niveau == Messages.eG())
            {
                return Messages.FG();
            }
            return Messages.Ff();
        }
    }

    /// <summary>Libellé traduit du niveau.</summary>
    public string NomNiveau
    {
        get
        {
            // Same fallback as Symbole: any unmatched level gets the last label.
            if (Niveau == Messages.ds())
            {
                return Localizer.Translate(Messages.FI());
            }
            if (Niveau == Messages.FF())
            {
                return Localizer.Translate(Messages.Fh());
            }
            if (Niveau == Messages.eG())
            {
                return Localizer.Translate(Messages.FH());
            }
            return Localizer.Translate(Messages.Fg());
        }
    }
}
