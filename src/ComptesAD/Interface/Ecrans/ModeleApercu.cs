/*
 * Drives the preview screen of an import flow. It turns the preview view held in the shared flow
 * state into per-category line lists, summary cards, intro banners, alerts and a filtered table.
 * User edits on rows are stored in the shared Decisions object and start Rafraichir. Rafraichir
 * merges overlapping requests and runs Recalculer, which sends the decisions to the service,
 * stores the returned view in the state and rebuilds everything through Calculer and then Rebatir.
 * Service errors tied to one line are kept in NomRelationmdp so the rebuilt line can show them. A
 * stale-preview error restarts from a blank plan through Reinitialiser, then replays any stored
 * decisions.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Annotations;
using App.Commands;
using AsyncCommands;
using ComptesAD.Interface.Formulaires;
using ComptesAD.Interface.Import;
using Core;
using Messages = global::Resources.Messages;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>Modèle de l'écran « Aperçu » : cartes par catégorie, tableau des lignes et barre d'actions.</summary>
    public sealed class ModeleApercu : ModeleEcran
    {
        /// <summary>Nombre de lignes au-delà duquel la recherche s'affiche.</summary>
        public const int SeuilRecherche = 8;

        /// <summary>
        /// Maps a line key to an error message from the service and the value entered before it was
        /// rejected (null when there is nothing to restore). Calculer hands the entry to the
        /// LigneApercu it builds for that key. An entry is removed when a successful recompute
        /// sends that key, or when the user resets the identifier of that line.
        /// </summary>
        private readonly Dictionary<string, (string message, string? precedent)> NomRelationmdp
            = new Dictionary<string, (string message, string? precedent)>(StringComparer.Ordinal);

        private readonly ContexteEcrans contexte;
        private readonly ParametresApercu parametres;
        private readonly ActionsLigne actions;

        /// <summary>
        /// Holds the lines grouped by category code. Calculer replaces the whole dictionary with a
        /// new one on each run instead of editing it in place.
        /// </summary>
        private Dictionary<string, List<LigneApercu>> cache = new Dictionary<string, List<LigneApercu>>(StringComparer.Ordinal);
        /// <summary>
        /// Code of the card whose lines the table shows. It stays null until Calculer,
        /// ChoisirCategorie or SelectionnerLignes sets it.
        /// </summary>
        private string? carteActive;
        /// <summary>
        /// Holds the text as typed, while rechercheCanon holds its normalized key used for
        /// matching. Every reset path assigns both together.
        /// </summary>
        private string recherche = Messages.a();
        private string rechercheCanon = Messages.a();
        /// <summary>
        /// When not null, the table shows only these line ids and the search is ignored. Null means
        /// there is no restriction.
        /// </summary>
        private HashSet<string>? montrees;
        /// <summary>
        /// Line keys edited since the current pass took its batch. Rafraichir hands this set to a
        /// pass and swaps in a fresh one, so edits made during the await go to the next pass.
        /// </summary>
        private HashSet<string> recemmentModifiees = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// True while the loop in Rafraichir runs. A call that arrives meanwhile only sets
        /// calculDemandeEncore, which makes the loop run one more pass.
        /// </summary>
        private bool calculEnCours;
        private bool calculDemandeEncore;
        /// <summary>
        /// Options waiting for the next pass, merged across calls. The reread flag stays set once
        /// any call asks for it, and the latest non-null scope and message win.
        /// </summary>
        private bool relectureDemandee;
        private string? scopeMerge;
        private string? messageMerge;
        private bool recalcul;
        private bool planVide;
        private MessageEcran? messageZone;
        private LigneApercu? ligneSelectionnee;
        private IReadOnlyList<LigneApercu> lignesAffichees = Array.Empty<LigneApercu>();
        private readonly IReadOnlyList<EtapeImport> etapes = EtapeImport.BuildSteps(3);
        private readonly ObservableCollection<string> intro = new ObservableCollection<string>();
        private readonly ObservableCollection<MessageEcran> bandeauxIntro = new ObservableCollection<MessageEcran>();
        private readonly ObservableCollection<MessageEcran> alertes = new ObservableCollection<MessageEcran>();
        private GroupeChoix? perimetre;
        private readonly ObservableCollection<CarteApercu> cartes = new ObservableCollection<CarteApercu>();
        private IReadOnlyList<(string nom, string appartenance)> nonGeres = Array.Empty<(string nom, string appartenance)>();
        private bool nonGeresOuverts;

        public ModeleApercu(ContexteEcrans contexte, ParametresApercu? parametres = null)
        {
            this.contexte = contexte;
            this.parametres = parametres ?? new ParametresApercu();
            // One callback set is shared by every LigneApercu that Calculer builds. Edits made in
            // any row therefore come back to the Actualiser methods of this model.
            actions = new ActionsLigne(ActualiserCoche, ActualiserIdentifiant, ActualiserEffacerLogon, ActualiserNouvelIdentifiant, ActualiserReponse, ActualiserIdentifiantQuestion);
            // Uses the same type-key test as Annulation to pick the heading. It is evaluated once
            // here, so the title does not follow later changes to the view.
            Titre = Vue?.GetString(Messages.TypeKey()) == Messages.eI() ? TitleLabels.Heading02() : TitleLabels.Heading01();
            Continuer = new AsyncRelayCommand(AllerConfirmation, PeutContinuer);
            Retour = new AsyncRelayCommand(RevenirAsync);
            RetourAccueil = new AsyncRelayCommand(RevenirAccueil);
            Exporter = new AsyncRelayCommand(ExporterAsync);
            Relire = new AsyncRelayCommand(RelireAsync);
            ToutAfficher = new RelayCommand(AfficherTout);
            ToutCocherDeparts = new AsyncRelayCommand(CocherToutesDeparts);
            NePasSupprimer = new AsyncRelayCommand(NePasSupprimerAsync);
            ReproposerSuppressions = new AsyncRelayCommand(ReproposerSuppressionsAsync);
            BasculerNonGeres = new RelayCommand(InverserNonGeres);
            // Nothing is computed without a view. InitializeAsync then sends the user to the home
            // screen.
            if (Vue != null)
            {
                Calculer();
            }
        }

        /// <summary>La vue d'aperçu courante du parcours.</summary>
        private DataBag? Vue => contexte.Etat.Vue;

        /// <summary>Les saisies cumulées, partagées via l'état du parcours.</summary>
        private DecisionsApercu Decisions => contexte.Etat.Decisions;

        public IReadOnlyList<EtapeImport> Etapes => etapes;

        public MessageEcran? MessageZone
        {
            get => messageZone;
            private set => SetProperty(ref messageZone, value, Messages.aPZ());
        }

        /// <summary>Vrai pendant un recalcul en arrière-plan — grise les saisies.</summary>
        public bool Recalcul
        {
            get => recalcul;
            // The extra notification, for the property derived from this flag, is raised only when
            // the value actually changed.
            private set { if (SetProperty(ref recalcul, value, Messages.apX())) { OnPropertyChanged(Messages.wd()); } }
        }

        public bool Actif => !recalcul;

        public bool PlanVide
        {
            get => planVide;
            // Raises the dependent notification only on a real change, so PasPlanVide stays in
            // step with PlanVide.
            private set { if (SetProperty(ref planVide, value, Messages.apx())) { OnPropertyChanged(Messages.apY()); } }
        }

        public bool PasPlanVide => !planVide;
        public string TextePlanVide => contexte.Etat.Saisie ? TitleLabels.Heading22() : TitleLabels.Heading23();
        public bool Annulation => Vue?.GetString(Messages.TypeKey()) == Messages.eI();

        public ObservableCollection<string> Intro => intro;
        public ObservableCollection<MessageEcran> BandeauxIntro => bandeauxIntro;
        public ObservableCollection<MessageEcran> Alertes => alertes;

        public GroupeChoix? Perimetre
        {
            get => perimetre;
            private set => SetProperty(ref perimetre, value, Messages.apy());
        }

        public ObservableCollection<CarteApercu> Cartes => cartes;

        public string? CarteActive => carteActive;

        public string TitreCategorie
        {
            get
            {
                var categorie = RegleImport.Categories.FirstOrDefault(EstCarteActive);
                // Returns the card label, then the active card's line count wrapped by
                // Messages.EB() and Messages.Eb(). When no category matches the active code, the
                // label is null and the concatenation treats it as empty.
                return categorie?.Carte + Messages.EB() + CodeFormatter.FormatNumber(LignesCarte.Count) + Messages.Eb();
            }
        }

        public bool EstAVerifier => carteActive == Messages.ei();
        public bool EstTableau => carteActive != Messages.ei();

        /// <summary>En-tête de la première colonne variable du tableau actif.</summary>
        public string? EnTeteA => LigneApercu.OnPropertyChanged(carteActive ?? Messages.a()).Item1;

        /// <summary>En-tête de la seconde colonne variable du tableau actif, ou <see langword="null"/> quand la colonne disparaît.</summary>
        public string? EnTeteB => LigneApercu.OnPropertyChanged(carteActive ?? Messages.a()).Item2;

        /// <summary>
        /// The second column shows only when the active category supplies a header for it.
        /// </summary>
        public bool VoirColonneB => EnTeteB != null;

        /// <summary>
        /// The search box appears only in table mode and above the threshold: with 9 lines it
        /// shows, with 8 it does not.
        /// </summary>
        public bool VoirRecherche => EstTableau && LignesCarte.Count > SeuilRecherche;
        public string Recherche
        {
            get => recherche;
            set
            {
                // A null value is stored as Messages.a(). The normalized key and the displayed
                // list are refreshed only when SetProperty reports a change.
                if (SetProperty(ref recherche, value ?? Messages.a(), Messages.apZ()))
                {
                    // Each line's TexteRecherche is matched against this key with string.Contains,
                    // which compares ordinally.
                    rechercheCanon = global::Annotations.TextNormalizer.ToAlphanumericKey(recherche);
                    Rebatir();
                }
            }
        }

        public IReadOnlyList<LigneApercu> LignesAffichees
        {
            get => lignesAffichees;
            private set => SetProperty(ref lignesAffichees, value, Messages.apz());
        }

        public bool AucuneLigne => LignesAffichees.Count == 0;
        /// <summary>
        /// The verify card has its own empty text. Otherwise a non-empty search selects the
        /// no-match text, and the empty-category text is used last.
        /// </summary>
        public string TexteAucuneLigne => EstAVerifier ? TitleLabels.Heading15() : rechercheCanon.Length > 0 ? TitleLabels.Heading14() : TitleLabels.Heading13();

        public LigneApercu? LigneSelectionnee
        {
            get => ligneSelectionnee;
            set => SetProperty(ref ligneSelectionnee, value, Messages.aQA());
        }

        /// <summary>
        /// Null when no shown-only restriction is active. Otherwise it gives the count of shown
        /// lines with the singular and plural unit labels.
        /// </summary>
        public string? TexteMontrees => montrees == null ? null : CodeFormatter.FormatNumberWithUnits(montrees.Count, Localizer.Translate(Messages.aQa()), Localizer.Translate(Messages.aQB()));

        public bool VoirTexteDeparts => carteActive == Messages.ed();
        /// <summary>
        /// Offered on the Messages.ed() card when the view's jR flag is set, or when at least one
        /// line of that card is unchecked.
        /// </summary>
        public bool VoirToutCocher => carteActive == Messages.ed() && ((Vue?.GetBool(Messages.jR(), false) ?? false) || LignesCarte.Any(ligne => ligne.Decochee));
        public bool VoirTexteSuppressions => carteActive == Messages.ee();
        /// <summary>
        /// This flag and VoirReproposer are exclusive on the Messages.ee() card, and
        /// Decisions.SectionSuppressions chooses which one shows.
        /// </summary>
        public bool VoirNePasSupprimer => carteActive == Messages.ee() && Decisions.SectionSuppressions;
        public bool VoirReproposer => carteActive == Messages.ee() && !Decisions.SectionSuppressions;
        public bool VoirAideRenommage => carteActive == Messages.eE();

        /// <summary>Noms non conformes non gérés — (nom, appartenance) pour info seulement.</summary>
        public IReadOnlyList<(string nom, string appartenance)> NonGeres
        {
            get => nonGeres;
            private set => nonGeres = value;
        }

        /// <summary>
        /// Each entry is formatted as the name followed by Messages.Ei() and its membership.
        /// </summary>
        public IReadOnlyList<string> NonGeresTextes => NonGeres.Select(c => c.nom + Messages.Ei() + c.appartenance).ToList();
        public bool VoirNonGeres => NonGeres.Count > 0;
        public string TexteNonGeres => Localizer.Format(Messages.aQb(), new object[] { NonGeres.Count });
        public bool NonGeresOuverts
        {
            get => nonGeresOuverts;
            // The dependent notification refreshes LibelleNonGeres, whose text follows the open
            // state.
            set { if (SetProperty(ref nonGeresOuverts, value, Messages.aQC())) { OnPropertyChanged(Messages.aQc()); } }
        }

        public string LibelleNonGeres => Localizer.Translate(nonGeresOuverts ? Messages.aQd() : Messages.aQD());
        public bool VoirRelire => !Annulation;

        /// <summary>
        /// Null exactly when PeutContinuer allows going on, that is when the view's IH flag is
        /// true. Otherwise it returns the view's Ih text, or a default heading when that text or
        /// the view is missing.
        /// </summary>
        public string? MotifBlocage => Vue?.GetBool(Messages.IH(), false) ?? false ? null : Vue?.GetString(Messages.Ih()) ?? TitleLabels.Heading04();

        public AsyncRelayCommand Continuer { get; }
        public AsyncRelayCommand Retour { get; }
        public AsyncRelayCommand RetourAccueil { get; }
        public AsyncRelayCommand Exporter { get; }
        public AsyncRelayCommand Relire { get; }
        public RelayCommand ToutAfficher { get; }
        public AsyncRelayCommand ToutCocherDeparts { get; }
        public AsyncRelayCommand NePasSupprimer { get; }
        public AsyncRelayCommand ReproposerSuppressions { get; }
        public RelayCommand BasculerNonGeres { get; }

        #region Mise à plat

        /// <summary>Vue plate de toutes les catégories (pour retrouver une ligne par son identifiant).</summary>
        private IEnumerable<LigneApercu> Cache() => cache.Values.SelectMany(liste => liste);

        /// <summary>Liste mise en cache d'une catégorie (vide si la catégorie n'en produit aucune).</summary>
        private List<LigneApercu> LignesDe(string code)
            => cache.TryGetValue(code, out var liste) ? liste : new List<LigneApercu>();

        /// <summary>Liste de la carte active.</summary>
        private List<LigneApercu> LignesCarte => LignesDe(carteActive ?? Messages.a());
        #endregion

        #region Cycle

        /// <summary>
        /// Runs after construction. With no view it navigates home. Otherwise it registers with the
        /// state the class value of every line. It then restarts from a blank plan when the
        /// parameters carry a stale-preview payload, or forces a reread when they flag expiry. With
        /// neither, it does nothing more.
        /// </summary>
        public override Task InitializeAsync()
        {
            if (Vue == null)
            {
                return contexte.ShowHome(null);
            }
            // Takes the dY string from each line's EM bag; a line without that bag contributes
            // null.
            contexte.Etat.AddClasses(RegleImport.EnumerateLignes(Vue).Select(ligne => ligne.GetBag(Messages.EM())?.GetString(Messages.dY())));
            if (parametres.Perime != null)
            {
                return Reinitialiser(parametres.Perime);
            }
            if (parametres.Expire)
            {
                // Behaves like Relire, but shows a fixed message instead of the computed reread
                // summary.
                return Rafraichir(null, true, null, TitleLabels.Heading08());
            }
            return Task.FromResult(0);
        }
        #endregion

        #region Calcul du plan

        /// <summary>Reconstruit cache, cartes et messages depuis la vue d'aperçu courante.</summary>
        private void Calculer()
        {
            var vue = Vue;
            var decompte = RegleImport.CountCategories(vue);
            var difference = new HashSet<string>(contexte.Etat.DifferencesVues, StringComparer.Ordinal);
            // Every known category gets an empty list up front, so EstCategorieRemplie and
            // LignesDe see empty categories. A category that appears only in the lines gets its
            // list on the fly below.
            cache = new Dictionary<string, List<LigneApercu>>(StringComparer.Ordinal);
            foreach (var categorie in RegleImport.Categories)
            {
                cache[categorie.Code] = new List<LigneApercu>();
            }
            foreach (var plan in RegleImport.EnumerateLignes(vue))
            {
                var id = RegleImport.BuildLineKey(plan);
                // Tells the line whether its label is among the differences from the last
                // recompute, and gives it any stored error for its key.
                var ligne = new LigneApercu(plan, Decisions, difference.Contains(RegleImport.GetLabel(plan)), NomRelationmdp.TryGetValue(id, out var relationmdp) ? relationmdp : ((string, string?)?)null, actions);
                if (!cache.TryGetValue(ligne.Categorie, out var liste))
                {
                    liste = new List<LigneApercu>();
                    cache[ligne.Categorie] = liste;
                }
                liste.Add(ligne);
            }
            var comptes = vue.GetList(Messages.eH());
            // The plan counts as empty as soon as any account entry carries the IG code in its dU
            // field.
            PlanVide = comptes.OfType<DataBag>().Any(compte => compte.GetString(Messages.dU()) == Messages.IG());
            var annulation = Annulation;
            // Keeps the active card while it still has lines. Otherwise the first category with
            // lines in RegleImport.Categories order takes over, or Messages.eB() when no category
            // has any. Example: if a recompute empties the active card, the first filled category
            // becomes active.
            if (carteActive == null || LignesDe(carteActive).Count == 0)
            {
                var premiere = RegleImport.Categories.FirstOrDefault(EstCategorieRemplie);
                carteActive = premiere?.Code ?? Messages.eB();
            }
            cartes.Clear();
            foreach (var categorie in RegleImport.Categories)
            {
                var code = categorie.Code;
                var nombre = decompte.GetLineCount(code);
                // Optional categories and the Messages.ei() category are left out when they have
                // no lines. Every other category gets a card, even at zero.
                if (categorie.Facultative && nombre == 0)
                {
                    continue;
                }
                if (code == Messages.ei() && nombre == 0)
                {
                    continue;
                }
                var details = new List<string>();
                var decochees = decompte.GetUncheckedCount(code);
                // The details list the unchecked count, worded through Localizer.IsSingular. For
                // Messages.Ey() they also list the GroupesRepris count. They are joined with
                // Messages.fL(), or the value is null when there are none.
                if (decochees != 0)
                {
                    details.Add(Localizer.Format(Localizer.IsSingular(decochees) ? Messages.aQe() : Messages.aQE(), new object[] { decochees }));
                }
                if (code == Messages.Ey() && decompte.GroupesRepris != 0)
                {
                    details.Add(Localizer.Format(Localizer.IsSingular(decompte.GroupesRepris) ? Messages.aQf() : Messages.aQF(), new object[] { decompte.GroupesRepris }));
                }
                // The card command captures this iteration's code, so each card selects its own
                // category.
                cartes.Add(new CarteApercu(code, categorie.Carte, nombre, categorie.Alerte, details.Count > 0 ? string.Join(Messages.fL(), details) : null, new RelayCommand(() => ChoisirCategorie(code)))
                {
                    Active = code == carteActive,
                });
            }
            intro.Clear();
            bandeauxIntro.Clear();
            // When Annulation holds, the intro shows the source's fF date, or a fixed text when
            // there is no source. Otherwise it shows the volume together with the summary built by
            // ModeleConfirmation.
            if (annulation)
            {
                var source = contexte.Etat.AnnulationSource;
                intro.Add(source != null ? Localizer.Format(Messages.aQg(), new object[] { CodeFormatter.FormatDate(source.GetString(Messages.fF())) }) : Localizer.Translate(Messages.aQG()));
            }
            else
            {
                var synthese = vue.GetBag(Messages.ParentKey()) ?? new DataBag();
                var porte = ModeleConfirmation.BuildSummaryText(vue);
                // In entry mode the volume is the Wa count alone. Otherwise, if the IW string is
                // present, the volume combines that string with the count. Failing both it is
                // Messages.a().
                var volume = contexte.Etat.Saisie
                    ? Localizer.Format(Messages.aQi(), new object[] { CodeFormatter.FormatNumberWithUnits(synthese.GetInt(Messages.Wa(), 0), Localizer.Translate(Messages.aQh()), Localizer.Translate(Messages.aQI())) })
                    : !string.IsNullOrEmpty(synthese.GetString(Messages.IW()))
                        ? Localizer.Format(Messages.aQH(), new object[] { synthese.GetString(Messages.IW()), CodeFormatter.FormatNumberWithUnits(synthese.GetInt(Messages.Wa(), 0), Localizer.Translate(Messages.aQh()), Localizer.Translate(Messages.aQI())) })
                        : Messages.a();
                // A non-null summary is prefixed with Messages.EF(); a null one is replaced by
                // Messages.a().
                intro.Add(Localizer.Format(Messages.aQJ(), new object[] { volume, porte == null ? Messages.a() : Messages.EF() + porte }));
            }
            if (vue.GetBool(Messages.Ke(), false))
            {
                bandeauxIntro.Add(new MessageEcran(NiveauMessageEcran.Information, ExtraStrings.ExtraText04()));
            }
            // The jR banner is shown only outside entry mode, where VoirToutCocher offers the
            // related action.
            if (vue.GetBool(Messages.jR(), false) && !contexte.Etat.Saisie)
            {
                bandeauxIntro.Add(new MessageEcran(NiveauMessageEcran.Alerte, ExtraStrings.ExtraText06(), null, Messages.aQj()));
            }
            alertes.Clear();
            var doublonRelationmdp = comptes.OfType<DataBag>().Any(compte => compte.GetString(Messages.dU()) == Messages.eR());
            var listeNonGeres = vue.GetList(Messages.amu());
            // Alerts follow the order from RegleImport.SortAlertes. Entries coded IG, tE, tf or tG
            // never become alerts. A tA entry is dropped when an eR entry exists. A tv entry is
            // dropped when listeNonGeres, which feeds NonGeres, has entries.
            foreach (var plan in RegleImport.SortAlertes(comptes))
            {
                var champ = plan.GetString(Messages.dU()) ?? Messages.a();
                if (champ == Messages.IG() || champ == Messages.tE() || champ == Messages.tf() || champ == Messages.tG())
                {
                    continue;
                }
                if (doublonRelationmdp && champ == Messages.tA())
                {
                    continue;
                }
                if (champ == Messages.tv() && listeNonGeres.Count > 0)
                {
                    continue;
                }
                var actionsMessage = new List<ActionMessage>();
                // Example ids come from the Tq list of the dV bag, and only string items are kept.
                // The button shows just those lines, and its label switches to plural from two
                // examples up.
                var exemples = (plan.GetBag(Messages.dV())?.GetList(Messages.Tq()) ?? new object[0]).Select(j => j as string).Where(nom => nom != null).Select(nom => nom!).ToList();
                if (exemples.Count > 0)
                {
                    actionsMessage.Add(new ActionMessage(exemples.Count >= 2 ? Localizer.Translate(Messages.aQk()) : Localizer.Translate(Messages.aQK()), new RelayCommand(() => SelectionnerLignes(exemples)), GenreBouton.Discret, Messages.aQL() + champ));
                }
                if (champ == Messages.tk())
                {
                    // The effective choice is the explicit decision when one is set. When it is
                    // null, the configuration's Fc/Er flag supplies the default. Clicking stores
                    // the opposite of the effective value and recomputes. Example: decision null
                    // with config true gives retirer true, and a click stores false.
                    var retirer = Decisions.RetirerProtection == true
                        || (Decisions.RetirerProtection == null && (contexte.Etat.Configuration?.GetBag(Messages.Fc())?.GetBool(Messages.Er(), false) ?? false));
                    var libelle = retirer ? Localizer.Translate(Messages.aQm()) : exemples.Count == 1 ? Localizer.Translate(Messages.aQM()) : Localizer.Translate(Messages.aQl());
                    actionsMessage.Add(new ActionMessage(libelle, new AsyncRelayCommand(() =>
                    {
                        Decisions.RetirerProtection = !retirer;
                        return Rafraichir();
                    }), GenreBouton.Secondaire, Messages.VT()));
                }
                var gravite = plan.GetString(Messages.fq()) ?? Messages.a();
                // Severity eF maps to Erreur and eg to Information. Any other value, including a
                // missing one, maps to Alerte.
                alertes.Add(new MessageEcran(gravite == Messages.eF() ? NiveauMessageEcran.Erreur : gravite == Messages.eg() ? NiveauMessageEcran.Information : NiveauMessageEcran.Alerte, plan.GetString(Messages.du()) ?? Messages.a(), actionsMessage, Messages.aQN() + champ));
            }
            // The scope picker exists only outside Annulation, outside entry mode and without the
            // Ke flag. It is preset to the view's EV value, or to Messages.Ev() when that is
            // absent.
            if (!annulation && !contexte.Etat.Saisie && !vue.GetBool(Messages.Ke(), false))
            {
                var choix = new GroupeChoix(Messages.aQn(), TitleLabels.Heading10(), vue.GetString(Messages.EV()) ?? Messages.Ev(), ChoisirPerimetre);
                foreach (var (appartenance, libelle) in ModeleColonnes.PerimeterChoices)
                {
                    choix.AddOption(appartenance, libelle);
                }
                Perimetre = choix;
            }
            else
            {
                Perimetre = null;
            }
            // Missing name or membership strings become Messages.a(), and list items that are not
            // DataBag are skipped.
            NonGeres = listeNonGeres.OfType<DataBag>().Select(c => (c.GetString(Messages.hs()) ?? Messages.a(), c.GetString(Messages.dW()) ?? Messages.a())).ToList();
            // Rebatir runs after the cache and active card are final. Continuer is re-evaluated
            // because PeutContinuer reads the new view.
            Rebatir();
            Continuer.RaiseCanExecuteChanged();
            foreach (var propriete in new[] { Messages.aQO(), Messages.aQo(), Messages.aQP(), Messages.aQp(), Messages.aQQ(), Messages.aQq(), Messages.aQR() })
            {
                OnPropertyChanged(propriete);
            }
        }

        /// <summary>Reconstruit la liste affichée (carte, recherche, montrées seules) et les cartes actives.</summary>
        private void Rebatir()
        {
            // The shown-only set takes precedence, and the search filters only in table mode.
            // Example: with montrees {A, B} and a search for x, the table shows A and B whatever x
            // matches.
            IEnumerable<LigneApercu> base_ = LignesCarte;
            if (montrees != null)
            {
                base_ = base_.Where(EstMontree);
            }
            else if (EstTableau && rechercheCanon.Length > 0)
            {
                base_ = base_.Where(EstTrouveeParRecherche);
            }
            // ToList copies the result, so later changes to the cache leave the displayed list
            // alone until the next Rebatir.
            LignesAffichees = base_.ToList();
            foreach (var carte in cartes)
            {
                // Keeps each card's highlight in step with carteActive, since the cards are not
                // rebuilt here.
                carte.Active = carte.Code == carteActive;
            }
            foreach (var propriete in new[] { Messages.aQr(), Messages.aQS(), Messages.aQs(), Messages.aQT(), Messages.aQt(), Messages.aQU(), Messages.aQu(), Messages.aQV(), Messages.aQv(), Messages.aQW(), Messages.aQw(), Messages.aQX(), Messages.aQx(), Messages.aQY(), Messages.aQy(), Messages.aQZ(), Messages.aQz() })
            {
                OnPropertyChanged(propriete);
            }
        }

        /// <summary>Empile les clés à relire et lance le recalcul ; un appel pendant un calcul en cours relance une passe.</summary>
        public async Task Rafraichir(IEnumerable<string>? cles = null, bool relire = false, string? perimetre = null, string? messageRelecture = null)
        {
            // Keys go into the pending set even while a pass is running, so the next pass sends
            // them.
            if (cles != null)
            {
                foreach (var cle in cles)
                {
                    recemmentModifiees.Add(cle);
                }
            }
            if (relire)
            {
                relectureDemandee = true;
            }
            if (perimetre != null)
            {
                scopeMerge = perimetre;
            }
            if (messageRelecture != null)
            {
                messageMerge = messageRelecture;
            }
            // Reentrant call: its options are already merged and the running loop will do one more
            // pass. This call's task completes at once, without waiting for that pass.
            if (calculEnCours)
            {
                calculDemandeEncore = true;
                return;
            }
            calculEnCours = true;
            Recalcul = true;
            // The info message shows the reread text when any merged request asked for a reread.
            MessageZone = new MessageEcran(NiveauMessageEcran.Information, relectureDemandee ? TitleLabels.Heading06() : TitleLabels.Heading05());
            try
            {
                // Passes repeat while new requests have arrived, and they stop once the screen has
                // been left (Quitte).
                do
                {
                    // Snapshots the pending state and resets it before awaiting, so calls arriving
                    // during the await form a fresh batch.
                    calculDemandeEncore = false;
                    var relecture = relectureDemandee;
                    var perimetreCourant = scopeMerge;
                    var message = messageMerge;
                    var clesCourantes = recemmentModifiees;
                    relectureDemandee = false;
                    scopeMerge = null;
                    messageMerge = null;
                    recemmentModifiees = new HashSet<string>(StringComparer.Ordinal);
                    await Recalculer(relecture, perimetreCourant, message, clesCourantes).ConfigureAwait(true);
                }
                while (calculDemandeEncore && !Quitte);
            }
            finally
            {
                // Runs even if a pass throws, so the flags never stay stuck and later calls can
                // start a loop again.
                calculEnCours = false;
                Recalcul = false;
            }
        }

        /// <summary>Envoie les décisions au service et applique la vue renvoyée, ou l'erreur.</summary>
        private async Task Recalculer(bool relire, string? perimetre, string? messageRelecture, HashSet<string> cles)
        {
            // Captured before the request. On failure the view is not replaced, and this same view
            // is used below to find the targeted line.
            var vue = Vue;
            // A scope passed in overrides the view's own EV scope.
            var requete = RegleImport.ApplyDecisions(vue, Decisions, perimetre ?? vue.GetString(Messages.EV()), relire);
            var reponse = await contexte.SendRequest(Messages.KT(), requete).ConfigureAwait(true);
            // If the screen was left during the request, the reply is dropped.
            if (Quitte)
            {
                return;
            }
            if (reponse.IsSuccess)
            {
                // Moved lines are found by comparing the old view with the reply, so this must run
                // before the state's view is replaced.
                var deplacees = LignesDeplacees(vue, reponse.Payload, cles);
                contexte.Etat.Vue = reponse.Payload;
                contexte.Etat.DifferencesVues = RegleImport.NettoyerActionsNonLieesRapport(reponse.Payload, cles);
                contexte.Etat.AddClasses(RegleImport.EnumerateLignes(reponse.Payload).Select(ligne => ligne.GetBag(Messages.EM())?.GetString(Messages.dY())));
                foreach (var cle in cles)
                {
                    // Errors stored for the keys this pass sent are cleared, so Calculer rebuilds
                    // those lines without them.
                    NomRelationmdp.Remove(cle);
                }
                Calculer();
                var nombre = contexte.Etat.DifferencesVues.Count;
                // With 2 or more differences, the count is formatted into Messages.atM(). With
                // exactly 1, a fixed singular text is used.
                var texteDifferences = nombre > 0
                    ? Localizer.Format(Messages.atL(), new object[] { nombre >= 2 ? Localizer.Format(Messages.atM(), new object[] { nombre }) : Localizer.Translate(Messages.atl()) })
                    : Messages.a();
                // A reread always reports, using the merged message or a summary of the
                // differences. Otherwise the zone lists moved lines and differences joined by
                // Messages.EF(), or it is cleared when there is neither.
                if (relire)
                {
                    MessageZone = new MessageEcran(NiveauMessageEcran.Information, messageRelecture ?? Localizer.Format(Messages.atm(), new object[] { nombre > 0 ? Messages.EF() + texteDifferences : Localizer.Translate(Messages.atN()) }));
                }
                else if (nombre > 0 || deplacees.Count > 0)
                {
                    MessageZone = new MessageEcran(NiveauMessageEcran.Information, string.Join(Messages.EF(), deplacees.Concat(texteDifferences.Length > 0 ? new[] { texteDifferences } : new string[0])));
                }
                else
                {
                    MessageZone = null;
                }
                return;
            }
            // The IS error code marks a stale preview, and the error details go to Reinitialiser
            // for the generation.
            if (reponse.ErrorCode == Messages.IS())
            {
                await Reinitialiser(reponse.Details).ConfigureAwait(true);
                return;
            }
            // The error names a line through the Ex label, which is looked up among the lines of
            // the unchanged view.
            var cleLigne = reponse.Details?.GetString(Messages.Ex());
            var ligneVisee = cleLigne == null ? null : RegleImport.EnumerateLignes(vue).FirstOrDefault(plan => RegleImport.GetLabel(plan) == cleLigne);
            // For VA or uZ identifier errors, the formatted message and the value that was typed
            // are stored for the line. The typed identifier is then removed from Decisions, so
            // later passes do not send it again.
            if (ligneVisee != null && (reponse.ErrorCode == Messages.VA() || reponse.ErrorCode == Messages.uZ()))
            {
                var id = RegleImport.BuildLineKey(ligneVisee);
                var precedent = Decisions.Identifiants.TryGetValue(id, out var saisi) ? saisi : null;
                NomRelationmdp[id] = (Localizer.Format(Messages.atn(), new object[] { reponse.ErrorMessage }), precedent);
                Decisions.Identifiants.Remove(id);
                Calculer();
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage);
                return;
            }
            // For sr errors, the answer is removed and the bare message stored, with nothing to
            // restore.
            if (ligneVisee != null && reponse.ErrorCode == Messages.sr())
            {
                var id = RegleImport.BuildLineKey(ligneVisee);
                Decisions.Reponses.Remove(id);
                NomRelationmdp[id] = (reponse.ErrorMessage, null);
                Calculer();
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage);
                return;
            }
            // Any other failure removes the check decisions for the keys this pass sent and
            // rebuilds from the unchanged view. Other decision kinds are kept. An hS error adds a
            // button that runs RelancerSaisie.
            foreach (var cle in cles)
            {
                Decisions.Coches.Remove(cle);
            }
            Calculer();
            MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage, reponse.ErrorCode == Messages.hS()
                ? new[] { new ActionMessage(TitleLabels.Heading09(), new AsyncRelayCommand(RelancerSaisie), GenreBouton.Secondaire, Messages.atO()) }
                : null);
        }

        /// <summary>Messages pour les lignes modifiées qui ont quitté la carte « à vérifier ».</summary>
        private static List<string> LignesDeplacees(DataBag avant, DataBag apres, ICollection<string> cles)
        {
            // Indexes the old lines by key so each new line can find its previous category.
            var anciennes = new Dictionary<string, DataBag>(StringComparer.Ordinal);
            foreach (var plan in RegleImport.EnumerateLignes(avant))
            {
                anciennes[RegleImport.BuildLineKey(plan)] = plan;
            }
            var messages = new List<string>();
            foreach (var plan in RegleImport.EnumerateLignes(apres))
            {
                var cle = RegleImport.BuildLineKey(plan);
                // Only keys sent in this pass and present in both views are compared.
                if (cles.Contains(cle) && anciennes.TryGetValue(cle, out var ancienne))
                {
                    var categorieAvant = ancienne.GetString(Messages.EY());
                    var categorieApres = plan.GetString(Messages.EY());
                    // A message is produced only for lines that leave the Messages.ei() category.
                    // Example: key K moves from Messages.ei() to Ey, and the message names the
                    // line and the Ey card label.
                    if (categorieAvant != categorieApres && categorieAvant == Messages.ei())
                    {
                        // Falls back from the card label to the raw category code, then to
                        // Messages.a().
                        var carte = RegleImport.Categories.FirstOrDefault(categorie => categorie.Code == categorieApres)?.Carte ?? categorieApres ?? Messages.a();
                        messages.Add(Localizer.Format(Messages.aqA(), new object[] { LigneApercu.BuildNomEleve(plan), carte }));
                    }
                }
            }
            return messages;
        }

        /// <summary>Repart d'un plan vierge après un aperçu périmé, puis réapplique les saisies éventuelles.</summary>
        private async Task Reinitialiser(DataBag? details)
        {
            var vue = Vue;
            // The generation comes from the details' Ir value as int or long. Otherwise it is the
            // view's Es value plus one. Example: no Ir and Es 4 give generation 5.
            var valeur = details?[Messages.Ir()];
            int generation;
            if (valeur is int entier)
            {
                generation = entier;
            }
            else if (valeur is long grand)
            {
                generation = (int)grand;
            }
            else
            {
                generation = vue.GetInt(Messages.Es(), 0) + 1;
            }
            // The sections keep only the SectionSuppressions choice, with empty lists, so the
            // blank plan sends no earlier selection.
            var sections = new DataBag();
            sections[Messages.EQ()] = Decisions.SectionSuppressions;
            sections[Messages.Eq()] = new List<object>();
            sections[Messages.ER()] = new List<object>();
            // Apart from the carried ES value, the new generation and the scope, the request holds
            // only empty lists and bags.
            var requete = new DataBag();
            requete[Messages.ES()] = vue[Messages.ES()];
            requete[Messages.Es()] = generation;
            requete[Messages.ET()] = new List<object>();
            requete[Messages.Et()] = new List<object>();
            requete[Messages.EU()] = new DataBag();
            requete[Messages.Eu()] = new DataBag();
            // The scope and the options go under the keys ModifyEntry and RuleProfile read, as ApplyDecisions sends them.
            requete[Messages.CultureKey()] = vue[Messages.EV()];
            requete[Messages.InheritedRulesKey()] = sections;
            requete[Messages.Ew()] = false;
            var reponse = await contexte.SendRequest(Messages.KT(), requete).ConfigureAwait(true);
            if (Quitte)
            {
                return;
            }
            // On failure the stale view stays in place and only the error is shown.
            if (!reponse.IsSuccess)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage);
                return;
            }
            contexte.Etat.Vue = reponse.Payload;
            var saisies = Decisions;
            // Any stored decision of any kind triggers a replay with an empty key set. A plan with
            // no decisions is just rebuilt.
            if (saisies.Coches.Count > 0 || saisies.Identifiants.Count > 0 || saisies.Reponses.Count > 0 || saisies.EffacerEmployeeId.Count > 0 || saisies.NouvelIdentifiant.Count > 0)
            {
                await Recalculer(false, null, null, new HashSet<string>(StringComparer.Ordinal)).ConfigureAwait(true);
            }
            else
            {
                Calculer();
            }
            // Set after the replay, so it replaces any message the replay left in the zone.
            MessageZone = new MessageEcran(NiveauMessageEcran.Information, TitleLabels.Heading07());
        }
        #endregion

        #region Recherche et montrées seules

        /// <summary>Navigation : choix d'une carte (le rail latéral reste tel quel).</summary>
        public void ChoisirCategorie(string code)
        {
            carteActive = code;
            // Choosing a card clears the shown-only restriction and the search, so the whole
            // category shows.
            montrees = null;
            recherche = Messages.a();
            rechercheCanon = Messages.a();
            // Raised by hand because the fields were set directly, bypassing the Recherche setter.
            OnPropertyChanged(Messages.apZ());
            Rebatir();
            // Resetting to null first makes the next assignment differ from the current value,
            // even when the same target is asked for twice.
            FocusDemande = null;
            FocusDemande = Messages.aKc() + code;
        }

        /// <summary>N'afficher que ces lignes — le tableau passe en lecture.</summary>
        public void SelectionnerLignes(IReadOnlyList<string> ids)
        {
            // The first id decides the card. Ids of lines in other categories are left out of
            // montrees below.
            var ligne = Cache().FirstOrDefault(l => l.Id == ids[0]);
            if (ligne == null)
            {
                return;
            }
            carteActive = ligne.Categorie;
            recherche = Messages.a();
            rechercheCanon = Messages.a();
            OnPropertyChanged(Messages.apZ());
            montrees = new HashSet<string>(LignesDe(ligne.Categorie).Where(l => ids.Contains(l.Id)).Select(l => l.Id), StringComparer.Ordinal);
            foreach (var l in Cache())
            {
                // Every cached line gets its Montree flag, which also clears the flag on lines
                // shown before.
                l.Montree = montrees.Contains(l.Id);
            }
            Rebatir();
            LigneSelectionnee = ligne;
            FocusDemande = null;
            FocusDemande = ligne.IdAutomatisation;
        }

        private void ActualiserCoche(LigneApercu ligne, bool valeur)
        {
            // Stores the decision first, then starts a recompute for this key without awaiting it.
            // Rafraichir merges it with any pass already in flight.
            Decisions.Coches.Set(ligne.Cle, valeur);
            ModeleEcran.FireAndForget(() => Rafraichir(new[] { ligne.Cle }));
        }

        private void ActualiserIdentifiant(LigneApercu ligne, string texte)
        {
            // An empty text, or one equal to the line's own identifier, means no override. The
            // stored value and any error are removed, and a recompute runs only if there was
            // something to remove.
            if (texte.Length == 0 || texte == ligne.Identifiant)
            {
                if (Decisions.Identifiants.ContainsKey(ligne.Cle) || NomRelationmdp.ContainsKey(ligne.Cle))
                {
                    Decisions.Identifiants.Remove(ligne.Cle);
                    NomRelationmdp.Remove(ligne.Cle);
                    ModeleEcran.FireAndForget(() => Rafraichir(new[] { ligne.Cle }));
                }
                return;
            }
            // The same override already stored with no pending error needs no new recompute.
            if (Decisions.Identifiants.TryGetValue(ligne.Cle, out var courant) && courant == texte && !NomRelationmdp.ContainsKey(ligne.Cle))
            {
                return;
            }
            Decisions.Identifiants.Set(ligne.Cle, texte);
            ModeleEcran.FireAndForget(() => Rafraichir(new[] { ligne.Cle }));
        }

        private void ActualiserEffacerLogon(LigneApercu ligne, bool valeur)
        {
            // True stores a flag and false removes the entry rather than storing false. The same
            // rule applies in ActualiserNouvelIdentifiant.
            if (valeur)
            {
                Decisions.EffacerEmployeeId.Set(ligne.Cle, true);
            }
            else
            {
                Decisions.EffacerEmployeeId.Remove(ligne.Cle);
            }
            ModeleEcran.FireAndForget(() => Rafraichir(new[] { ligne.Cle }));
        }

        private void ActualiserNouvelIdentifiant(LigneApercu ligne, bool valeur)
        {
            if (valeur)
            {
                Decisions.NouvelIdentifiant.Set(ligne.Cle, true);
            }
            else
            {
                Decisions.NouvelIdentifiant.Remove(ligne.Cle);
            }
            ModeleEcran.FireAndForget(() => Rafraichir(new[] { ligne.Cle }));
        }

        private void ActualiserReponse(LigneApercu ligne, string texte)
        {
            Decisions.Reponses.Set(ligne.Cle, texte);
            ModeleEcran.FireAndForget(() => Rafraichir(new[] { ligne.Cle }));
        }

        private void ActualiserIdentifiantQuestion(LigneApercu ligne, string texte)
        {
            // For vO questions the text is stored, lowercased with invariant culture, as an
            // identifier. Other questions store it as an answer.
            if (ligne.Question?.Type == Messages.vO())
            {
                Decisions.Identifiants.Set(ligne.Cle, texte.ToLowerInvariant());
            }
            else
            {
                Decisions.Reponses.Set(ligne.Cle, texte);
            }
            ModeleEcran.FireAndForget(() => Rafraichir(new[] { ligne.Cle }));
        }

        private Task CocherToutesDeparts()
        {
            // Only modifiable lines of the Messages.ed() card are checked, and their keys are sent
            // together in one recompute.
            var cles = LignesDe(Messages.ed()).Where(l => l.Modifiable).Select(l => l.Cle).ToList();
            foreach (var cle in cles)
            {
                Decisions.Coches.Set(cle, true);
            }
            return Rafraichir(cles);
        }

        private Task NePasSupprimerAsync()
        {
            // Turns the section off and drops every check in the Messages.ee() card before
            // recomputing those keys.
            Decisions.SectionSuppressions = false;
            var lignes = LignesDe(Messages.ee());
            foreach (var ligne in lignes)
            {
                Decisions.Coches.Remove(ligne.Cle);
            }
            return Rafraichir(lignes.Select(l => l.Cle));
        }

        private Task ReproposerSuppressionsAsync()
        {
            // Turns the section back on and leaves the existing checks as they are.
            Decisions.SectionSuppressions = true;
            return Rafraichir(LignesDe(Messages.ee()).Select(l => l.Cle));
        }

        private void InverserNonGeres()
        {
            NonGeresOuverts = !NonGeresOuverts;
        }

        private void AfficherTout()
        {
            // Clears the restriction and every line's Montree flag, while the search text is kept.
            montrees = null;
            foreach (var ligne in Cache())
            {
                ligne.Montree = false;
            }
            Rebatir();
        }

        private Task AllerConfirmation() => contexte.ShowConfirmation();

        /// <summary>
        /// Continuing is allowed only while the current view's IH flag is true; it is false without
        /// a view.
        /// </summary>
        private bool PeutContinuer() => Vue?.GetBool(Messages.IH(), false) ?? false;

        private Task RevenirAsync()
        {
            // From Annulation the way back leads home. Otherwise it goes to the add screen in
            // entry mode, or to the columns screen.
            if (Annulation)
            {
                return contexte.ShowHome(null);
            }
            return contexte.Etat.Saisie ? contexte.ShowAdd() : contexte.ShowColumns(false);
        }

        private Task RevenirAccueil() => contexte.ShowHome(null);

        private Task RelireAsync() => Rafraichir(null, true);

        /// <summary>
        /// The retry button returns to the add screen in entry mode, or otherwise to the file
        /// screen.
        /// </summary>
        private Task RelancerSaisie() => contexte.Etat.Saisie ? contexte.ShowAdd() : contexte.ShowFile();

        /// <summary>Demande le fichier d'export au service puis l'enregistre à l'endroit choisi.</summary>
        private async Task ExporterAsync()
        {
            var requete = new DataBag();
            // The export request carries only the ES value of the current view.
            requete[Messages.ES()] = Vue?[Messages.ES()];
            var reponse = await contexte.SendRequest(Messages.KU(), requete).ConfigureAwait(true);
            if (Quitte)
            {
                return;
            }
            if (!reponse.IsSuccess)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage);
                return;
            }
            // The payload's IW string names the file, with Messages.ato() as fallback. Ix supplies
            // the remaining SaveFile argument.
            var nomFichier = reponse.Payload.GetString(Messages.IW()) ?? Messages.ato();
            try
            {
                var chemin = contexte.Services.SaveFile(TitleLabels.Heading18(), nomFichier, TitleLabels.Heading19(), reponse.Payload.GetString(Messages.Ix()) ?? Messages.a());
                // A null path means the save was cancelled, so no message is shown.
                if (chemin == null)
                {
                    return;
                }
                MessageZone = new MessageEcran(NiveauMessageEcran.Succes, Localizer.Format(Messages.atP(), new object[] { chemin }));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only I/O and access errors become a message; any other exception propagates to
                // the caller.
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, Localizer.Format(Messages.atp(), new object[] { ex.Message }));
            }
        }

        private bool EstCarteActive(CategorieApercu categorie) => categorie.Code == carteActive;

        private bool EstCategorieRemplie(CategorieApercu categorie) => LignesDe(categorie.Code).Count > 0;

        private void ChoisirPerimetre(string appartenance)
        {
            // The choice is saved in the state, then a recompute runs with this scope overriding
            // the view's.
            contexte.Etat.Perimetre = appartenance;
            ModeleEcran.FireAndForget(() => Rafraichir(null, false, appartenance));
        }

        /// <summary>
        /// Used only while montrees is not null, which Rebatir checks before filtering.
        /// </summary>
        private bool EstMontree(LigneApercu ligne) => montrees!.Contains(ligne.Id);

        private bool EstTrouveeParRecherche(LigneApercu ligne) => ligne.TexteRecherche.Contains(rechercheCanon);
        #endregion
    }
}
