/*
 * Drives the settings screen: it loads the configuration, splits it into four sections shown
 * either as a step-by-step assistant or as tabs, then saves it through a service request.
 * InitializeAsync loads the data, Configurer builds the sections around one shared
 * ConfigurationTravail, and AllerEtape is the single path for changing the shown section.
 * EnregistrerAsync sends the whole configuration. On a field error it maps each rejected field
 * name to a section index through IndexSection, so the order of the sections built in Configurer
 * must match that mapping. A successful save in the assistant, or when a follow-up is planned,
 * sets fini, which hides every button except Continuer.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Annotations;
using App.Commands;
using AsyncCommands;
using ComptesAD.Interface.Formulaires;
using ComptesAD.Interface.Reglages;
using Core;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Ecran des reglages : un assistant pas-a-pas a la premiere ouverture,
    /// des onglets ensuite. Les champs refuses a l'enregistrement sont listes et
    /// menent a leur section. Le retour a l'accueil demande confirmation si des
    /// modifications seraient perdues.
    /// </summary>
    public sealed class ModeleReglages : ModeleEcran
    {
        private readonly ContexteEcrans contexte;
        private readonly ParametresReglages parametres;
        private readonly ObservableCollection<SectionReglages> sections = new ObservableCollection<SectionReglages>();
        private readonly ObservableCollection<MessageEcran> intro = new ObservableCollection<MessageEcran>();
        private readonly ObservableCollection<ActionMessage> erreurs = new ObservableCollection<ActionMessage>();
        private readonly ObservableCollection<LigneControle> controles = new ObservableCollection<LigneControle>();

        public ModeleReglages(ContexteEcrans contexte, ParametresReglages parametres)
        {
            this.contexte = contexte;
            this.parametres = parametres;
            Titre = MessageStrings.MessageText01();
            // Both step commands move focus to the section title. Their enablement is tied to the
            // four sections: index 3 is the last, so Suivant stops there and Retour stops at 0.
            suivant = new RelayCommand(() => AllerEtape(courant + 1, true), () => courant < 3);
            retour = new RelayCommand(() => AllerEtape(courant - 1, true), () => courant > 0);
            enregistrer = new AsyncRelayCommand(EnregistrerAsync, null);
            // Export and import report their outcome by replacing MessageZone through the
            // callback.
            exporter = new AsyncRelayCommand(() => ActionsReglages.ExportSettings(contexte, message => MessageZone = message), null);
            importer = new AsyncRelayCommand(() => ActionsReglages.ImportSettings(contexte, message => MessageZone = message), null);
            retourAccueil = new AsyncRelayCommand(RetourAccueilAsync, null);
            // The follow-up opens the file screen when the planned step is synchronisation, and
            // goes home in any other case, including when Apres is null.
            continuer = new AsyncRelayCommand(() => parametres.Apres == ConstantesProvisoires.ApresSynchroniser ? contexte.ShowFile() : contexte.ShowHome(null), null);
        }

        private GroupeChoix? choixLangue;

        /// <summary>
        /// Built on first read and then cached, so the options are listed once for the life of the
        /// screen.
        /// </summary>
        public GroupeChoix ChoixLangue => choixLangue ??= CreerChoixLangue();

        /// <summary>Texte d'aide du choix de langue.</summary>
        public string AideLangue => Localizer.Translate(ConstantesProvisoires.CleDemarrer);

        /// <summary>Construit le choix de langue : suivre Windows, puis chaque langue prise en charge.</summary>
        private GroupeChoix CreerChoixLangue()
        {
            // The empty string stands for following the Windows language. It is the initial value
            // when no language is chosen, and it is the first option added below.
            GroupeChoix choix = new GroupeChoix(ConstantesProvisoires.CleLangue, Localizer.Translate(ConstantesProvisoires.CleLibelleLangue),
                contexte.Services.LangueChoisie ?? string.Empty, LangueModifiee, null);
            choix.AddOption(string.Empty,
                Localizer.Format(ConstantesProvisoires.CleSuivreLangueWindows, new object[] { Localizer.TranslateWithPrefix(contexte.Services.LangueWindows()) }), null, false);
            foreach (string langue in Localizer.SupportedLanguages)
            {
                choix.AddOption(langue, Localizer.TranslateWithPrefix(langue), null, false);
            }
            return choix;
        }

        /// <summary>
        /// Called by the choice group with the selected option value. An empty value is passed on
        /// as null so that the service goes back to the Windows language. A refused change shows no
        /// message.
        /// </summary>
        private void LangueModifiee(string langue)
        {
            if (!contexte.Services.ChangerLangue(langue.Length == 0 ? null : langue))
            {
                return;
            }
            MessageZone = new MessageEcran(NiveauMessageEcran.Information, Localizer.Translate(ConstantesProvisoires.CleLangueAppliquee), null, null, null, null);
        }

        private bool charge;

        /// <summary>Faux tant que la configuration n'est pas chargee.</summary>
        public bool Charge
        {
            get => charge;
            private set => SetProperty(ref charge, value, nameof(Charge));
        }

        private bool assistant;

        /// <summary>Vrai quand aucune configuration n'existe encore : les sections sont proposees pas a pas.</summary>
        public bool Assistant
        {
            get => assistant;
            private set => SetProperty(ref assistant, value, nameof(Assistant));
        }

        /// <summary>Vrai une fois les onglets affiches.</summary>
        public bool Onglets => !assistant;

        private bool modifie;

        /// <summary>Vrai apres toute modification : le retour a l'accueil demande alors confirmation.</summary>
        public bool Modifie => modifie;

        /// <summary>Sous-titre de l'ecran, selon l'assistant ou les onglets.</summary>
        public string SousTitre => assistant ? MessageStrings.MessageText12() : MessageStrings.MessageText13();

        /// <summary>La configuration entiere en cours de saisie.</summary>
        public ConfigurationTravail? Configuration { get; private set; }

        /// <summary>Les quatre sections des reglages, dans l'ordre de l'assistant.</summary>
        public ObservableCollection<SectionReglages> Sections => sections;

        /// <summary>Messages affiches en tete : import, avertissements, lecture seule.</summary>
        public ObservableCollection<MessageEcran> Intro => intro;

        /// <summary>Les champs a corriger : cliquez un champ pour l'aller saisir.</summary>
        public ObservableCollection<ActionMessage> Erreurs => erreurs;

        /// <summary>Resultats des controles rendus par l'enregistrement.</summary>
        public ObservableCollection<LigneControle> Controles => controles;

        private MessageEcran? messageZone;

        /// <summary>Message general de l'ecran ; sinon absent.</summary>
        public MessageEcran? MessageZone
        {
            get => messageZone;
            private set => SetProperty(ref messageZone, value, nameof(MessageZone));
        }

        private int courant;

        /// <summary>
        /// Section affichee. L'ecriture passe par <see cref="AllerEtape"/> ;
        /// une valeur hors de la plage est ignoree.
        /// </summary>
        public int Courant
        {
            get => courant;
            set => AllerEtape(value, false);
        }

        /// <summary>Section affichee.</summary>
        public SectionReglages? SectionCourante => courant >= 0 && courant < sections.Count ? sections[courant] : null;

        /// <summary>Intitule de l'etape : son numero et le titre de la section.</summary>
        public string LibelleEtape => SectionCourante == null ? string.Empty : MessageStrings.FormatCount(courant + 1, SectionCourante.Titre);

        private readonly RelayCommand suivant;

        /// <summary>Section suivante.</summary>
        public RelayCommand Suivant => suivant;

        private readonly RelayCommand retour;

        /// <summary>Section precedente.</summary>
        public RelayCommand Retour => retour;

        private readonly AsyncRelayCommand enregistrer;

        /// <summary>Enregistrement de l'ensemble des reglages.</summary>
        public AsyncRelayCommand Enregistrer => enregistrer;

        private readonly AsyncRelayCommand exporter;

        /// <summary>Enregistrement dans un fichier de l'ensemble des reglages.</summary>
        public AsyncRelayCommand Exporter => exporter;

        private readonly AsyncRelayCommand importer;

        /// <summary>Chargement de l'ensemble des reglages depuis un fichier.</summary>
        public AsyncRelayCommand Importer => importer;

        private readonly AsyncRelayCommand retourAccueil;

        /// <summary>Retour a l'accueil, confirme si des modifications seraient perdues.</summary>
        public AsyncRelayCommand RetourAccueil => retourAccueil;

        private readonly AsyncRelayCommand continuer;

        /// <summary>Suite apres un enregistrement reussi.</summary>
        public AsyncRelayCommand Continuer => continuer;

        /// <summary>Vrai dans les onglets, ou sur la premiere section de l'assistant.</summary>
        public bool VoirRetourAccueil => !fini && (!assistant || courant == 0);

        /// <summary>Vrai dans l'assistant, apres la premiere section.</summary>
        public bool VoirRetour => !fini && assistant && courant > 0;

        /// <summary>Vrai dans l'assistant, avant la derniere section.</summary>
        public bool VoirSuivant => !fini && assistant && courant < 3;

        /// <summary>Vrai dans les onglets, ou sur la derniere section de l'assistant.</summary>
        public bool VoirEnregistrer => !fini && (!assistant || courant == 3);

        /// <summary>Vrai dans les onglets.</summary>
        public bool VoirExportImport => !fini && !assistant;

        private bool fini;

        /// <summary>Vrai apres un enregistrement qui termine l'ecran : celui-ci ne propose plus que de continuer.</summary>
        public bool VoirContinuer => fini;

        /// <summary>Libelle du bouton de suite, selon ce qui est prevu apres les reglages.</summary>
        public string LibelleContinuer => parametres.Apres == ConstantesProvisoires.ApresSynchroniser ? MessageStrings.MessageText10() : MessageStrings.MessageText09();

        /// <summary>
        /// The configuration is loaded unless an imported configuration is already present and the
        /// UPN suffixes are known. Charge is set to true on both the failure path and the success
        /// path, so the screen always leaves its loading state. On failure no sections are built,
        /// and the only way out is the home action in the message.
        /// </summary>
        public override async Task InitializeAsync()
        {
            if (parametres.ConfigurationImportee == null || contexte.Etat.SuffixesUpn.Count == 0)
            {
                ServiceResponse resultat = await contexte.LoadConfiguration();
                // The screen may have been left while the load was awaited, so nothing more is
                // done.
                if (Quitte)
                {
                    return;
                }
                if (!resultat.IsSuccess)
                {
                    MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, resultat.ErrorMessage, new[]
                    {
                        new ActionMessage(MessageStrings.MessageText03(), new AsyncRelayCommand(() => contexte.ShowHome(null), null), GenreBouton.Secondaire, ConstantesProvisoires.CleRetourAccueil)
                    }, null, null, null);
                    Charge = true;
                    return;
                }
            }
            Configurer();
            Charge = true;
            // Opens the first section and starts it; the focus stays where it is.
            await AllerEtape(0, false);
        }

        /// <summary>
        /// The source is chosen in priority order: an imported configuration, then the saved one,
        /// then the proposal. The assistant is used only when there is neither a saved nor an
        /// imported configuration. An import counts as a change, so leaving without saving asks for
        /// confirmation.
        /// </summary>
        private void Configurer()
        {
            DataBag configuration = parametres.ConfigurationImportee ?? contexte.Etat.Configuration ?? contexte.Etat.Proposition;
            Configuration = new ConfigurationTravail(configuration);
            Assistant = contexte.Etat.Configuration is null && parametres.ConfigurationImportee is null;
            modifie = !(parametres.ConfigurationImportee is null);
            DataBag? systeme = contexte.Etat.Proposition?.GetBag(ConstantesProvisoires.CleSysteme);
            // True only in the assistant, when at least one of the three proposed system values is
            // non-empty. For example, lengths 0 + 0 + 5 add up to 5, which is greater than 0, so
            // the flag is true.
            bool serviceNasInaccessibleAuDemarrage = assistant && systeme is not null
                && (systeme.GetString(ConstantesProvisoires.CleAnnuaire) ?? string.Empty).Length
                      + (systeme.GetString(ConstantesProvisoires.CleRessources) ?? string.Empty).Length
                      + (systeme.GetString(ConstantesProvisoires.CleServeur) ?? string.Empty).Length > 0;
            // Given to every section as its change callback, so any section can mark the whole
            // screen as modified.
            void Modifier() => modifie = true;
            // The order of these four sections is the index order used by IndexSection, the step
            // commands and the visibility flags.
            sections.Clear();
            sections.Add(new SectionEmplacements(contexte, Configuration, Modifier, serviceNasInaccessibleAuDemarrage));
            sections.Add(new SectionIdentifiants(contexte, Configuration, Modifier));
            sections.Add(new SectionMotsDePasse(contexte, Configuration, Modifier));
            sections.Add(new SectionDeparts(contexte, Configuration, Modifier));
            intro.Clear();
            if (parametres.ConfigurationImportee is not null)
            {
                // The import notice comes first, followed by one alert for each import warning;
                // the read-only notice is added after them.
                intro.Add(new MessageEcran(NiveauMessageEcran.Information, MessageStrings.FormatFlag(parametres.SecretImporte), null, null, null, null));
                foreach (string avertissement in parametres.AvertissementsImport)
                {
                    intro.Add(new MessageEcran(NiveauMessageEcran.Alerte, avertissement, null, null, null, null));
                }
            }
            if (contexte.Etat.LectureSeule)
            {
                intro.Add(new MessageEcran(NiveauMessageEcran.Information, MessageStrings.MessageText14(), null, null, null, null));
            }
            // Assistant's setter only notifies its own name, so the properties derived from
            // assistant and the section list are refreshed here.
            OnPropertyChanged(nameof(Onglets));
            OnPropertyChanged(nameof(SousTitre));
            OnPropertyChanged(nameof(Configuration));
            RafraichirOnglets();
        }

        /// <summary>Montre la section d'index indique : charge ses entrees au premier affichage.</summary>
        public Task AllerEtape(int index, bool rolerFocus)
        {
            if (index < 0 || index >= sections.Count)
            {
                return Task.FromResult(0);
            }
            if (courant != index)
            {
                MessageZone = null;
            }
            courant = index;
            OnPropertyChanged(nameof(Courant));
            OnPropertyChanged(nameof(SectionCourante));
            OnPropertyChanged(nameof(LibelleEtape));
            suivant.RaiseCanExecuteChanged();
            retour.RaiseCanExecuteChanged();
            RafraichirOnglets();
            if (rolerFocus)
            {
                CibleSaisie(sections[index].IdTitre);
            }
            return sections[index].StartAsync();
        }

        /// <summary>
        /// Setting null first makes a repeated request for the same id still go through two changes
        /// of value, so the view sees it again.
        /// </summary>
        private void CibleSaisie(string id)
        {
            FocusDemande = null;
            FocusDemande = id;
        }

        /// <summary>
        /// The Voir flags and the continue label are computed from courant, assistant, fini and
        /// parametres. This method must therefore be called after any of them changes, because
        /// their getters raise nothing on their own.
        /// </summary>
        private void RafraichirOnglets()
        {
            foreach (string propriete in new[]
            {
                nameof(VoirRetour), nameof(VoirRetourAccueil), nameof(VoirSuivant),
                nameof(VoirEnregistrer), nameof(VoirExportImport), nameof(VoirContinuer), "LibelleContinuer"
            })
            {
                OnPropertyChanged(propriete);
            }
        }

        private async Task RetourAccueilAsync()
        {
            // Without changes the screen goes home directly; otherwise it goes home only if the
            // confirmation returns true.
            if (!modifie || await contexte.Services.ConfirmAsync(MessageStrings.MessageText15(), MessageStrings.MessageText16(), Localizer.Translate(ConstantesProvisoires.CleRetourner), false, null))
            {
                await contexte.ShowHome(null);
            }
        }

        /// <summary>
        /// Maps a rejected field name to the section that owns it by name prefix. Any name that
        /// matches none of the prefixes, including an empty one, falls to the last section, index
        /// 3.
        /// </summary>
        private static int IndexSection(string nomChamp)
        {
            if (CommencePar(nomChamp, ConstantesProvisoires.CleSysteme) || CommencePar(nomChamp, ConstantesProvisoires.PrefixeEmplacements))
            {
                return 0;
            }
            if (CommencePar(nomChamp, ConstantesProvisoires.PrefixeIdentifiantsA) || CommencePar(nomChamp, ConstantesProvisoires.PrefixeIdentifiantsB)
                || CommencePar(nomChamp, ConstantesProvisoires.PrefixeIdentifiantsC) || CommencePar(nomChamp, ConstantesProvisoires.PrefixeIdentifiantsD))
            {
                return 1;
            }
            if (CommencePar(nomChamp, ConstantesProvisoires.PrefixeMotsDePasse))
            {
                return 2;
            }
            return 3;
        }

        /// <summary>
        /// This is an ordinal prefix test that only matches at a word boundary. With the prefix
        /// "abc", the names "abc" and "abc.x" match, but "abcd" and "abc1" do not, because the next
        /// character is a letter or digit.
        /// </summary>
        private static bool CommencePar(string nomChamp, string prefixe)
        {
            return nomChamp.StartsWith(prefixe, StringComparison.Ordinal)
                && (nomChamp.Length == prefixe.Length || !char.IsLetterOrDigit(nomChamp[prefixe.Length]));
        }

        private async Task EnregistrerAsync()
        {
            if (Configuration == null)
            {
                return;
            }
            // Errors from a previous attempt are removed from the fields, from the error list and
            // from the checks before the request is sent.
            foreach (SectionReglages section in sections)
            {
                section.ClearErreurs();
            }
            erreurs.Clear();
            controles.Clear();
            MessageZone = new MessageEcran(NiveauMessageEcran.Information, MessageStrings.MessageText17(), null, null, null, null);
            DataBag requete = new DataBag();
            requete[ConstantesProvisoires.CleConfiguration] = Configuration.Dico;
            ServiceResponse reponse = await contexte.SendRequest(ConstantesProvisoires.RequeteEnregistrer, requete);
            // The screen may have been left while waiting for the reply; nothing is updated then.
            if (Quitte)
            {
                return;
            }
            if (!reponse.IsSuccess)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage, null, null, null, null);
                // Fields are detailed only for the invalid-fields code. Each detail is turned into
                // a field error plus a clickable entry, and elements that are not DataBag are
                // skipped.
                if (reponse.ErrorCode == ConstantesProvisoires.CodeChampsInvalides && reponse.Details != null)
                {
                    int? premiere = null;
                    foreach (object element in reponse.Details.GetList(ConstantesProvisoires.CleChamps))
                    {
                        if (element is DataBag detail)
                        {
                            string nomChamp = detail.GetString(ConstantesProvisoires.CleChamp) ?? string.Empty;
                            string texte = detail.GetString(ConstantesProvisoires.CleMessage) ?? string.Empty;
                            int index = IndexSection(nomChamp);
                            if (!premiere.HasValue)
                            {
                                // The first rejected field decides which section is shown after
                                // the loop.
                                premiere = index;
                            }
                            // A field that the section cannot find still gets an entry in the
                            // error list.
                            ChampFormulaire? champ = sections[index].TrouverChamp(nomChamp);
                            if (champ != null)
                            {
                                champ.Erreur = texte;
                            }
                            // index and nomChamp are declared inside the loop, so each action
                            // captures its own values. Clicking an entry opens that section and
                            // then focuses the field by its name.
                            erreurs.Add(new ActionMessage(string.Concat(sections[index].Titre, ConstantesProvisoires.SeparateurErreur, texte),
                                new AsyncRelayCommand(async () =>
                                {
                                    await AllerEtape(index, false);
                                    CibleSaisie(nomChamp);
                                }, null),
                                GenreBouton.Discret, string.Concat(ConstantesProvisoires.PrefixeIdErreur, nomChamp)));
                        }
                    }
                    // Moving to a different section here clears MessageZone, since AllerEtape does
                    // so on every change of section.
                    if (premiere.HasValue)
                    {
                        await AllerEtape(premiere.Value, false);
                    }
                }
                // After a failure modifie is left unchanged, so leaving the screen still asks for
                // confirmation.
                return;
            }
            modifie = false;
            // The saved state receives a clone, so edits made afterwards in Configuration do not
            // alter it.
            contexte.Etat.Configuration = Configuration.Dico.Clone();
            await contexte.LoadServer();
            foreach (object element in reponse.Payload.GetList(ConstantesProvisoires.CleControles))
            {
                if (element is DataBag controle)
                {
                    // A check without the ok key counts as failed. A failed check becomes Alert
                    // only when its level equals NiveauAlerte; every other failed check becomes
                    // Ko.
                    bool ok = controle.GetBool(LigneControle.Ok, false);
                    bool alerte = !ok && controle.GetString(ConstantesProvisoires.CleNiveau) == ConstantesProvisoires.NiveauAlerte;
                    controles.Add(new LigneControle(ok ? LigneControle.Ok : alerte ? LigneControle.Alert : LigneControle.Ko,
                        controle.GetString(ConstantesProvisoires.CleMessage) ?? string.Empty));
                }
            }
            MessageZone = new MessageEcran(NiveauMessageEcran.Succes, MessageStrings.MessageText18(), null, null, null, null);
            // Export is offered only if the reply asks for it and the user then confirms. Both
            // conditions are held in the same flag.
            bool proposerExport = reponse.Payload.GetBool(ConstantesProvisoires.CleProposerExport, false);
            if (proposerExport)
            {
                proposerExport = await contexte.Services.ConfirmAsync(MessageStrings.MessageText28(),
                    string.Concat(MessageStrings.MessageText29(), ConstantesProvisoires.SeparateurParagraphes, MessageStrings.MessageText23()),
                    Localizer.Translate(ConstantesProvisoires.CleExporter), false, MessageStrings.MessageText30());
            }
            if (proposerExport)
            {
                string? fichier = await ActionsReglages.ChooseSettingsFile(contexte, true, message => MessageZone = message);
                // A null file leaves in place the message set by the file choice, or the success
                // message above.
                if (fichier != null)
                {
                    MessageZone = new MessageEcran(NiveauMessageEcran.Succes, MessageStrings.FormatDetail(fichier), null, null, null, null);
                }
            }
            // In tab mode with no planned follow-up, the screen stays editable after saving.
            // Otherwise only Continuer remains, and it receives the focus.
            if (assistant || parametres.Apres != null)
            {
                fini = true;
                RafraichirOnglets();
                CibleSaisie(ConstantesProvisoires.IdContinuer);
            }
        }

        /// <summary>
        /// Stops every section when the screen is left. A failed load leaves the list empty, and
        /// then nothing is stopped.
        /// </summary>
        protected override void OnQuit()
        {
            foreach (SectionReglages section in sections)
            {
                section.Stop();
            }
        }
    }
}
