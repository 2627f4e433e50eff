using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Annotations;
using App.Commands;
using Core;

namespace ComptesAD.Interface.Import;

/// <summary>Une ligne du tableau d'apercu, prete a l'affichage.</summary>
public sealed class LigneApercu : ObservableObject
{
    /// <summary>
    /// Built once from a resource pattern and shared by all rows. ParseCodeNumero reads group 1 as
    /// the code and the optional group 2 as a number.
    /// </summary>
    private static readonly Regex notePattern = new Regex(Resources.Messages.aKO(), RegexOptions.CultureInvariant);

    private readonly ActionsLigne actions;

    private bool coche;

    private string identifiantSaisi;

    private bool effacerIne;

    private bool nouvelIdentifiant;

    private bool montree;

    private readonly bool identifiantModifiable;

    private readonly bool caseEffacerIne;

    private readonly bool caseNouvelIdentifiant;

    /// <summary>Initialise la ligne a partir de la fiche et des decisions de l'apercu.</summary>
    public LigneApercu(DataBag fiche, DecisionsApercu decisions, bool changee, (string, string?)? erreur, ActionsLigne actions)
    {
        this.actions = actions;
        Dico = fiche;
        Id = RegleImport.GetLabel(fiche);
        Cle = RegleImport.BuildLineKey(fiche);
        Categorie = fiche.GetString(Resources.Messages.EY()) ?? Resources.Messages.a();
        Modifiable = fiche.GetBool(Resources.Messages.Ep(), false);
        coche = fiche.GetBool(Resources.Messages.EZ(), false);
        NomEleve = BuildNomEleve(fiche);
        Identifiant = BuildIdentifiant(fiche);
        Classe = BuildClasse(fiche);
        Pastilles = fiche.GetStrings(Resources.Messages.UH());
        Notes = fiche.GetStrings(Resources.Messages.Uh());
        // Computed once, from the identifier in the record. Later edits to IdentifiantSaisi do not
        // change what the search matches.
        TexteRecherche = global::Annotations.TextNormalizer.ToAlphanumericKey(string.Concat(new string[] { NomEleve, Resources.Messages.EF(), Identifiant, Resources.Messages.EF(), Classe }));
        Changee = changee;
        // Inline editing is offered only for state eB, and only on a modifiable row.
        identifiantModifiable = Categorie == Resources.Messages.eB() && Modifiable;
        // Item1 is the error message and Item2 is the earlier input. A null or empty input falls
        // back to the record's identifier, so the box never starts blank while the record has one.
        ErreurIdentifiant = erreur.HasValue ? erreur.Value.Item1 : null;
        string? saisie = erreur.HasValue ? erreur.Value.Item2 : null;
        identifiantSaisi = saisie != null && saisie.Length > 0 ? saisie : Identifiant;
        // The checkbox is offered only when the badge is present and the row is modifiable. The
        // choice itself is read from the decisions by line key, so it survives rebuilding the row.
        caseEffacerIne = Pastilles.Contains(Resources.Messages.I(), StringComparer.Ordinal) && Modifiable;
        effacerIne = decisions.EffacerEmployeeId.ContainsKey(Cle);
        caseNouvelIdentifiant = Pastilles.Contains(Resources.Messages.K(), StringComparer.Ordinal) && Modifiable;
        nouvelIdentifiant = decisions.NouvelIdentifiant.ContainsKey(Cle);
        DataBag? question = fiche.GetBag(Resources.Messages.eA());
        if (question != null)
        {
            // An answer already stored for this key wins over the default in the question bag. A
            // default that is not a string gives null.
            string? reponse = decisions.Reponses.TryGetValue(Cle, out var choisie) ? choisie : question[Resources.Messages.ea()] as string;
            // The question carries the identifier error only when the identifier is not editable
            // inline. Otherwise the error shows beside the identifier box, and would appear twice.
            Question = new QuestionApercu(this, question, reponse, IdentifiantModifiable ? null : erreur.HasValue ? erreur.Value.Item1 : null, actions);
        }
        var colonnes = BuildColonnes(Categorie, fiche);
        ColonneA = colonnes.Item1;
        ColonneB = colonnes.Item2;
        CompteSam = fiche.GetBag(Resources.Messages.En())?.GetString(Resources.Messages.hs());
    }

    /// <summary>La fiche d'eleve.</summary>
    public DataBag Dico { get; }

    /// <summary>L'identifiant de la ligne.</summary>
    public string Id { get; }

    /// <summary>La cle de rapprochement.</summary>
    public string Cle { get; }

    /// <summary>L'etat de l'eleve.</summary>
    public string Categorie { get; }

    /// <summary>True si la case peut etre cochee.</summary>
    public bool Modifiable { get; }

    /// <summary>Le nom complet de l'eleve.</summary>
    public string NomEleve { get; }

    /// <summary>L'identifiant de l'eleve.</summary>
    public string Identifiant { get; }

    /// <summary>La classe.</summary>
    public string Classe { get; }

    /// <summary>Les pastilles de la ligne.</summary>
    public IReadOnlyList<string> Pastilles { get; }

    /// <summary>Les notes de l'import.</summary>
    public IReadOnlyList<string> Notes { get; }

    /// <summary>Les termes de recherche de la ligne, normalises.</summary>
    public string TexteRecherche { get; }

    /// <summary>True si la ligne a change.</summary>
    public bool Changee { get; }

    /// <summary>La valeur de la premiere colonne, selon l'etat de l'eleve.</summary>
    public string? ColonneA { get; }

    /// <summary>La valeur de la seconde colonne, selon l'etat de l'eleve.</summary>
    public string? ColonneB { get; }

    /// <summary>Le compte SAM, s'il existe.</summary>
    public string? CompteSam { get; }

    /// <summary>La question a poser a propos de la ligne, ou null.</summary>
    public QuestionApercu? Question { get; }

    /// <summary>Le prefixe des identifiants d'automatisation de la ligne.</summary>
    public string IdAutomatisation => Resources.Messages.aKd() + Id;

    /// <summary>
    /// Le libelle accessible de la case a cocher, lu par lecteurs d'ecran :
    /// ce qu'elle fait, pour l'eleve nomme.
    /// </summary>
    public string NomCase => Localizer.Format(Resources.Messages.aKE(), new object[]{NomEleve});

    /// <summary>
    /// Le libelle accessible de la case de l'identifiant, lu par lecteurs
    /// d'ecran : sur quoi elle porte, pour l'eleve nomme.
    /// </summary>
    public string NomIdentifiant => Localizer.Format(Resources.Messages.aKe(), new object[]{NomEleve});

    /// <summary>True si la ligne n'a pas de case a cocher.</summary>
    public bool SansCase => !Modifiable;

    /// <summary>
    /// True si la ligne est cochee pour import. Sans effet sur une ligne qui
    /// n'est pas modifiable.
    /// </summary>
    public bool Coche
    {
        get => coche;
        set
        {
            // Non-modifiable rows ignore the value. SetProperty returns false on an unchanged
            // value, so re-setting the same state raises nothing and skips the callback.
            if (!Modifiable || !SetProperty(ref coche, value, Resources.Messages.aKF())) return;
            base.OnPropertyChanged(Resources.Messages.aKf());
            actions.Cocher(this, value);
        }
    }

    /// <summary>True si la ligne est modifiable mais decochee.</summary>
    public bool Decochee => Modifiable && !coche;

    /// <summary>True si l'identifiant de la ligne s'ecrit a la main.</summary>
    public bool IdentifiantModifiable => identifiantModifiable;

    /// <summary>L'erreur portee par l'identifiant saisi, ou null.</summary>
    public string? ErreurIdentifiant { get; }

    /// <summary>True si l'identifiant saisi pose probleme.</summary>
    public bool EnErreurIdentifiant => ErreurIdentifiant != null;

    /// <summary>L'identifiant retenu pour la ligne, celui de la fiche au depart.</summary>
    public string IdentifiantSaisi
    {
        get { return identifiantSaisi; } 
        set
        {
            // Null is replaced by a(), then the value is trimmed and lowercased invariantly, so "
            // Dupont.J " is stored as "dupont.j".
            var propre = (value ?? Resources.Messages.a()).Trim().ToLowerInvariant();
            // When the cleaned text equals the stored one, SetProperty raises nothing. The change
            // is raised anyway so the bound box refreshes to the cleaned text.
            if (!SetProperty(ref identifiantSaisi, propre, Resources.Messages.aKG()))
                base.OnPropertyChanged(Resources.Messages.aKG());
            // Runs on every assignment, including unchanged ones.
            actions.Identifiant(this, propre);
        }
    }

    /// <summary>True si l'on offre d'effacer l'identifiant de l'annuaire.</summary>
    public bool CaseEffacerIne => caseEffacerIne;

    /// <summary>True si l'on choisit d'effacer l'identifiant de l'annuaire.</summary>
    public bool EffacerIne
    {
        get { return effacerIne; } 
        // The callback runs only when the value actually changes.
        set { if (SetProperty(ref effacerIne, value, Resources.Messages.aKg())) actions.EffacerIne(this, value); }
    }

    /// <summary>True si l'on offre de creer un nouvel identifiant pour cet eleve.</summary>
    public bool CaseNouvelIdentifiant => caseNouvelIdentifiant;

    /// <summary>True si l'on choisit un nouvel identifiant pour cet eleve.</summary>
    public bool NouvelIdentifiant
    {
        get { return nouvelIdentifiant; } 
        set { if (SetProperty(ref nouvelIdentifiant, value, Resources.Messages.aKH())) actions.NouvelIdentifiant(this, value); }
    }

    /// <summary>Les pastilles reunies en un texte, pour l'accessibilite.</summary>
    public string TextePastilles => AbbreviationExpander.ExpandAll((IEnumerable<string>)Pastilles);

    /// <summary>True s'il y a des pastilles a signaler pour la ligne.</summary>
    public bool APastilles => Pastilles.Count > 0;

    /// <summary>True s'il y a des pastilles, des notes ou une question pour la ligne.</summary>
    public bool ARemarques => Pastilles.Count > 0 || Notes.Count > 0 || Question != null;

    /// <summary>Les notes sauf celles que la question reprend et affiche deja.</summary>
    public IReadOnlyList<string> NotesAutres => Question != null ? Notes.Where((string h) => !h.StartsWith(Resources.Messages.aPW(), StringComparison.OrdinalIgnoreCase)).ToList() : Notes;

    /// <summary>La classe et le compte SAM de la ligne, pour le detail du verdict.</summary>
    public string DetailVerification => (Classe.Length > 0 ? Resources.Messages.EB() + Classe + Resources.Messages.Eb() : Resources.Messages.a()) + (string.IsNullOrEmpty(CompteSam) ? Resources.Messages.a() : Localizer.Format(Resources.Messages.aKh(), new object[]{CompteSam}));

    /// <summary>True si la ligne est montree par le filtre en cours.</summary>
    public bool Montree
    {
        get { return montree; }
        set { SetProperty(ref montree, value, Resources.Messages.aKI()); }
    }

    /// <summary>
    /// Le nom complet de l'eleve : celui de la premiere fiche enrichie, sinon
    /// celui de la fiche de repli, sinon vide.
    /// </summary>
    public static string BuildNomEleve(DataBag h)
    {
        var s = h.GetBag(Resources.Messages.EM());
        // A present EM bag decides the name, even when its name fields are blank. In that case the
        // translated placeholder is returned and the En bag is never consulted.
        if (s != null)
        {
            // Null or whitespace-only parts are skipped, so a lone first name gives no stray
            // separator.
            string nom = string.Join(Resources.Messages.EF(), new string?[]
            {
                s.GetString(Resources.Messages.dx()),
                s.GetString(Resources.Messages.dX())
            }.Where((string? t) => t != null && t.Trim().Length > 0));
            return nom.Length > 0 ? nom : Localizer.Translate(Resources.Messages.aKi());
        }
        var b = h.GetBag(Resources.Messages.En());
        if (b != null)
        {
            var b2 = b.GetString(Resources.Messages.dW());
            // Inside En, dW is used first and hs second.
            return !string.IsNullOrEmpty(b2) ? b2 : b.GetString(Resources.Messages.hs()) ?? Resources.Messages.a();
        }
        return Resources.Messages.a();
    }

    /// <summary>L'identifiant de la premiere fiche qui en porte un.</summary>
    public static string BuildIdentifiant(DataBag h)
    {
        // Precedence order: the first bag with a non-empty hs wins.
        string[] candidates = new string[]
        {
            Resources.Messages.Ug(),
            Resources.Messages.nU(),
            Resources.Messages.En()
        };
        foreach (var s in candidates)
        {
            var s2 = h.GetBag(s)?.GetString(Resources.Messages.hs());
            if (!string.IsNullOrEmpty(s2)) return s2;
        }
        return Resources.Messages.a();
    }

    /// <summary>La classe de la premiere fiche qui en porte une.</summary>
    public static string BuildClasse(DataBag h)
    {
        // Same rule as BuildIdentifiant, with a different bag order and the dY field.
        string[] candidates = new string[]
        {
            Resources.Messages.EM(),
            Resources.Messages.Ug(),
            Resources.Messages.En()
        };
        foreach (var s in candidates)
        {
            var s2 = h.GetBag(s)?.GetString(Resources.Messages.dY());
            if (!string.IsNullOrEmpty(s2)) return s2;
        }
        return Resources.Messages.a();
    }

    /// <summary>Le code et le numero lus dans la premiere note qui les porte.</summary>
    public static (string, int?) ParseCodeNumero(DataBag h)
    {
        foreach (var s in h.GetStrings(Resources.Messages.Uh()))
        {
            var match = notePattern.Match(s);
            if (match.Success)
            {
                // int.Parse throws if group 2 captures text that is not a valid invariant Int32,
                // or that overflows it. A failed group 2 gives a null number.
                return (match.Groups[1].Value, match.Groups[2].Success ? new int?(int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)) : new int?());
            }
        }
        // No matching note gives a() and no number.
        return (Resources.Messages.a(), new int?());
    }

    /// <summary>Les libelles des deux colonnes selon l'etat de l'eleve.</summary>
    public static new (string?, string?) OnPropertyChanged(string? h)
    {
        // Column headers for a state. The new modifier hides the inherited member of the same
        // name. States eB and ec share a header, and unknown states get the default first header
        // with no second one.
        if (h == Resources.Messages.eB() || h == Resources.Messages.ec()) return (Localizer.Translate(Resources.Messages.aKJ()), null);
        if (h == Resources.Messages.ed()) return (Localizer.Translate(Resources.Messages.aKJ()), Localizer.Translate(Resources.Messages.aKj()));
        if (h == Resources.Messages.ee()) return (Localizer.Translate(Resources.Messages.aKK()), Localizer.Translate(Resources.Messages.aKk()));
        if (h == Resources.Messages.eb()) return (Localizer.Translate(Resources.Messages.aKL()), null);
        return (Localizer.Translate(Resources.Messages.aKJ()), null);
    }

    /// <summary>Les valeurs des deux colonnes de la ligne selon l'etat de l'eleve.</summary>
    private static (string?, string?) BuildColonnes(string etat, DataBag fiche)
    {
        string nomFiche = BuildClasse(fiche);
        // Used by state ed and by the default branch when the record carries no class.
        string nomModif = nomFiche.Length > 0 ? nomFiche : Localizer.Translate(Resources.Messages.aKl());
        if (etat == Resources.Messages.ec())
        {
            var s = fiche.GetBag(Resources.Messages.nU())?.GetString(Resources.Messages.dY());
            // In state ec, the nU and Ug classes are shown side by side joined by aKM, each
            // replaced by qe when missing.
            string nomIne = s != null && s.Length > 0 ? s : Resources.Messages.qe();
            string nomMoa;
            var b = fiche.GetBag(Resources.Messages.Ug())?.GetString(Resources.Messages.dY());
            nomMoa = b != null && b.Length > 0 ? b : Resources.Messages.qe();
            return (nomIne + Resources.Messages.aKM() + nomMoa, null);
        }
        if (etat == Resources.Messages.ed())
        {
            var b2 = fiche.GetBag(Resources.Messages.En())?.GetString(Resources.Messages.aKm());
            // A missing date shows aKN instead of an empty cell.
            return (nomModif, !string.IsNullOrEmpty(b2) ? CodeFormatter.FormatDate(b2) : Resources.Messages.aKN());
        }
        if (etat == Resources.Messages.ee())
        {
            // Code and number come from the notes. Each is shown as qe when missing, and the
            // number goes through FormatNumber as a long.
            var (code, numero) = ParseCodeNumero(fiche);
            string equipe = code.Length > 0 ? code : Resources.Messages.qe();
            string effectif = numero.HasValue ? CodeFormatter.FormatNumber((long)numero.Value) : Resources.Messages.qe();
            return (equipe, effectif);
        }
        if (etat == Resources.Messages.eb())
        {
            var s2 = fiche.GetBag(Resources.Messages.En())?.GetString(Resources.Messages.dY());
            return (!string.IsNullOrEmpty(s2) ? s2 : Localizer.Translate(Resources.Messages.aKn()), null);
        }
        return (nomModif, null);
    }
}
