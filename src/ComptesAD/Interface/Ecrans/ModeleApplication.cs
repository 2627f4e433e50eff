/*
 * Drives an import run on screen. RunImportAsync polls the engine in a loop. Each reply sets the
 * four counters and the total, adds its records to a bounded journal and refreshes the progress,
 * announcement and counter texts through actualiserAvancement. The loop ends when the engine
 * reports completion, which opens the end screen, or on an engine stop, a failed request or a
 * requested pause. Those last cases switch to a result mode that offers resume or abandon. Every
 * request carries the plan id of the stored state. The flags enCours, arretDemande and enPause and
 * the finExecution task are shared by the loop, the commands and CanCloseAsync, so closing can
 * wait for a running loop before pausing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using Annotations;
using App.Commands;
using AsyncCommands;
using ComptesAD.Interface.Import;
using Core;

namespace ComptesAD.Interface.Ecrans {
    /// <summary>Exécution de l'import : avancement, compteurs, journal du travail et pause.</summary>
    public sealed class ModeleApplication : ModeleEcran {
        /// <summary>Intervalle minimal entre deux annonces de l'avancement.</summary>
        public static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(10);

        /// <summary>Nombre maximal de lignes conservées, garde fou mémoire pour un import massif.</summary>
        public const int JournalLimit = 200;

        /// <summary>Contexte de navigation.</summary>
        private readonly ContexteEcrans contexte;

        /// <summary>Paramètres du démarrage.</summary>
        private readonly ParametresApplication parametres;

        /// <summary>État de l'exécution à poursuivre, nul lorsque rien n'est à reprendre.</summary>
        private readonly EtatApplication? etat;

        /// <summary>Instant de départ du traitement, pour estimer le temps restant.</summary>
        private readonly TimeSpan debut;

        /// <summary>Traitées au départ, pour mesurer la cadence réelle sur ce passage.</summary>
        private readonly int traiteesDepart;

        /// <summary>Instant de la dernière annonce de l'avancement à l'aide technique.</summary>
        private TimeSpan? derniereAnnonce;

        /// <summary>
        /// Seeded from the stored state and then replaced only by nonzero totals sent by the
        /// engine.
        /// </summary>
        private int total;

        /// <summary>
        /// Starts from the count already done and is then recomputed as the sum of the four
        /// counters after each reply.
        /// </summary>
        private int traitees;

        /// <summary>
        /// Per-category counts from the latest engine reply; the four counters below are summed
        /// into Traitees and listed in fixed order in TexteCompteurs.
        /// </summary>
        private int compteurA;

        private int compteurB;

        private int compteurC;

        private int compteurD;

        /// <summary>
        /// Set by the pause command or by a confirmed close and read only at the top of each loop
        /// pass, so a request already sent completes first; cleared only after a successful resume.
        /// </summary>
        private bool arretDemande;
        /// <summary>
        /// Set on entering result mode; while true the remaining-time estimate is dropped, every
        /// refresh is announced and CanCloseAsync returns null without asking.
        /// </summary>
        private bool enPause;
        /// <summary>
        /// Prevents a second polling loop from starting while one runs; reset in the finally block.
        /// </summary>
        private bool enCours;
        private bool voirPause = true;
        /// <summary>
        /// Backs the pause command's CanExecute; cleared once a pause is requested so the command
        /// turns unavailable.
        /// </summary>
        private bool pauseActive = true;
        private bool consigneVisible = true;
        private MessageEcran? messageZone;
        private string texteAvancement = Resources.Messages.TexteParDefaut();
        private string texteAnnonce = Resources.Messages.TexteParDefaut();
        private string texteCompteurs = Resources.Messages.TexteParDefaut();
        /// <summary>
        /// Replaced at the start of each loop run and completed in its finally block, so
        /// CanCloseAsync can await the end of the current loop.
        /// </summary>
        private TaskCompletionSource<bool>? finExecution;

        /// <summary>Annonce des actions incertaines lors d'une reprise.</summary>
        private readonly MessageEcran? bandeauIncertaines;

        /// <summary>Commande de pause de l'exécution.</summary>
        private readonly RelayCommand pauseCommande;

        /// <summary>Étapes de l'import, dans l'ordre d'affichage.</summary>
        private readonly IReadOnlyList<EtapeImport> etapes = EtapeImport.BuildSteps(5);

        /// <summary>Lignes les plus récentes du journal.</summary>
        private readonly ObservableCollection<LigneJournal> journal = new ObservableCollection<LigneJournal>();

        /// <summary>
        /// Prépare l'exécution sur un contexte et ses éventuels paramètres.
        /// </summary>
        /// <param name="contexte">Contexte de navigation.</param>
        /// <param name="parametres">Paramètres du démarrage, nuls pour une reprise.</param>
        public ModeleApplication(ContexteEcrans contexte, ParametresApplication? parametres = null) {
            this.contexte = contexte;
            // A null argument becomes default parameters, so later reads of Reprise, Incertaines
            // and Faites need no null checks.
            this.parametres = parametres ?? new ParametresApplication();
            // May be null; InitializeAsync then returns home without starting the loop.
            this.etat = contexte.Etat.Application;
            this.Titre = DescriptionLabels.Note14();
            this.total = this.etat?.Total ?? 0;
            this.traitees = this.parametres.Faites;
            // Remembers the starting count so the remaining-time rate counts only items processed
            // in this pass, not those done before a resume.
            this.traiteesDepart = this.traitees;
            // Taken from the same scheduler clock that actualiserAvancement reads, so their
            // difference is the time spent in this pass.
            this.debut = contexte.Planificateur.TempsEcoule();
            // pauseDisponible serves as CanExecute, driven by the PauseActive setter.
            this.pauseCommande = new RelayCommand(this.demanderPause, this.pauseDisponible);
            // The banner exists only on a resume with at least one uncertain action; otherwise
            // BandeauIncertaines stays null.
            if (this.parametres.Reprise && this.parametres.Incertaines > 0) {
                this.bandeauIncertaines = new MessageEcran(NiveauMessageEcran.Information, Localizer.Format(Resources.Messages.FormatIncertaines(), CodeFormatter.FormatNumberWithUnits(this.parametres.Incertaines, Localizer.Translate(Resources.Messages.UniteIncertaine()), Localizer.Translate(Resources.Messages.UniteIncertaines()))));
            }

            // Fills the texts at once, so the screen shows progress before the first engine reply.
            this.actualiserAvancement();
        }

        /// <summary>Étapes affichées sous la barre d'avancement.</summary>
        public IReadOnlyList<EtapeImport> Etapes => this.etapes;

        /// <summary>Consigne rappelée au premier plan de l'écran.</summary>
        public string Consigne => DescriptionLabels.Note16();

        /// <summary>Vrai tant que la consigne est affichée.</summary>
        public bool ConsigneVisible {
            get => this.consigneVisible;
            private set => this.SetProperty(ref this.consigneVisible, value);
        }

        /// <summary>Annonce du passage en reprise quand des actions sont incertaines, null sinon.</summary>
        public MessageEcran? BandeauIncertaines => this.bandeauIncertaines;

        /// <summary>Volume total à traiter.</summary>
        public int Total {
            get => this.total;
            private set => this.SetProperty(ref this.total, value);
        }

        /// <summary>Éléments traités.</summary>
        public int Traitees {
            get => this.traitees;
            private set => this.SetProperty(ref this.traitees, value);
        }

        /// <summary>Maximum pour la barre d'avancement.</summary>
        public int Maximum => Math.Max(this.total, 1);

        /// <summary>Valeur affichée par la barre d'avancement.</summary>
        public int Valeur => Math.Min(this.traitees, this.total);

        /// <summary>Ligne d'avancement affichée.</summary>
        public string TexteAvancement {
            get => this.texteAvancement;
            private set => this.SetProperty(ref this.texteAvancement, value);
        }

        /// <summary>Version de l'avancement lue par l'aide technique, à cadence limitée.</summary>
        public string TexteAnnonce {
            get => this.texteAnnonce;
            private set => this.SetProperty(ref this.texteAnnonce, value);
        }

        /// <summary>Détail des traitements effectués.</summary>
        public string TexteCompteurs {
            get => this.texteCompteurs;
            private set => this.SetProperty(ref this.texteCompteurs, value);
        }

        /// <summary>Journal du travail.</summary>
        public ObservableCollection<LigneJournal> Journal => this.journal;

        /// <summary>Message en cours.</summary>
        public MessageEcran? MessageZone {
            get => this.messageZone;
            private set => this.SetProperty(ref this.messageZone, value);
        }

        /// <summary>Commande de pause proposée par l'écran.</summary>
        public bool VoirPause {
            get => this.voirPause;
            private set => this.SetProperty(ref this.voirPause, value);
        }

        /// <summary>Commande de pause de l'exécution.</summary>
        public RelayCommand Pause => this.pauseCommande;

        /// <summary>Vrai une fois l'exécution arrêtée, avant que l'utilisateur ne tranche.</summary>
        public bool EnPause => this.enPause;

        /// <summary>Libellé d'avancement.</summary>
        public string LibelleAvancement => DescriptionLabels.Note17();

        /// <summary>Libellé du journal.</summary>
        public string LibelleJournal => DescriptionLabels.Note18();

        /// <summary>Libellé de la liste du journal.</summary>
        public string NomJournal => DescriptionLabels.Note19();

        /// <summary>Libellé de la touche de pause.</summary>
        public string LibellePause => DescriptionLabels.Note20();

        /// <summary>Active ou désactive la commande de pause.</summary>
        private bool PauseActive {
            set {
                this.pauseActive = value;
                // Makes bound controls re-query pauseDisponible; without it the button would stay
                // enabled after a pause request.
                this.Pause.RaiseCanExecuteChanged();
            }
        }

        /// <summary>Met en forme une durée exprimée en millisecondes.</summary>
        public static string FormatDuration(double millisecondes) {
            // Rounds to whole seconds, halves away from zero, and clamps negatives to zero; below
            // 60 s a fixed short text with no number is returned. For example 59 499 ms gives 59 s
            // and the short text, while 59 500 ms gives 60 s and goes on to minutes.
            double secondes = Math.Max(0d, Math.Round(millisecondes / 1000d, MidpointRounding.AwayFromZero));
            if (secondes < 60d) {
                return Localizer.Translate(Resources.Messages.DureeCourte());
            }

            // Minutes are rounded the same way: 89 s gives 1.48 and becomes 1, while 90 s gives
            // 1.5 and becomes 2.
            double minutes = Math.Round(secondes / 60d, MidpointRounding.AwayFromZero);
            if (minutes < 60d) {
                return Localizer.Format(Resources.Messages.FormatDureeMinutes(), minutes.ToString(CultureInfo.InvariantCulture));
            }

            // Whole hours plus the remaining minutes, the latter formatted with a resource format
            // string; for example 125 minutes gives 2 and 5.
            double heures = Math.Floor(minutes / 60d);
            return Localizer.Format(Resources.Messages.FormatDureeHeures(), heures.ToString(CultureInfo.InvariantCulture), (minutes % 60d).ToString(Resources.Messages.FormatMinutes(), CultureInfo.InvariantCulture));
        }

        /// <summary>Alimente les libellés d'avancement, leur annonce et le détail des traitements.</summary>
        private void actualiserAvancement() {
            // Capped at the total so the text never passes 100 %, even if the counters exceed it.
            int affichees = Math.Min(this.traitees, this.total);
            // A zero total reads as 100 %. Otherwise the result is floored: 37 of 150 gives 3700 /
            // 150 = 24.67, shown as 24.
            int pourcentage = this.total > 0 ? (int)Math.Floor(affichees * 100d / this.total) : 100;
            string tempsRestant = Resources.Messages.TexteParDefaut();
            int diff = this.traitees - this.traiteesDepart;
            double av = (this.contexte.Planificateur.TempsEcoule() - this.debut).TotalMilliseconds;
            // An estimate is given only while running, after some progress in this pass, before
            // the end, and once at least 10 s have elapsed, so early readings with few items give
            // no wild figure.
            if (!this.enPause && diff > 0 && this.traitees < this.total && av >= 10_000d) {
                // Average time per item in this pass times the items left. For example 40 items in
                // 20 000 ms with 160 left gives 500 × 160 = 80 000 ms, which FormatDuration shows
                // as 1 minute.
                tempsRestant = Localizer.Format(Resources.Messages.FormatTempsRestant(), ModeleApplication.FormatDuration(av / diff * (this.total - this.traitees)));
            }

            this.TexteAvancement = CodeFormatter.FormatNumber(affichees) + Resources.Messages.SeparateurTotal() + CodeFormatter.FormatNumber(this.total) + Resources.Messages.SeparateurPourcentage() + pourcentage.ToString() + Resources.Messages.SuffixePourcentage() + tempsRestant;

            // Cadencée pour ne pas noyer les lecteurs d'écran sous les annonces.
            TimeSpan maintenant = this.contexte.Planificateur.TempsEcoule();
            // Announces on the first refresh, after the interval has passed, and always in pause
            // or at completion, so the final state is never held back.
            if (!this.derniereAnnonce.HasValue || maintenant - this.derniereAnnonce.Value >= ModeleApplication.AnnounceInterval || this.enPause || this.traitees >= this.total) {
                this.TexteAnnonce = this.TexteAvancement;
                this.derniereAnnonce = maintenant;
            }

            // Each counter is shown with its singular or plural unit, in the fixed order A, B, C,
            // D.
            this.TexteCompteurs = string.Join(Resources.Messages.SeparateurCompteurs(), new string[] { CodeFormatter.FormatNumberWithUnits(this.compteurA, Localizer.Translate(Resources.Messages.UniteCompteurA()), Localizer.Translate(Resources.Messages.UnitesCompteurA())), CodeFormatter.FormatNumberWithUnits(this.compteurB, Localizer.Translate(Resources.Messages.UniteCompteurB()), Localizer.Translate(Resources.Messages.UnitesCompteurB())), CodeFormatter.FormatNumberWithUnits(this.compteurC, Localizer.Translate(Resources.Messages.UniteCompteurC()), Localizer.Translate(Resources.Messages.UnitesCompteurC())), CodeFormatter.FormatNumberWithUnits(this.compteurD, Localizer.Translate(Resources.Messages.UniteCompteurD()), Localizer.Translate(Resources.Messages.UnitesCompteurD())) });
            // Two further change notifications are raised, by names from the resources, once all
            // texts are set.
            this.OnPropertyChanged(Resources.Messages.ProprieteAvancementA());
            this.OnPropertyChanged(Resources.Messages.ProprieteAvancementB());
        }

        /// <summary>Ajoute les lignes reçues au journal, avec une borne mémoire.</summary>
        /// <param name="lignes">Lignes reçues.</param>
        private void ajouterAuJournal(IReadOnlyList<object?> lignes) {
            foreach (object? objet in lignes) {
                // Only DataBag items become journal lines; nulls and other objects are skipped.
                if (objet is DataBag o) {
                    this.Journal.Add(LigneJournal.CreateFromRecord(o));
                }
            }

            // Oldest lines are dropped from the front: with 195 lines and 10 new ones, five are
            // removed to get back to 200.
            while (this.Journal.Count > ModeleApplication.JournalLimit) {
                this.Journal.RemoveAt(0);
            }
        }

        /// <summary>Passe l'écran en mode résultat.</summary>
        /// <param name="texte">Texte affiché.</param>
        /// <param name="niveau">Niveau du message.</param>
        private void afficherResultat(string texte, NiveauMessageEcran niveau) {
            // Set before the refresh so actualiserAvancement drops the estimate and announces the
            // final figures at once.
            this.enPause = true;
            this.OnPropertyChanged(Resources.Messages.ProprieteEtat());
            this.Titre = DescriptionLabels.Note15();
            this.actualiserAvancement();
            this.VoirPause = false;
            // The result message offers two actions: resume, which calls reprendre, and abandon,
            // which calls abandonner after confirmation.
            this.MessageZone = new MessageEcran(niveau, texte, new ActionMessage[] { new ActionMessage(DescriptionLabels.Note24(), new AsyncRelayCommand(this.reprendre, null), GenreBouton.Principal, Resources.Messages.CommandeRelance()), new ActionMessage(DescriptionLabels.Note26(), new AsyncRelayCommand(this.abandonner, null), GenreBouton.Secondaire, Resources.Messages.IdAbandon()) });
        }

        /// <inheritdoc cref="ModeleEcran.InitializeAsync" />
        public override Task InitializeAsync() {
            if (this.etat == null) {
                // Without a stored state there is nothing to run, so the screen navigates home.
                return this.contexte.ShowHome(null);
            }

            // The loop runs detached so InitializeAsync returns a completed task at once.
            ModeleEcran.FireAndForget(this.RunImportAsync);
            return Task.FromResult(0);
        }

        /// <summary>Paramètres communs aux requêtes adressées au moteur.</summary>
        private DataBag parametresRequete() {
            DataBag parametresRequete = new DataBag();
            // Assumes etat is set; InitializeAsync and CanCloseAsync return before any request
            // when it is null.
            parametresRequete[Resources.Messages.CleExecution()] = this.etat!.PlanId;
            return parametresRequete;
        }

        /// <summary>Interroge le moteur jusqu'à la fin ou la pause.</summary>
        public async Task RunImportAsync() {
            // A second call during a run returns at once instead of starting a parallel loop.
            if (this.enCours) {
                return;
            }

            this.enCours = true;
            // A fresh completion source per run, so a close waits for this run and not for an
            // earlier one.
            this.finExecution = new TaskCompletionSource<bool>();
            this.VoirPause = true;
            this.PauseActive = true;
            try {
                // Conditions are checked before each request, so a pause asked during a request
                // takes effect after that reply is processed.
                while (!this.arretDemande && !this.Quitte) {
                    ServiceResponse resultat = await this.contexte.SendRequest(Resources.Messages.CommandeAvancement(), this.parametresRequete()).ConfigureAwait(true);
                    // After the await the screen may have been left; in that case the loop stops
                    // without touching the display.
                    if (this.Quitte) {
                        return;
                    }

                    if (!resultat.IsSuccess) {
                        this.afficherResultat(resultat.ErrorMessage, NiveauMessageEcran.Erreur);
                        return;
                    }

                    DataBag progression = resultat.Payload;
                    // Missing keys read as zero.
                    this.compteurA = progression.GetInt(Resources.Messages.CleCompteurA(), 0);
                    this.compteurB = progression.GetInt(Resources.Messages.CleCompteurB(), 0);
                    this.compteurC = progression.GetInt(Resources.Messages.CleCompteurC(), 0);
                    this.compteurD = progression.GetInt(Resources.Messages.CleCompteurD(), 0);
                    // A zero or missing total keeps the previous value rather than clearing the
                    // bar.
                    if (progression.GetInt(Resources.Messages.CleTotal(), 0) != 0) {
                        this.Total = progression.GetInt(Resources.Messages.CleTotal(), 0);
                    }

                    this.Traitees = this.compteurA + this.compteurB + this.compteurC + this.compteurD;
                    bool terminee = progression.GetBool(Resources.Messages.CleTerminee(), false);
                    // On completion the count is forced to the total, so the bar ends full even if
                    // the counters add up to less.
                    if (terminee) {
                        this.Traitees = this.total;
                    }

                    this.ajouterAuJournal(progression.GetList(Resources.Messages.CleLignes()));
                    this.actualiserAvancement();
                    if (terminee) {
                        // Clears any abandon count before the end screen is shown with false; the
                        // abandon path sets it and passes true.
                        this.contexte.Etat.Abandon = null;
                        await this.contexte.ShowEnd(false).ConfigureAwait(true);
                        return;
                    }

                    // A stop reported by the engine shows its detail message as a warning, or a
                    // default text when the message is null or empty.
                    if (progression.GetBool(Resources.Messages.CleArret(), false)) {
                        string? raison = progression.GetBag(Resources.Messages.CleDetail())?.GetString(Resources.Messages.CleMessage());
                        this.afficherResultat(!string.IsNullOrEmpty(raison) ? raison : DescriptionLabels.Note23(), NiveauMessageEcran.Alerte);
                        return;
                    }
                }

                // Reached only when the loop exits on a requested stop without the screen being
                // left; the early returns above skip this pause request.
                if (this.arretDemande && !this.Quitte) {
                    ServiceResponse resultat = await this.contexte.SendRequest(Resources.Messages.CommandePause(), this.parametresRequete()).ConfigureAwait(true);
                    if (resultat.IsSuccess) {
                        this.afficherResultat(DescriptionLabels.Note22(), NiveauMessageEcran.Information);
                    } else {
                        this.afficherResultat(resultat.ErrorMessage, NiveauMessageEcran.Erreur);
                    }
                }
            } finally {
                // Always runs, so a later resume can start a new loop and a waiting close is
                // released even after an error.
                this.enCours = false;
                this.finExecution.TrySetResult(true);
            }
        }

        /// <summary>Demande la pause de l'exécution.</summary>
        private void demanderPause() {
            // Only raises the flag; the loop sends the pause request itself once its current
            // request returns.
            this.arretDemande = true;
            this.PauseActive = false;
            this.MessageZone = new MessageEcran(NiveauMessageEcran.Information, DescriptionLabels.Note21());
        }

        /// <summary>Relance l'exécution.</summary>
        private async Task reprendre() {
            // Shown while the restart request is pending.
            this.MessageZone = new MessageEcran(NiveauMessageEcran.Information, DescriptionLabels.Note25());
            ServiceResponse resultat = await this.contexte.SendRequest(Resources.Messages.CommandeRelance(), this.parametresRequete()).ConfigureAwait(true);
            if (this.Quitte) {
                return;
            }

            if (!resultat.IsSuccess) {
                // On failure the message offers a retry, which calls reprendre again, and abandon;
                // the pause state is kept.
                this.MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, resultat.ErrorMessage, new ActionMessage[] { new ActionMessage(DescriptionLabels.Note29(), new AsyncRelayCommand(this.reprendre, null), GenreBouton.Principal, Resources.Messages.IdNouvelEssai()), new ActionMessage(DescriptionLabels.Note26(), new AsyncRelayCommand(this.abandonner, null), GenreBouton.Secondaire, Resources.Messages.IdAbandon()) });
                return;
            }

            // arretDemande must be cleared before the loop restarts, or it would exit on its first
            // check.
            this.arretDemande = false;
            this.enPause = false;
            this.OnPropertyChanged(Resources.Messages.ProprieteEtat());
            this.Titre = DescriptionLabels.Note14();
            this.ConsigneVisible = true;
            this.MessageZone = null;
            // Restarts the loop detached; enCours is false again because the previous run ended in
            // its finally block.
            ModeleEcran.FireAndForget(this.RunImportAsync);
        }

        /// <summary>Abandonne l'exécution après confirmation.</summary>
        private async Task abandonner() {
            // Nothing happens if the user declines.
            bool confirme = await this.contexte.Services.ConfirmAsync(DescriptionLabels.Note27(), DescriptionLabels.Note28(), DescriptionLabels.Note26(), true, null).ConfigureAwait(true);
            if (!confirme) {
                return;
            }

            ServiceResponse resultat = await this.contexte.SendRequest(Resources.Messages.CommandeAbandon(), this.parametresRequete()).ConfigureAwait(true);
            if (this.Quitte) {
                return;
            }

            if (!resultat.IsSuccess) {
                this.MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, resultat.ErrorMessage);
                return;
            }

            // The reply's first counter is stored as the abandon count before the end screen is
            // shown with true.
            this.contexte.Etat.Abandon = resultat.Payload.GetInt(Resources.Messages.CleCompteurA(), 0);
            await this.contexte.ShowEnd(true).ConfigureAwait(true);
        }

        /// <summary>Demande la confirmation avant de fermer pendant l'import.</summary>
        /// <inheritdoc cref="ModeleEcran.CanCloseAsync" />
        public override async Task<bool?> CanCloseAsync() {
            // When there is no state or the run is already paused, returns null without asking.
            if (this.etat == null || this.enPause) {
                return null;
            }

            bool confirme = await this.contexte.Services.ConfirmAsync(DescriptionLabels.Note30(), DescriptionLabels.Note31(), DescriptionLabels.Note32(), false, null).ConfigureAwait(true);
            if (!confirme) {
                // A declined confirmation returns false and the import carries on.
                return false;
            }

            // Same effect as the pause command, so the loop stops at its next check.
            this.arretDemande = true;
            this.PauseActive = false;
            // Waits for the running loop to finish, which includes its own pause request when it
            // exits on the flag.
            if (this.enCours && this.finExecution != null) {
                await this.finExecution.Task.ConfigureAwait(true);
            }

            // If the loop already entered result mode, the pause was sent or failed there;
            // otherwise it is sent here, and the close is allowed whatever the reply.
            if (!this.enPause) {
                await this.contexte.SendRequest(Resources.Messages.CommandePause(), this.parametresRequete()).ConfigureAwait(true);
            }

            return true;
        }

        /// <summary>Vrai tant que la commande de pause est disponible.</summary>
        private bool pauseDisponible() {
            return this.pauseActive;
        }
    }
}
