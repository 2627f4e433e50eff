/*
 * Home-screen view model that loads the session state asynchronously and turns it into observable
 * properties and collections for the view: banners, a status line, a licence line, one primary
 * action, secondary links and up to ten applications with remaining items. InitializeAsync asks
 * the context to load server data, then hands Etat.Serveur to RefreshBanners, which clears and
 * rebuilds every displayed value from that profile. The actions built there run private async
 * handlers. Most handlers ask for confirmation, send a request through the context and stop if the
 * screen has been left. On failure they show the error in MessageZone; on success they update the
 * shared session state and navigate to another screen.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using Annotations;
using App.Commands;
using AsyncCommands;
using Core;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Conteneur observable du menu d'accueil, avec charge asynchrone.
    /// </summary>
    public sealed class ModeleAccueil : ModeleEcran
    {
        // Référence vers le contexte et l'état de la session.
        private readonly ContexteEcrans Contexte;
        private readonly EtatSession Etat;
        // Indicateur de chargement terminé.
        private bool _charge;
        // Zone de message principale.
        private MessageEcran _messageZone;
        // Ligne d'état de la session.
        private string _ligneEtat;
        // Ligne de rappel de licence.
        private string _ligneLicence;
        // Action principale de la session.
        private ActionMessage _actionPrincipale;
        // Indicateur d'affichage des aides permanentes.
        private bool _aidesVisibles;
        // Indicateur d'ouverture de la zone d'annulation.
        private bool _annulationOuverte;
        // Pile exposée en lecture seule des bandeaux de message.
        private readonly ObservableCollection<MessageEcran> _bandeaux =
            new ObservableCollection<MessageEcran>();
        // Pile exposée en lecture seule des liens secondaires.
        private readonly ObservableCollection<ActionMessage> _liens =
            new ObservableCollection<ActionMessage>();

        /// <summary>
        /// Initialise une instance à partir du contexte partagé.
        /// </summary>
        public ModeleAccueil(ContexteEcrans contexte, MessageEcran annonce = null)
        {
            // The context must not be null: its Etat is read immediately.
            Contexte = contexte;
            Etat = contexte.Etat;
            // An optional announcement passed in is shown in the main message zone before any load
            // happens.
            _messageZone = annonce;
            Titre = StringLabels.Label01();
            // The command has no async work and simply flips AnnulationOuverte; the same instance
            // is reused as one of the secondary links.
            BasculerAnnulation = new RelayCommand(() => AnnulationOuverte = !AnnulationOuverte, null);
        }

        /// <summary>
        /// Indique si l'état a été chargé.
        /// </summary>
        public bool Charge
        {
            get => _charge;
            // SetProperty is given the property name so the view is notified only through this
            // setter; all these setters are private and only this class changes them.
            private set => SetProperty(ref _charge, value, nameof(Charge));
        }

        /// <summary>
        /// Message ephemere affiche dans la zone principale, par exemple le resultat d'une action.
        /// </summary>
        public MessageEcran MessageZone
        {
            get => _messageZone;
            private set => SetProperty(ref _messageZone, value, nameof(MessageZone));
        }

        /// <summary>
        /// Pile d'alertes, visibles meme lorsque l'accueil ne bloque pas sur une session.
        /// </summary>
        public ObservableCollection<MessageEcran> Bandeaux => _bandeaux;

        /// <summary>
        /// Ligne d'état de la session en cours.
        /// </summary>
        public string LigneEtat
        {
            get => _ligneEtat;
            private set => SetProperty(ref _ligneEtat, value, nameof(LigneEtat));
        }

        /// <summary>
        /// Ligne de rappel de licence, absente lorsqu'il n'y a rien à rappeler.
        /// </summary>
        public string LigneLicence
        {
            get => _ligneLicence;
            private set => SetProperty(ref _ligneLicence, value, nameof(LigneLicence));
        }

        /// <summary>
        /// Action principale proposee par l'accueil ; elle depend de l'existence d'une session.
        /// </summary>
        public ActionMessage ActionPrincipale
        {
            get => _actionPrincipale;
            private set => SetProperty(ref _actionPrincipale, value, nameof(ActionPrincipale));
        }

        /// <summary>
        /// Liens discrets listees sous l'action principale : vérification, gestion des données et paramètres.
        /// </summary>
        public ObservableCollection<ActionMessage> Liens => _liens;

        /// <summary>
        /// Permet d'afficher ou de masquer les aides permanentes « Donnees » et « Écrit ».
        /// </summary>
        public bool AidesVisibles
        {
            get => _aidesVisibles;
            private set => SetProperty(ref _aidesVisibles, value, nameof(AidesVisibles));
        }

        /// <summary>
        /// Détermine si la zone d'annulation de modification est ouverte.
        /// </summary>
        public bool AnnulationOuverte
        {
            get => _annulationOuverte;
            private set => SetProperty(ref _annulationOuverte, value, nameof(AnnulationOuverte));
        }

        /// <summary>
        /// Commande basculant l'affichage de la zone d'annulation.
        /// </summary>
        public RelayCommand BasculerAnnulation { get; }

        /// <summary>
        /// Applications ayant encore des départs restants, dix au plus.
        /// </summary>
        public ObservableCollection<ActionMessage> ApplicationsAvecDeparts { get; } =
            new ObservableCollection<ActionMessage>();

        /// <summary>
        /// Indique qu'aucune application n'a de départ restant.
        /// </summary>
        public bool AucunDepartRecent => ApplicationsAvecDeparts.Count == 0;

        /// <summary>
        /// Aide permanente placee sous l'action « Donnees ».
        /// </summary>
        public string AideDonnees => StringLabels.Label30();

        /// <summary>
        /// Aide permanente placee sous l'action « Donnees ».
        /// </summary>
        public string AideDonneesTexte => StringLabels.Label31();

        /// <summary>
        /// Aide permanente placee sous l'action « Écrit ».
        /// </summary>
        public string AideEcrit => StringLabels.Label32();

        /// <summary>
        /// Aide permanente placee sous l'action « Écrit ».
        /// </summary>
        public string AideEcritTexte => StringLabels.Label33();

        /// <summary>
        /// Message informatif affiche quand les applications courantes n'ont pas fourni de depart.
        /// </summary>
        public string TexteAucunDepart => StringLabels.Label34();

        /// <summary>
        /// Etiquette du groupe expose dans le balisage accessible.
        /// </summary>
        public string LibelleAutresActions => StringLabels.Label29();

        /// <summary>
        /// Charge l'état de session, mémorise le résultat et l'expose à l'interface.
        /// </summary>
        public override async Task InitializeAsync()
        {
            // Resetting first makes a retry, which re-enters this same method, show the loading
            // state again.
            Charge = false;
            // ConfigureAwait(true) keeps the continuation on the captured context, so the
            // observable collections and properties below are updated from there.
            var resultat = await Contexte.LoadServer().ConfigureAwait(true);
            // If the screen was left while the load was pending, nothing is touched, so a stale
            // load never writes into a screen that is no longer shown.
            if (Quitte)
            {
                return;
            }

            // On failure the banner list holds only the error, with a retry action whose command
            // runs InitializeAsync again from the start.
            if (!resultat.IsSuccess)
            {
                Bandeaux.Clear();
                Bandeaux.Add(
                    new MessageEcran(
                        NiveauMessageEcran.Erreur,
                        resultat.ErrorMessage,
                        new[]
                        {
                            new ActionMessage(
                                StringLabels.Label03(),
                                new AsyncRelayCommand(InitializeAsync, null),
                                GenreBouton.Principal,
                                "reessayerChargement")
                        },
                        null,
                        null,
                        null));
                // Loading is marked finished even on failure, so the view leaves its loading state
                // and shows the error banner.
                Charge = true;
                return;
            }

            // RefreshBanners reads the profile kept in the session state after the load, not the
            // result object returned by LoadServer.
            RefreshBanners(Etat.Serveur);
            Charge = true;
        }

        /// <summary>
        /// Remplace toutes les propriétés affichées par la dernière lecture d'état.
        /// </summary>
        public void RefreshBanners(AccountProfile etat)
        {
            // A re-association banner is offered only when no re-association is already under way
            // and the profile label matches one of two codes; for example a label equal to
            // CodeNoMatch with Etat.Reassociation false gives true, and the same label with
            // Reassociation true gives false.
            var reassociationPossible = !Etat.Reassociation &&
                (etat.Label == Resources.Messages.CodeVerrouApplWithConfig() ||
                    etat.Label == Resources.Messages.CodeNoMatch());
            // The verified flag drives the status line, the primary action, the extra links and
            // the visibility of the permanent help texts.
            var valide = etat.IsVerified;
            // Les bandeaux sont recalculés intégralement à partir de l'état.
            Bandeaux.Clear();
            if (reassociationPossible)
            {
                // The message text depends on which of the two codes matched; the two actions
                // import settings, with ReafficherMessageAccueil as callback, or show the secret
                // screen.
                Bandeaux.Add(
                    new MessageEcran(
                        NiveauMessageEcran.Erreur,
                        etat.Label == Resources.Messages.CodeVerrouApplWithConfig()
                        ? StringLabels.Label02()
                        : StringLabels.Label05(),
                        new[]
                        {
                            new ActionMessage(StringLabels.Label06(), new AsyncRelayCommand(() => ActionsReglages.ImportSettings(Contexte, ReafficherMessageAccueil), null), GenreBouton.Principal, "reparerAccueil"),
                            new ActionMessage(StringLabels.Label07(), new AsyncRelayCommand(() => Contexte.ShowSecret(), null), GenreBouton.Secondaire, "effacerSessionActuelle")
                        },
                        Resources.Messages.IdBandeauReassociation(),
                        null,
                        null));
            }

            // While a re-association is under way only an informational banner is added, and it
            // has no actions.
            if (Etat.Reassociation)
            {
                Bandeaux.Add(
                    new MessageEcran(
                        NiveauMessageEcran.Information,
                        StringLabels.Label08(),
                        null,
                        null,
                        null,
                        null));
            }

            // A plan yields one warning banner whose actions depend on AutoRenew; the plan object
            // is captured by the action lambdas, so clicks act on the plan read during this
            // refresh.
            if (etat.Plan != null)
            {
                var donnees = etat.Plan;
                // When there is no billing cycle the source part of the text is the empty message
                // resource, so the description still concatenates cleanly.
                var sourceEcrasee = donnees.BillingCycle != null
                    ? Localizer.Format(Resources.Messages.FormatSourceNommee(), CodeFormatter.FormatDateWithNote(donnees.BillingCycle))
                    : Resources.Messages.Vide();
                // The description is the label, the optional source part, then MaxUsers and
                // MaxProjects formatted into one message.
                var description =
                    $"{StringLabels.Label09()}{sourceEcrasee}{Localizer.Format(Resources.Messages.FormatActionsMemorisees(), CodeFormatter.FormatNumber(donnees.MaxUsers), CodeFormatter.FormatNumber(donnees.MaxProjects))}";
                // Without auto-renewal the only action is erasing the source, and the text gets an
                // access note and a closing label appended.
                if (!donnees.AutoRenew)
                {
                    // The access note is chosen by comparing the plan description to one resource
                    // value; any other description gets the second label.
                    var texteAcces = donnees.Description == Resources.Messages.AccesAnnulationIntuitive()
                        ? StringLabels.Label10()
                        : StringLabels.Label11();
                    Bandeaux.Add(
                        new MessageEcran(
                            NiveauMessageEcran.Alerte,
                            description + texteAcces + StringLabels.Label12(),
                            new[]
                            {
                                new ActionMessage(StringLabels.Label14(), new AsyncRelayCommand(() => EffacerFichierSourceDepart(donnees), null), GenreBouton.Principal, "effacerFichierSourceDepart")
                            },
                            Resources.Messages.IdBandeauDernierDepart(),
                            null,
                            null));
                }
                else
                {
                    // With auto-renewal, resuming through consultation becomes the primary button
                    // and erasing is demoted to secondary.
                    Bandeaux.Add(
                        new MessageEcran(
                            NiveauMessageEcran.Alerte,
                            description,
                            new[]
                            {
                                new ActionMessage(StringLabels.Label13(), new AsyncRelayCommand(() => DemarrerSessionParConsultation(donnees), null), GenreBouton.Principal, "accederExportReparer"),
                                new ActionMessage(StringLabels.Label14(), new AsyncRelayCommand(() => EffacerFichierSourceDepart(donnees), null), GenreBouton.Secondaire, "effacerFichierSourceDepart")
                            },
                            Resources.Messages.IdBandeauDernierDepart(),
                            null,
                            null));
                }
            }

            // A status code above zero is used as a count of records; null status or a code of
            // zero or less shows nothing.
            if (etat.Status != null && etat.Status.Code > 0)
            {
                // The retention days are copied into a local, and the purge lambda captures that
                // local, so the purge uses the value read during this refresh even if the state
                // changes later.
                var joursFiches = Etat.FichesConservationJours;
                var nombreFiches = etat.Status.Code;
                // Counts of two or more use the plural format with the invariant number, for
                // example 3 gives the plural format filled with 3, while a count of 1 uses the
                // translated singular key.
                var texteFiches = Localizer.Format(
                    Resources.Messages.FormatBandeauFiches(),
                    nombreFiches >= 2
                        ? Localizer.Format(Resources.Messages.FormatPlusieursFiches(), nombreFiches.ToString(CultureInfo.InvariantCulture))
                        : Localizer.Translate(Resources.Messages.CleUneFiche()),
                    joursFiches.ToString(CultureInfo.InvariantCulture));
                Bandeaux.Add(
                    new MessageEcran(
                        NiveauMessageEcran.Alerte,
                        texteFiches,
                        new[]
                        {
                            new ActionMessage(
                                StringLabels.Label15(),
                                new AsyncRelayCommand(() => PurgerFiches(joursFiches), null),
                                GenreBouton.Secondaire,
                                Resources.Messages.IdPurgerFiches())
                        },
                        null,
                        null,
                        null));
            }

            // Unlike the records banner, the purge lambda here reads Etat.JournauxConservationMois
            // again when clicked, so text and purge can differ if that value changes in between.
            if (etat.Limit > 0)
            {
                Bandeaux.Add(
                    new MessageEcran(
                        NiveauMessageEcran.Information,
                        Localizer.Format(
                            Resources.Messages.FormatBandeauJournaux(),
                            Etat.JournauxConservationMois.ToString(CultureInfo.InvariantCulture)),
                        new[]
                        {
                            new ActionMessage(
                                StringLabels.Label15(),
                                new AsyncRelayCommand(() => PurgerJournaux(Etat.JournauxConservationMois), null),
                                GenreBouton.Secondaire,
                                "verifierJournaux")
                        },
                        null,
                        null,
                        null));
            }

            // This informational banner appears only when OptIn compares equal to false and the
            // profile is not named; it carries an identifier and two extra labels but no actions.
            if (etat.OptIn == false && !etat.IsNamed)
            {
                Bandeaux.Add(
                    new MessageEcran(
                        NiveauMessageEcran.Information,
                        StringLabels.Label16(),
                        null,
                        "parametresEmpechentVerrou",
                        StringLabels.Label18(),
                        StringLabels.Label17()));
            }

            // Each session alert becomes a banner, except those whose server value is the
            // licence-expiration key, which this loop skips.
            foreach (var alerte in etat.Sessions)
            {
                if (alerte.GetServer() == "verrou.expirationLicence")
                {
                    continue;
                }

                // The level is Error only when the login value equals the error-level resource;
                // anything else is shown as a warning, and the banner id is built from the server
                // value.
                Bandeaux.Add(
                    new MessageEcran(
                        alerte.GetLogin() == Resources.Messages.NiveauErreur()
                            ? NiveauMessageEcran.Erreur
                            : NiveauMessageEcran.Alerte,
                        alerte.GetBase(),
                        null,
                        "etatAlerte" + alerte.GetServer(),
                        null,
                        null));
            }

            // The status line exists only for a verified profile: the retry count with singular or
            // plural units, a separator, then either the formatted reference date or a fallback
            // label; otherwise it is null.
            LigneEtat = valide
                ? string.Concat(
                    CodeFormatter.FormatNumberWithUnits(
                        etat.RetryCount,
                        Localizer.Translate(Resources.Messages.CleDureeSingulier()),
                        Localizer.Translate(Resources.Messages.CleDureePluriel())),
                    Resources.Messages.SepMot(),
                    etat.Reference != null
                        ? Localizer.Format(Resources.Messages.FormatVerrouLe(), CodeFormatter.FormatDate(etat.Reference))
                        : StringLabels.Label19())
                : null;
            // The licence line is computed by the static builder below and may be null.
            LigneLicence = BuildLicenceLine(etat);
            // The primary action has three cases: none while a re-association banner is offered, a
            // settings action when unverified, otherwise a file action.
            if (reassociationPossible)
            {
                ActionPrincipale = null;
            }
            else if (!valide)
            {
                ActionPrincipale = new ActionMessage(
                    StringLabels.Label20(),
                    new AsyncRelayCommand(() => Contexte.ShowSettings(null), null),
                    GenreBouton.Principal,
                    Resources.Messages.IdActionPrincipale());
            }
            else
            {
                // When a plan banner was added, the file action is demoted to secondary.
                ActionPrincipale = new ActionMessage(
                    StringLabels.Label21(),
                    new AsyncRelayCommand(() => Contexte.ShowFile(), null),
                    etat.Plan == null ? GenreBouton.Principal : GenreBouton.Secondaire,
                    Resources.Messages.IdActionPrincipale());
            }

            // Links are rebuilt from empty on every refresh, so repeated refreshes never duplicate
            // entries.
            Liens.Clear();
            // These five links are added only for a verified profile with no re-association
            // pending.
            if (valide && !reassociationPossible)
            {
                Liens.Add(
                    new ActionMessage(
                        StringLabels.Label22(),
                        new AsyncRelayCommand(() => Contexte.ShowAdd(), null),
                        GenreBouton.Discret,
                        "appliquerAnnulation"));
                // This link reuses the toggle command rather than opening a screen.
                Liens.Add(
                    new ActionMessage(
                        StringLabels.Label23(),
                        BasculerAnnulation,
                        GenreBouton.Discret,
                        "annulerModification"));
                Liens.Add(
                    new ActionMessage(
                        StringLabels.Label24(),
                        new AsyncRelayCommand(() => Contexte.ShowSettings(null), null),
                        GenreBouton.Discret,
                        "rechercherErreurs"));
                Liens.Add(
                    new ActionMessage(
                        StringLabels.Label25(),
                        new AsyncRelayCommand(() => Contexte.ShowFiches(), null),
                        GenreBouton.Discret,
                        "afficherUtilitaires"));
                Liens.Add(
                    new ActionMessage(
                        StringLabels.Label26(),
                        new AsyncRelayCommand(() => Contexte.ShowJournals(), null),
                        GenreBouton.Discret,
                        "modifierConfiguration"));
            }

            // These two links are always present, whatever the profile state.
            Liens.Add(
                new ActionMessage(
                    FormatStrings.TitleText18(),
                    new AsyncRelayCommand(() => Contexte.ShowLicence(), null),
                    GenreBouton.Discret,
                    "afficherAPropos"));
            Liens.Add(
                new ActionMessage(
                    StringLabels.Label27(),
                    new RelayCommand(Contexte.Services.OuvrirContribuer, null),
                    GenreBouton.Discret,
                    "ouvrirContributions"));
            // The final-step link is added only for a named profile, the same condition that
            // suppresses the licence line.
            if (etat.IsNamed)
            {
                Liens.Add(
                    new ActionMessage(
                        StringLabels.Label28(),
                        new AsyncRelayCommand(RepasserDepartFinal, null),
                        GenreBouton.Discret,
                        "repasserDepartFinal"));
            }

            // The help texts are shown only for a verified profile.
            AidesVisibles = valide;
            ApplicationsAvecDeparts.Clear();
            var afficheApplications = 0;
            // Applications whose count is zero or less are skipped without using one of the ten
            // slots.
            foreach (var application in etat.Devices)
            {
                if (application.GetCount() <= 0)
                {
                    continue;
                }

                // The counter is pre-incremented only for kept applications, so the eleventh one
                // breaks the loop; with twelve positive entries, the first ten are added and the
                // rest ignored.
                if (++afficheApplications > 10)
                {
                    break;
                }

                // Each line shows the formatted date and count, and its command opens the
                // cancellation groups of that application; the application label is appended to
                // the action identifier.
                ApplicationsAvecDeparts.Add(
                    new ActionMessage(
                        Localizer.Format(
                            Resources.Messages.FormatLigneApplication(),
                            CodeFormatter.FormatDate(application.Date),
                            CodeFormatter.FormatNumberWithUnits(
                                application.GetCount(),
                                Localizer.Translate(Resources.Messages.CleDepartUn()),
                                Localizer.Translate(Resources.Messages.CleDepartsPlusieurs()))),
                        new AsyncRelayCommand(() => AfficherGroupesAnnulation(application), null),
                        GenreBouton.Secondaire,
                        "afficherGroupesParApplication:" + application.GetLabel()));
            }

            // AucunDepartRecent is computed from the collection and has no setter, so its change
            // is raised explicitly once the list is rebuilt.
            OnPropertyChanged(nameof(AucunDepartRecent));
        }

        /// <summary>
        /// Construit la ligne de rappel de licence à partir de l'état.
        /// </summary>
        public static string BuildLicenceLine(AccountProfile etat)
        {
            // Static and side-effect free: the result depends only on the profile passed in.
            var erreur = etat.Contact;
            // Returns null for a named profile, a missing contact or the unknown category, which
            // leaves LigneLicence empty.
            if (etat.IsNamed || erreur == null || erreur.Name == Resources.Messages.CategorieInconnue())
            {
                return null;
            }

            // The expired category builds a detailed line; every other category only gets a
            // translated nature plus a fixed label.
            if (erreur.Name == Resources.Messages.CategorieLicenceExpiree())
            {
                var jours = erreur.Number;
                // The plural format is used for two days or more, the singular one for any lower
                // value including zero, and the empty resource when no number is present; for
                // example 5 gives the plural format with 5.
                var joursTexte = jours.HasValue
                    ? Localizer.Format(
                        jours.Value >= 2
                            ? Resources.Messages.FormatJoursPluriel()
                            : Resources.Messages.FormatJourSingulier(),
                        CodeFormatter.FormatNumber(jours.Value))
                    : Resources.Messages.Vide();
                // The street falls back to an absent-value resource and the city part is empty
                // when City is null, so the format always receives four arguments.
                return Localizer.Format(
                    Resources.Messages.FormatLigneLicence(),
                    erreur.Street ?? Resources.Messages.ValeurAbsente(),
                    erreur.City == null
                        ? Resources.Messages.Vide()
                        : Localizer.Format(Resources.Messages.FormatVille(), erreur.City),
                    CodeFormatter.FormatDate(erreur.PostalCode),
                    joursTexte);
            }

            // Categories are matched in order against fixed resources; any category not listed
            // falls back to the generic status key.
            string nature;
            var categorie = erreur.Name;
            if (categorie == Resources.Messages.CategorieTempsEcoule())
            {
                nature = Localizer.Translate(Resources.Messages.CleNatureTempsEcoule());
            }
            else if (categorie == Resources.Messages.CategorieVerrou3())
            {
                nature = Localizer.Translate(Resources.Messages.CleNatureVerrou3());
            }
            else if (categorie == Resources.Messages.CategorieVerrou4())
            {
                nature = Localizer.Translate(Resources.Messages.CleNatureVerrou4());
            }
            else if (categorie == Resources.Messages.CategorieVerrou5())
            {
                nature = Localizer.Translate(Resources.Messages.CleNatureVerrou5());
            }
            else if (categorie == Resources.Messages.CategorieVerrou6())
            {
                nature = Localizer.Translate(Resources.Messages.CleNatureVerrou6());
            }
            else
            {
                nature = Localizer.Translate(Resources.Messages.CleNatureStatut());
            }

            // The same label is appended to every non-expired category.
            return nature + StringLabels.Label36();
        }

        /// <summary>
        /// Builds a request payload holding a single key and value.
        /// </summary>
        private static DataBag CreerDonnees(string cle, object valeur)
        {
            var donnees = new DataBag();
            donnees[cle] = valeur;
            return donnees;
        }

        /// <summary>
        /// Shows a waiting message, asks the server to resume from the plan, then opens the
        /// application screen with counters taken from the plan and the response.
        /// </summary>
        private async Task DemarrerSessionParConsultation(SubscriptionPlan donnees)
        {
            MessageZone = new MessageEcran(NiveauMessageEcran.Information, StringLabels.Label37(), null, null, null, null);
            // The plan identifier is the only data sent.
            var resultat = await Contexte.SendRequest(
                "accederExportReparer",
                CreerDonnees(Resources.Messages.CleDepart(), donnees.PlanId)).ConfigureAwait(true);
            // Leaving the screen during the request stops here, before any message or state is
            // written.
            if (Quitte)
            {
                return;
            }

            // A retry button is offered only when the error code equals the retryable code; its
            // command calls this method again with the same plan.
            if (!resultat.IsSuccess)
            {
                MessageZone = new MessageEcran(
                    NiveauMessageEcran.Erreur,
                    resultat.ErrorMessage,
                    resultat.ErrorCode == Resources.Messages.CodeErreurReessayable()
                        ? new[]
                        {
                            new ActionMessage(
                                StringLabels.Label03(),
                                new AsyncRelayCommand(() => DemarrerSessionParConsultation(donnees), null),
                                GenreBouton.Secondaire,
                                Resources.Messages.IdReessayerReouverture())
                        }
                        : null,
                    null,
                    null,
                    null);
                return;
            }

            // The session state is replaced before navigating so the next screen reads the plan
            // identifier and MaxProjects from it, and any previous abandon value is cleared.
            Etat.Application = new EtatApplication(donnees.PlanId, donnees.MaxProjects, null, null, null);
            Etat.Abandon = null;
            // Incertaines falls back to 0 when the response payload lacks the key.
            await Contexte.ShowApplication(new ParametresApplication
            {
                Reprise = true,
                Faites = donnees.MaxUsers,
                Incertaines = resultat.Payload.GetInt(Resources.Messages.CleIncertaines(), 0)
            }).ConfigureAwait(true);
        }

        /// <summary>
        /// Erases the source after confirmation and returns home with a success message; the
        /// confirmation text shows the plan's MaxUsers count.
        /// </summary>
        private async Task EffacerFichierSourceDepart(SubscriptionPlan donnees)
        {
            var confirmation = await Contexte.Services.ConfirmAsync(
                StringLabels.Label38(),
                Localizer.Format(Resources.Messages.FormatConfirmerEffacement(), CodeFormatter.FormatNumber(donnees.MaxUsers)),
                StringLabels.Label14(),
                true,
                null).ConfigureAwait(true);
            // Declining the confirmation sends nothing and leaves the screen unchanged.
            if (!confirmation)
            {
                return;
            }

            var resultat = await Contexte.SendRequest(
                "effacerFichierSourceDepart",
                CreerDonnees(Resources.Messages.CleDepart(), donnees.PlanId)).ConfigureAwait(true);
            if (Quitte)
            {
                return;
            }

            // A failure stays on this screen and shows the error message without actions.
            if (!resultat.IsSuccess)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, resultat.ErrorMessage, null, null, null, null);
                return;
            }

            // The deleted count comes from the response payload and falls back to 0 when absent.
            await Contexte.ShowHome(
                new MessageEcran(
                    NiveauMessageEcran.Succes,
                    Localizer.Format(
                        Resources.Messages.FormatSourceEffacee(),
                        CodeFormatter.FormatNumber(resultat.Payload.GetInt(Resources.Messages.CleEffaces(), 0))),
                    null,
                    null,
                    null,
                    null)).ConfigureAwait(true);
        }

        /// <summary>
        /// Purges records older than the given number of days after confirmation, then returns home
        /// with the deleted count.
        /// </summary>
        private async Task PurgerFiches(int jours)
        {
            var confirmation = await Contexte.Services.ConfirmAsync(
                StringLabels.Label39(),
                Localizer.Format(Resources.Messages.FormatConfirmerPurgeFiches(), jours.ToString(CultureInfo.InvariantCulture)),
                Localizer.Translate(Resources.Messages.CleBoutonPurger()),
                true,
                null).ConfigureAwait(true);
            if (!confirmation)
            {
                return;
            }

            // The day count is sent under the days key as an integer.
            var resultat = await Contexte.SendRequest(
                Resources.Messages.RequetePurgerFiches(),
                CreerDonnees(Resources.Messages.CleJours(), jours)).ConfigureAwait(true);
            if (Quitte)
            {
                return;
            }

            if (!resultat.IsSuccess)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, resultat.ErrorMessage, null, null, null, null);
                return;
            }

            // The message is the count with singular or plural unit followed by the deleted
            // suffix; a missing count reads as 0.
            await Contexte.ShowHome(
                new MessageEcran(
                    NiveauMessageEcran.Succes,
                    string.Concat(
                        CodeFormatter.FormatNumberWithUnits(
                            resultat.Payload.GetInt(Resources.Messages.CleSupprimes(), 0),
                            Localizer.Translate(Resources.Messages.CleFicheUne()),
                            Localizer.Translate(Resources.Messages.CleFichesPlusieurs())),
                        Resources.Messages.SuffixeSupprimes()),
                    null,
                    null,
                    null,
                    null)).ConfigureAwait(true);
        }

        /// <summary>
        /// Same flow as PurgerFiches, but keyed by months and with journal unit names.
        /// </summary>
        private async Task PurgerJournaux(int mois)
        {
            var confirmation = await Contexte.Services.ConfirmAsync(
                StringLabels.Label40(),
                Localizer.Format(Resources.Messages.FormatConfirmerPurgeJournaux(), mois.ToString(CultureInfo.InvariantCulture)),
                Localizer.Translate(Resources.Messages.CleBoutonPurger()),
                true,
                null).ConfigureAwait(true);
            if (!confirmation)
            {
                return;
            }

            // The month count is sent under the months key.
            var resultat = await Contexte.SendRequest(
                Resources.Messages.RequetePurgerJournaux(),
                CreerDonnees(Resources.Messages.CleMois(), mois)).ConfigureAwait(true);
            if (Quitte)
            {
                return;
            }

            if (!resultat.IsSuccess)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, resultat.ErrorMessage, null, null, null, null);
                return;
            }

            await Contexte.ShowHome(
                new MessageEcran(
                    NiveauMessageEcran.Succes,
                    string.Concat(
                        CodeFormatter.FormatNumberWithUnits(
                            resultat.Payload.GetInt(Resources.Messages.CleSupprimes(), 0),
                            Localizer.Translate(Resources.Messages.CleJournalUn()),
                            Localizer.Translate(Resources.Messages.CleJournauxPlusieurs())),
                        Resources.Messages.SuffixeSupprimes()),
                    null,
                    null,
                    null,
                    null)).ConfigureAwait(true);
        }

        /// <summary>
        /// Loads the cancellation groups for one application and opens the preview screen on them.
        /// </summary>
        private async Task AfficherGroupesAnnulation(DirectoryEntry application)
        {
            // The waiting message is shown before the request and is replaced only when the
            // request fails.
            MessageZone = new MessageEcran(NiveauMessageEcran.Information, StringLabels.Label41(), null, null, null, null);
            var resultat = await Contexte.SendRequest(
                Resources.Messages.RequeteGroupesAnnulation(),
                CreerDonnees(Resources.Messages.CleApplication(), application.GetLabel())).ConfigureAwait(true);
            if (Quitte)
            {
                return;
            }

            // Only one error code is shown as an error; every other failure is shown as
            // information.
            if (!resultat.IsSuccess)
            {
                MessageZone = new MessageEcran(
                    resultat.ErrorCode == Resources.Messages.CodeErreurGroupes()
                        ? NiveauMessageEcran.Erreur
                        : NiveauMessageEcran.Information,
                    resultat.ErrorMessage,
                    null,
                    null,
                    null,
                    null);
                return;
            }

            // The session state is reset first; the view data and the source bag describing the
            // application are then set on the reset state before the preview opens.
            Etat.Reset();
            Etat.Vue = resultat.Payload;
            var source = new DataBag();
            source[Resources.Messages.CleDepart()] = application.GetLabel();
            source[Resources.Messages.CleDate()] = application.Date;
            source[Resources.Messages.CleRestants()] = application.GetCount();
            Etat.AnnulationSource = source;
            await Contexte.ShowPreview(null).ConfigureAwait(true);
        }

        /// <summary>
        /// Replays the final step after confirmation; the request carries no data.
        /// </summary>
        private async Task RepasserDepartFinal()
        {
            var confirmation = await Contexte.Services.ConfirmAsync(
                StringLabels.Label42(),
                StringLabels.Label43(),
                Localizer.Translate(Resources.Messages.CleBoutonRepasser()),
                true,
                null).ConfigureAwait(true);
            if (!confirmation)
            {
                return;
            }

            var resultat = await Contexte.SendRequest(
                Resources.Messages.RequeteRepasserDepartFinal(),
                null).ConfigureAwait(true);
            if (Quitte)
            {
                return;
            }

            if (!resultat.IsSuccess)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, resultat.ErrorMessage, null, null, null, null);
                return;
            }

            // On success the configuration is cleared and re-association ended before the reset,
            // so the home screen reloads without either.
            Etat.Configuration = null;
            Etat.Reassociation = false;
            Etat.Reset();
            await Contexte.ShowHome(
                new MessageEcran(NiveauMessageEcran.Succes, StringLabels.Label44(), null, null, null, null)).ConfigureAwait(true);
        }

        /// <summary>
        /// Passed to ImportSettings as a callback so it can show its result in this screen's
        /// message zone.
        /// </summary>
        private void ReafficherMessageAccueil(MessageEcran message) => MessageZone = message;
    }
}
