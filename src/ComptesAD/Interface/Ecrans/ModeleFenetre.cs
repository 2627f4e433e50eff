using Annotations;
using App.Commands;
using AsyncCommands;
using Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>Pilote tous les états de la fenêtre : la navigation entre les écrans, la licence, le verrouillage et les messages du moteur.</summary>
    public sealed class ModeleFenetre : ObservableObject
    {
        /// <summary>Le nom du produit.</summary>
        public const string ProductName = "Gallano";

        /// <summary>L'intervalle de contrôle de l'inactivité.</summary>
        public static readonly TimeSpan checkInterval = TimeSpan.FromSeconds(15);

        private readonly IDialogService _serviceDialogue;
        private readonly IAppHost _hote;
        private readonly IScheduler _planificateur;
        private readonly IUnlockVerifier? _verificateur;
        private readonly TimeSpan _dureeVerrouillage;
        private readonly int _minutesVerrouillage;
        private readonly ModeleDemarrage _demarrage = new ModeleDemarrage();

        private bool _activite;
        private TimeSpan _inactivite;
        private bool _verrouillageDemarre;
        private bool _verrouille;
        private bool _arrete;

        /// <summary>Échecs successifs pendant le verrouillage.</summary>
        private int _echecsSession;

        private GenreMode _genreMode;
        private string _textePrincipal = Resources.Messages.Defaut();
        private string? _texteDetail;
        private string? _infobulleProduit;
        private string _titreFenetre = Resources.Messages.TitreApplication();
        private string _titreAvantVerrou = Resources.Messages.TitreApplication();
        private string? _messageVerrou;
        private MessageEcran? _messageMoteur;
        private MessageEcran? _messageDossierOutil;

        /// <summary>
        /// Crée le modèle de la fenêtre.
        /// </summary>
        /// <param name="serviceDialogue">Le service qui transmet les requêtes.</param>
        /// <param name="hote">L'hôte de l'application.</param>
        /// <param name="planificateur">Le planificateur des contrôles d'inactivité.</param>
        /// <param name="verificateur">Le vérificateur utilisé pour déverrouiller.</param>
        /// <param name="minutesVerrouillage">La durée d'inactivité, en minutes, avant verrouillage.</param>
        public ModeleFenetre(IDialogService serviceDialogue, IAppHost hote, IScheduler planificateur, IUnlockVerifier? verificateur = null, int minutesVerrouillage = 30)
        {
            _serviceDialogue = serviceDialogue;
            _hote = hote;
            _planificateur = planificateur;
            _verificateur = verificateur;
            _dureeVerrouillage = TimeSpan.FromMinutes(minutesVerrouillage);
            _minutesVerrouillage = minutesVerrouillage;

            Deverrouiller = new AsyncRelayCommand(ReessayerDeverrouillageAsync, PeutDeverrouiller);
            Etat = new EtatSession();
            Navigation = new Navigation();
            Contexte = new ContexteEcrans(Etat, serviceDialogue, hote, planificateur, Navigation);
            Contexte.ImpressionChanged += SurImpressionModifiee;
            Navigation.AddScreenChanged(SurEcranModifie);
            Quitter = new AsyncRelayCommand(QuitterAsync, PeutQuitter);
        }

        /// <summary>Le texte principal de la décoration en essai.</summary>
        public static string TexteEssai
        {
            get { return Localizer.Translate(Resources.Messages.StatutEssai()); }
        }

        /// <summary>Le texte principal de la décoration en lecture seule.</summary>
        public static string TexteLectureSeule
        {
            get { return Localizer.Translate(Resources.Messages.StatutLectureSeule()); }
        }

        private void MettreAJourTitre()
        {
            // Falls back to the application title when there is no screen or its title is empty.
            string titre = Navigation.EcranCourant == null || Navigation.EcranCourant.Titre.Length == 0
                ? Resources.Messages.TitreApplication()
                : Resources.Messages.PrefixeTitreFenetre() + Navigation.EcranCourant.Titre;
            // While locked, the newest screen title is only stored, so the lock title stays
            // visible and unlocking restores the up-to-date title.
            if (_verrouille)
            {
                _titreAvantVerrou = titre;
                return;
            }
            TitreFenetre = titre;
        }

        /// <summary>L'état de la session de travail.</summary>
        public EtatSession Etat { get; }

        /// <summary>Le contexte commun que chaque écran reçoit à sa création.</summary>
        public ContexteEcrans Contexte { get; }

        /// <summary>La navigation par passage d'écran à écran.</summary>
        public Navigation Navigation { get; }

        /// <summary>La commande de fermeture de l'application.</summary>
        public AsyncRelayCommand Quitter { get; }

        /// <summary>La commande qui permet de réessayer de déverrouiller.</summary>
        public AsyncRelayCommand Deverrouiller { get; }

        /// <summary>La durée d'inactivité, en minutes, avant verrouillage.</summary>
        public int MinutesVerrouillage
        {
            get { return _minutesVerrouillage; }
        }

        /// <summary>Vrai si l'application est verrouillée.</summary>
        public bool Verrouille
        {
            get { return _verrouille; }
            private set
            {
                // SetProperty reports a change only when the value differs, so dependent
                // notifications and the unlock command refresh fire once per real transition.
                if (SetProperty(ref _verrouille, value, Resources.Messages.NomVerrouille()))
                {
                    base.OnPropertyChanged(Resources.Messages.NomDeverrouille());
                    base.OnPropertyChanged(Resources.Messages.NomEcranAffiche());
                    Deverrouiller.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>L'écran que la fenêtre affiche (null quand l'application est verrouillée).</summary>
        public ModeleEcran? EcranAffiche
        {
            // Returning null while locked hides the current screen without releasing it from the
            // navigation.
            get { return _verrouille ? null : Navigation.EcranCourant; }
        }

        /// <summary>Vrai si l'application est déverrouillée (sert au masquage du contenu).</summary>
        public bool Deverrouille
        {
            get { return !_verrouille; }
        }

        /// <summary>Le titre du verrouillage.</summary>
        public string TitreVerrou
        {
            get { return LabelStrings.LabelText01(); }
        }

        /// <summary>Le texte de la raison du verrouillage.</summary>
        public string RaisonVerrou
        {
            get { return LabelStrings.FormatIndex(MinutesVerrouillage); }
        }

        /// <summary>Le masque du champ de saisie du mot de passe.</summary>
        public string MasqueVerrou
        {
            get { return LabelStrings.LabelText04(); }
        }

        /// <summary>La consigne affichée au-dessus du champ.</summary>
        public string ConsigneVerrou
        {
            // Without a verifier, the prompt is built from the default message.
            get { return LabelStrings.FormatLabel(_verificateur?.GetPrompt() ?? Resources.Messages.Defaut()); }
        }

        /// <summary>Le retour d'une tentative infructueuse, ou null.</summary>
        public string? MessageVerrou
        {
            get { return _messageVerrou; }
            private set { SetProperty(ref _messageVerrou, value, Resources.Messages.NomMessageVerrou()); }
        }

        /// <summary>Affichage du mode de la décoration.</summary>
        public GenreMode Mode
        {
            get { return _genreMode; }
            private set { SetProperty(ref _genreMode, value, Resources.Messages.NomMode()); }
        }

        /// <summary>Le texte principal de la décoration.</summary>
        public string TextePrincipal
        {
            get { return _textePrincipal; }
            private set { SetProperty(ref _textePrincipal, value, Resources.Messages.NomTextePrincipal()); }
        }

        /// <summary>Le détail de la décoration.</summary>
        public string? TexteDetail
        {
            get { return _texteDetail; }
            private set { SetProperty(ref _texteDetail, value, Resources.Messages.NomTexteDetail()); }
        }

        /// <summary>L'infobulle de la décoration.</summary>
        public string? InfobulleProduit
        {
            get { return _infobulleProduit; }
            private set { SetProperty(ref _infobulleProduit, value, Resources.Messages.NomInfobulleProduit()); }
        }

        /// <summary>Le titre de la fenêtre.</summary>
        public string TitreFenetre
        {
            get { return _titreFenetre; }
            private set { SetProperty(ref _titreFenetre, value, Resources.Messages.NomTitreFenetre()); }
        }

        /// <summary>Le message d'une décoration exposée par le moteur.</summary>
        public MessageEcran? MessageMoteur
        {
            get { return _messageMoteur; }
            private set { SetProperty(ref _messageMoteur, value, Resources.Messages.NomMessageMoteur()); }
        }

        /// <summary>Vrai quand l'outil est arrêté, ce qui ferme la fenêtre.</summary>
        public bool Arrete
        {
            get { return _arrete; }
            private set
            {
                if (SetProperty(ref _arrete, value, Resources.Messages.NomArrete()))
                {
                    Quitter.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>Affiche l'écran de démarrage.</summary>
        /// <returns>La tâche de la navigation.</returns>
        public Task ShowStartup()
        {
            return Navigation.NavigateAsync(_demarrage);
        }

        /// <summary>Reçoit un message du moteur.</summary>
        /// <param name="message">Le message à afficher.</param>
        public void OnEngineMessage(MessageEcran message)
        {
            // While the startup screen is current, every message goes to it whatever its level;
            // afterwards only errors reach the banner and other levels are dropped.
            if (Navigation.EcranCourant == _demarrage)
            {
                _demarrage.AddMessage(message);
                return;
            }
            if (message.Niveau == NiveauMessageEcran.Erreur)
            {
                MessageMoteur = message;
            }
        }

        /// <summary>Charge le serveur et la configuration, affiche l'accueil puis active le verrouillage.</summary>
        /// <returns>La tâche de l'initialisation.</returns>
        public async Task InitializeAsync()
        {
            // Configuration is loaded only when the server loaded and is verified, but the home
            // screen is shown in every case.
            ServiceResponse reponse = await Contexte.LoadServer().ConfigureAwait(true);
            if (reponse.IsSuccess && Etat.Serveur.IsVerified)
            {
                await Contexte.LoadConfiguration().ConfigureAwait(true);
            }
            await Contexte.ShowHome(null).ConfigureAwait(true);
            // The lock timer starts last, so time spent loading never counts as inactivity.
            StartLockTimer();
        }

        /// <summary>Réinitialise la durée d'inactivité après une action utilisateur.</summary>
        public void MarkActivity()
        {
            _activite = true;
        }

        /// <summary>Active le moniteur d'inactivité.</summary>
        public void StartLockTimer()
        {
            // Guards against a second chain of scheduled checks, which would count idle time twice
            // per interval.
            if (_verrouillageDemarre)
            {
                return;
            }
            _verrouillageDemarre = true;
            _planificateur.Schedule(checkInterval, ControlerInactivite);
        }

        private void ControlerInactivite()
        {
            // Once the tool is stopped the check is not rescheduled, which ends the chain.
            if (_arrete)
            {
                return;
            }
            // While locked the idle counter is frozen, but checks keep being scheduled.
            if (!_verrouille)
            {
                if (_activite)
                {
                    _inactivite = TimeSpan.Zero;
                }
                else
                {
                    // Each idle check adds 15 s: with the default 30 minutes, locking happens
                    // after 120 checks in a row with no activity.
                    _inactivite += checkInterval;
                }
                // The flag covers one interval only: activity since the last check resets the
                // counter, and the flag is cleared for the next one.
                _activite = false;
                if (_inactivite >= _dureeVerrouillage)
                {
                    Lock();
                }
            }
            _planificateur.Schedule(checkInterval, ControlerInactivite);
        }

        /// <summary>Verrouille immédiatement l'application.</summary>
        public void Lock()
        {
            // Locking twice would overwrite the saved title with the lock title.
            if (_verrouille || _arrete) { return; }
            _titreAvantVerrou = TitreFenetre;
            // Each lock session starts with a fresh failure count and no leftover message.
            _echecsSession = 0;
            MessageVerrou = null;
            Verrouille = true;
            TitreFenetre = LabelStrings.LabelText02();
        }

        private async Task ReessayerDeverrouillageAsync()
        {
            if (_verificateur == null)
            {
                return;
            }
            UnlockOutcome resultat = await _verificateur.VerifyAsync().ConfigureAwait(true);
            // A cancelled attempt leaves the failure count and message as they were.
            if (resultat == UnlockOutcome.Cancelled)
            {
                return;
            }
            if (resultat == UnlockOutcome.Failed)
            {
                _echecsSession++;
                // From the third failure on, PeutDeverrouiller returns false, so the command stays
                // disabled; only Lock resets the count, and Lock does nothing while already
                // locked.
                MessageVerrou = _echecsSession >= 3 ? LabelStrings.LabelText06() : LabelStrings.LabelText05();
                Deverrouiller.RaiseCanExecuteChanged();
                return;
            }
            // The counter must be reset: it is still at or above the lock duration, so the next
            // check would lock again at once.
            _inactivite = TimeSpan.Zero;
            _activite = false;
            MessageVerrou = null;
            Verrouille = false;
            TitreFenetre = _titreAvantVerrou;
        }

        /// <summary>
        /// Arrête l'outil et affiche l'écran de démarrage impossible.
        /// </summary>
        /// <param name="message">Le message de l'erreur.</param>
        /// <param name="commande">La commande exécutée.</param>
        /// <returns>La tâche de la navigation.</returns>
        public Task ShowStartupImpossible(string message, string? commande)
        {
            // Stopping first ends the idle checks and disables the quit command before navigating.
            Arrete = true;
            return Navigation.NavigateAsync(new ModeleDemarrageImpossible(message, commande, _hote));
        }

        /// <summary>
        /// L'alerte sur le dossier de l'outil.
        /// </summary>
        public MessageEcran? MessageDossierOutil
        {
            get { return _messageDossierOutil; }
            private set { SetProperty(ref _messageDossierOutil, value, Resources.Messages.NomMessageDossierOutil()); }
        }

        /// <summary>
        /// Affiche l'alerte sur le dossier de l'outil.
        /// </summary>
        /// <param name="titre">Le texte de l'alerte.</param>
        /// <param name="commande">La commande à lancer, ou null.</param>
        /// <param name="corriger">La fonction appelée pour tenter la correction ; elle rend null en cas de réussite.</param>
        public void ShowToolFolderAlert(string titre, string? commande, Func<Task<string?>> corriger)
        {
            List<ActionMessage> actions = new List<ActionMessage>();

            // The closure captures the action list, which is filled below before any button can
            // run it; on failure the alert is shown again with the same fix and command buttons.
            async Task CorrigerAsync()
            {
                string? erreur = await corriger().ConfigureAwait(true);
                // A null result means the fix worked, and the alert is replaced by a success
                // message that offers only a hide button.
                MessageDossierOutil = erreur == null
                    ? new MessageEcran(
                        NiveauMessageEcran.Succes,
                        Localizer.Translate(Resources.Messages.CorrectionReussie()),
                        new ActionMessage[]
                        {
                            new ActionMessage(Localizer.Translate(Resources.Messages.BoutonMasquer()), new RelayCommand(() => MessageDossierOutil = null, null), GenreBouton.Secondaire, Resources.Messages.InfoMasquer())
                        },
                        Resources.Messages.CleDossierOutil(), null, null)
                    : new MessageEcran(NiveauMessageEcran.Alerte, erreur, actions, Resources.Messages.CleDossierOutil(), titre, Localizer.Translate(Resources.Messages.CorrectionEchecDetail()));
            }

            actions.Add(new ActionMessage(Localizer.Translate(Resources.Messages.BoutonCorriger()), new AsyncRelayCommand(CorrigerAsync, null), GenreBouton.Principal, Resources.Messages.InfoCorriger()));
            // The command button is offered only when a command was given.
            if (commande != null)
            {
                actions.Add(new ActionMessage(Localizer.Translate(Resources.Messages.BoutonCommande()), new RelayCommand(() => _hote.RunCommand(commande), null), GenreBouton.Secondaire, Resources.Messages.InfoCommande()));
            }
            MessageDossierOutil = new MessageEcran(NiveauMessageEcran.Alerte, titre, actions, Resources.Messages.CleDossierOutil(), null, null);
        }

        /// <summary>
        /// Arrête l'outil et affiche une erreur sur la décoration.
        /// </summary>
        /// <param name="message">Le texte de l'erreur.</param>
        public new void OnPropertyChanged(string message)
        {
            // This hides the inherited OnPropertyChanged(string): calling it on this type stops
            // the tool instead of notifying, which is why this class raises notifications through
            // base.OnPropertyChanged.
            Arrete = true;
            MessageMoteur = new MessageEcran(
                NiveauMessageEcran.Erreur,
                message,
                new ActionMessage[]
                {
                    new ActionMessage(Localizer.Translate(Resources.Messages.BoutonFermer()), new RelayCommand(_hote.Quit, null), GenreBouton.Principal, Resources.Messages.InfoFermer())
                },
                null, null, null);
        }

        /// <summary>
        /// Réévalue le mode de la décoration à partir de la licence relue.
        /// </summary>
        /// <param name="licence">La licence relue.</param>
        public void UpdateLicenseDisplay(AccountProfile licence)
        {
            // The tooltip is cleared when the identifier is empty.
            InfobulleProduit = licence.Identifier.Length > 0 ? FormatStrings.FormatSecond(licence.Identifier) : null;
            string texteLicence = Localizer.Format(Resources.Messages.StatutLicence(), new object[]
            {
                licence.Locale ?? licence.Region ?? Resources.Messages.Inconnu(),
                CodeFormatter.ExtractFirstLabel(licence.Currency),
                licence.Email ?? Resources.Messages.Inconnu()
            });
            // The order matters: IsNamed is tested first, so a licence matching both conditions
            // shows as trial.
            if (licence.IsNamed)
            {
                Mode = GenreMode.Essai;
                TextePrincipal = TexteEssai;
                TexteDetail = null;
                return;
            }
            if (licence.IsEnabled)
            {
                Mode = GenreMode.LectureSeule;
                TextePrincipal = TexteLectureSeule;
                TexteDetail = texteLicence;
                return;
            }
            Mode = GenreMode.Reel;
            TextePrincipal = texteLicence;
            TexteDetail = null;
        }

        /// <summary>
        /// Demande la confirmation de l'arrêt, puis arrête l'outil.
        /// </summary>
        /// <returns>True si l'outil est arrêté.</returns>
        public async Task<bool> ConfirmQuitAsync()
        {
            // An already stopped tool closes without asking or sending the quit request again.
            if (_arrete)
            {
                return true;
            }
            // The screen decides first: false cancels, true skips the generic confirmation, and
            // null (no screen, or no opinion) asks for it.
            bool? peutFermer = Navigation.EcranCourant == null
                ? null
                : await Navigation.EcranCourant.CanCloseAsync().ConfigureAwait(true);
            if (peutFermer == false)
            {
                return false;
            }
            if (!peutFermer.HasValue
                && !await _hote.ConfirmAsync(Localizer.Translate(Resources.Messages.QuitterTitre()), Localizer.Translate(Resources.Messages.QuitterMessage()), Localizer.Translate(Resources.Messages.QuitterBouton()), false, null).ConfigureAwait(true))
            {
                return false;
            }
            // The first request is never forced; only the "confirmation required" error code leads
            // to asking the user and resending with the force flag.
            ServiceResponse reponse = await _serviceDialogue.SendRequest(Resources.Messages.RequeteQuitter(), CreerDonnees(false)).ConfigureAwait(true);
            if (!reponse.IsSuccess && reponse.ErrorCode == Resources.Messages.CodeConfirmationRequise())
            {
                if (!await _hote.ConfirmAsync(Localizer.Translate(Resources.Messages.QuitterForcerTitre()), reponse.ErrorMessage, Localizer.Translate(Resources.Messages.QuitterForcerBouton()), true, null).ConfigureAwait(true))
                {
                    return false;
                }
                reponse = await _serviceDialogue.SendRequest(Resources.Messages.RequeteQuitter(), CreerDonnees(true)).ConfigureAwait(true);
            }
            // Any other failure, or a failed forced retry, keeps the tool running and shows the
            // error on the banner.
            if (!reponse.IsSuccess)
            {
                MessageMoteur = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage, null, null, null, null);
                return false;
            }
            // The tool is marked stopped before the current screen is released.
            Arrete = true;
            Navigation.ReleaseCurrentScreen();
            return true;
        }

        private async Task QuitterAsync()
        {
            // The host is asked to quit only when the shutdown was confirmed and accepted.
            if (await ConfirmQuitAsync().ConfigureAwait(true))
            {
                _hote.Quit();
            }
        }

        private static DataBag CreerDonnees(bool forcer)
        {
            DataBag donnees = new DataBag();
            // The request data holds only the force flag.
            donnees[Resources.Messages.CleForcer()] = forcer;
            return donnees;
        }

        private bool PeutDeverrouiller()
        {
            // Unlocking is offered only while locked and before the third failure in the session.
            return _verrouille && _echecsSession < 3;
        }

        private bool PeutQuitter()
        {
            return !_arrete;
        }

        private void SurImpressionModifiee(object? sender, EventArgs e)
        {
            // The licence banner is updated only once a server is known.
            if (Etat.Serveur != null)
            {
                UpdateLicenseDisplay(Etat.Serveur);
            }
        }

        private void SurEcranModifie(object? sender, EventArgs e)
        {
            MettreAJourTitre();
            if (Navigation.EcranCourant != null)
            {
                ModeleEcran ecran = Navigation.EcranCourant;
                // A handler is added on every navigation; the check that the screen is still
                // current keeps handlers from earlier screens from changing the title.
                ecran.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == Resources.Messages.NomTitre() && Navigation.EcranCourant == ecran)
                    {
                        MettreAJourTitre();
                    }
                };
            }
            // Raised on every screen change so the view rereads the displayed screen, even while
            // locked.
            base.OnPropertyChanged(Resources.Messages.NomEcranAffiche());
        }
    }
}
