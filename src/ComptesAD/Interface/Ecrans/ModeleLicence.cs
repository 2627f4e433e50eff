/*
 * Drives a licence screen: on load it asks the screen context for the licence data, turns the
 * returned DataBag into display strings, and offers commands to send the current licence, load a
 * licence file, check for a newer agent version and go back home. The fields charge, reel, occupe
 * and numero decide which commands may run, so their setters call RafraichirCommandes whenever the
 * value really changes. Each request command sets Occupe for its whole run, checks Quitte after
 * the await, and passes the reply through AppliquerReponseMiseAJour or its own handling. Licence
 * replies reuse ApplyLicenceInfo, so the screen is rebuilt from every successful payload.
 */
using System;
using System.Threading.Tasks;
using Annotations;
using App.Commands;
using AsyncCommands;
using Core;
using Messages = Resources.Messages;

namespace ComptesAD.Interface.Ecrans
{
    public sealed class ModeleLicence : ModeleEcran
    {
        /// <summary>
        /// Every request, the file dialog, navigation home and the server reload go through this
        /// context.
        /// </summary>
        private readonly ContexteEcrans contexte;
        /// <summary>
        /// Set false when InitializeAsync starts and true once the first reply is handled, whether
        /// or not it succeeded.
        /// </summary>
        private bool charge;
        private bool reel;
        private bool occupe;
        private MessageEcran? messageZone;
        private string? etat;
        private string? organisation;
        private string? numero;
        private string? fin;
        private string? domaine;
        private string? detail;
        private string? aideMiseAJour;
        private string? espaceClient;
        private bool cleDeTest;
        private string? texteVersion;
        private string? pageTelechargement;

        public ModeleLicence(ContexteEcrans contexte)
        {
            this.contexte = contexte;
            Titre = FormatStrings.TitleText01();
            MettreAJour = new AsyncRelayCommand(Mettre_a_jourAsync, Mettre_a_jourPeutEtreExecutee);
            ChoisirFichier = new AsyncRelayCommand(Choisir_fichierAsync, Choisir_fichierPeutEtreExecutee);
            // Passes null as the predicate, unlike the other three commands, which each have a
            // PeutEtreExecutee method.
            RetourAccueil = new AsyncRelayCommand(() => contexte.ShowHome(null), null);
            RechercherVersion = new AsyncRelayCommand(Rechercher_versionAsync, Rechercher_versionPeutEtreExecutee);
            FocusDemande = Messages.CleFocusLicence();
        }

        /// <summary>
        /// The setter refreshes the commands because Rechercher_versionPeutEtreExecutee reads
        /// charge.
        /// </summary>
        public bool Charge
        {
            get => charge;
            private set
            {
                if (SetProperty(ref charge, value, nameof(Charge)))
                {
                    RafraichirCommandes();
                }
            }
        }

        /// <summary>
        /// The setter also raises EnEssai, which is computed from reel. It refreshes the commands
        /// because both licence commands need reel to be true.
        /// </summary>
        public bool Reel
        {
            get => reel;
            private set
            {
                if (SetProperty(ref reel, value, nameof(Reel)))
                {
                    OnPropertyChanged(nameof(EnEssai));
                    RafraichirCommandes();
                }
            }
        }

        /// <summary>
        /// Computed from the fields without its own change event. Only the Reel setter and the end
        /// of InitializeAsync raise it, which covers changes to charge.
        /// </summary>
        public bool EnEssai => charge && !reel;

        public bool Occupe
        {
            get => occupe;
            private set
            {
                if (SetProperty(ref occupe, value, nameof(Occupe)))
                {
                    RafraichirCommandes();
                }
            }
        }

        public MessageEcran? MessageZone
        {
            get => messageZone;
            private set => SetProperty(ref messageZone, value, nameof(MessageZone));
        }

        public string? Etat
        {
            get => etat;
            private set => SetProperty(ref etat, value, nameof(Etat));
        }

        public string? Organisation
        {
            get => organisation;
            private set => SetProperty(ref organisation, value, nameof(Organisation));
        }

        /// <summary>
        /// Mettre_a_jourPeutEtreExecutee needs a non-null numero, so a change here refreshes the
        /// commands.
        /// </summary>
        public string? Numero
        {
            get => numero;
            private set
            {
                if (SetProperty(ref numero, value, nameof(Numero)))
                {
                    RafraichirCommandes();
                }
            }
        }

        public string? Fin
        {
            get => fin;
            private set => SetProperty(ref fin, value, nameof(Fin));
        }

        public string? Domaine
        {
            get => domaine;
            private set => SetProperty(ref domaine, value, nameof(Domaine));
        }

        public string? Detail
        {
            get => detail;
            private set => SetProperty(ref detail, value, nameof(Detail));
        }

        public string? AideMiseAJour
        {
            get => aideMiseAJour;
            private set => SetProperty(ref aideMiseAJour, value, nameof(AideMiseAJour));
        }

        public string? EspaceClient
        {
            get => espaceClient;
            private set => SetProperty(ref espaceClient, value, nameof(EspaceClient));
        }

        public bool CleDeTest
        {
            get => cleDeTest;
            private set => SetProperty(ref cleDeTest, value, nameof(CleDeTest));
        }

        public string? TexteVersion
        {
            get => texteVersion;
            private set => SetProperty(ref texteVersion, value, nameof(TexteVersion));
        }

        public string? PageTelechargement
        {
            get => pageTelechargement;
            private set => SetProperty(ref pageTelechargement, value, nameof(PageTelechargement));
        }

        public AsyncRelayCommand MettreAJour { get; }
        public AsyncRelayCommand ChoisirFichier { get; }
        public AsyncRelayCommand RetourAccueil { get; }
        public AsyncRelayCommand RechercherVersion { get; }

        public string LibelleEtat => FormatStrings.TitleText04();
        public string LibelleOrganisation => FormatStrings.TitleText06();
        public string LibelleNumero => FormatStrings.TitleText07();
        public string LibelleFin => FormatStrings.TitleText08();
        public string LibelleDomaine => FormatStrings.TitleText09();
        public string LibelleMettreAJour => FormatStrings.TitleText10();
        public string LibelleChoisir => FormatStrings.TitleText12();
        public string AideChoisir => FormatStrings.TitleText13();
        public string LibelleEspaceClient => FormatStrings.TitleText16();
        public string TexteCleDeTest => FormatStrings.TitleText17();
        public string TexteEssai => FormatStrings.TitleText03();
        public string TexteChargement => FormatStrings.TitleText02();
        public string LibelleRetour => CoreStrings.CoreText17();
        public string LibelleRechercherVersion => FormatStrings.TitleText19();
        public string AideRechercherVersion => FormatStrings.TitleText20();
        public string LibellePageTelechargement => FormatStrings.TitleText22();

        private void RafraichirCommandes()
        {
            MettreAJour.RaiseCanExecuteChanged();
            ChoisirFichier.RaiseCanExecuteChanged();
            // Uses a null-conditional call, unlike the two lines above.
            RechercherVersion?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Marks the screen as loading, fetches the licence and fills the fields. On failure it
        /// shows the error and keeps the earlier values, but still sets Charge so the loading state
        /// ends.
        /// </summary>
        public override async Task InitializeAsync()
        {
            Charge = false;
            var reponse = await contexte.SendRequest(Messages.GenreLireLicence(), null).ConfigureAwait(true);
            // The screen may have been left during the await. It then returns with Charge still
            // false.
            if (Quitte) { return; }
            if (!reponse.IsSuccess)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage);
                Charge = true;
                return;
            }
            ApplyLicenceInfo(reponse.Payload);
            Charge = true;
            OnPropertyChanged(nameof(EnEssai));
        }

        /// <summary>
        /// Public and also called after each successful update reply. It overwrites every field
        /// from the payload, so a missing key clears the related field to null.
        /// </summary>
        public void ApplyLicenceInfo(DataBag valeurs)
        {
            // Reel is true only when the nature string matches exactly. A missing key gives false,
            // which disables both licence commands.
            Reel = valeurs.GetString(Messages.CleLicenceReel()) == Messages.LicenceNatureReel();
            var etat = valeurs.GetString(Messages.CleLicenceEtat()) ?? Messages.Vide();
            // The active state gets its own title text. Every other value, including the empty
            // fallback used for a missing key, goes through FormaterEtat.
            Etat = etat == Messages.LicenceEtatActive() ? FormatStrings.TitleText05() : FormaterEtat(etat);
            var personnaliseOrganisation = valeurs.GetString(Messages.CleLicenceOrganisation());
            // With organisation X and a non-empty client Y the result is X, DebutClient, Y,
            // FinClient. An empty or missing client leaves just X, and a missing organisation
            // gives null.
            Organisation = personnaliseOrganisation is null
                ? null
                : personnaliseOrganisation + (valeurs.GetString(Messages.CleLicenceClient()) is { Length: > 0 } client ? Messages.DebutClient() + client + Messages.FinClient() : Messages.Vide());
            // Only when the sensitive flag is true is the composed text passed through
            // FormatFirst.
            if (Organisation is not null && valeurs.GetBool(Messages.CleLicenceOrganisationSensible(), false))
            {
                Organisation = FormatStrings.FormatFirst(Organisation);
            }
            Numero = valeurs.GetString(Messages.CleLicenceNumero());
            var fin = valeurs.GetString(Messages.CleLicenceFin());
            var duree = CalendarDate.TryParse(fin);
            // Stays null when the key is absent, so no day count is shown. A present key is read
            // with GetInt, which defaults to 0.
            int? joursRestants = valeurs.Get(Messages.CleLicenceJoursRestants(), null) != null
                ? valeurs.GetInt(Messages.CleLicenceJoursRestants(), 0)
                : (int?)null;
            // Fin is null when the date does not parse, even if a raw string was sent. The day
            // suffix is added only for the active state with a known count. A count of 2 or more
            // uses the plural key, so 0 and 1 use the singular, and 5 gives the plural text with
            // the formatted 5.
            Fin = duree is null
                ? null
                : CodeFormatter.FormatDate(fin) + (etat == Messages.LicenceEtatActive() && joursRestants.HasValue
                    ? Localizer.Format(
                        joursRestants.GetValueOrDefault() >= 2 ? Messages.CleJoursRestantsPluriel() : Messages.CleJoursRestantsSingulier(),
                        new object[] { CodeFormatter.FormatNumber(joursRestants.GetValueOrDefault()) })
                    : Messages.Vide());
            Domaine = valeurs.GetString(Messages.CleLicenceDomaine());
            Detail = valeurs.GetString(Messages.CleLicenceErreur());
            var mettreAJour = valeurs.GetString(Messages.CleLicenceMettreAJour()) ?? Messages.Vide();
            // Source shortens an absolute URI to its host. Any other text, including the empty
            // fallback, is inserted unchanged.
            AideMiseAJour = Localizer.Format(Messages.CleAideMiseAJour(), new object[] { Source(mettreAJour) });
            var separateurRendu = mettreAJour.IndexOf(Messages.SeparateurEspaceClient(), StringComparison.Ordinal);
            // The separator must appear after index 0. The text before it plus CheminEspaceClient
            // becomes the link. If the separator is missing or comes first, the link is null.
            EspaceClient = separateurRendu > 0
                ? mettreAJour.Substring(0, separateurRendu) + Messages.CheminEspaceClient()
                : null;
            CleDeTest = valeurs.GetBool(Messages.CleLicenceCleDeTest(), false);
            var version = valeurs.GetString(Messages.CleLicenceVersion());
            // A null or empty version gives no version text.
            TexteVersion = version is { Length: > 0 } ? FormatStrings.FormatSecond(version) : null;
        }

        private static string Source(string adresse)
        {
            return Uri.TryCreate(adresse, UriKind.Absolute, out var uri) ? uri.Host : adresse;
        }

        /// <summary>
        /// Compares the state string against each known value in turn. The no-label state maps to
        /// an empty string, and any other value gets the unknown-state translation.
        /// </summary>
        private static string FormaterEtat(string etat)
        {
            if (etat == Messages.LicenceEtatAbsente()) { return Localizer.Translate(Messages.CleEtatAbsente()); }
            if (etat == Messages.LicenceEtatEssaiActif()) { return Localizer.Translate(Messages.CleEtatEssaiActif()); }
            if (etat == Messages.LicenceEtatEssaiTermine()) { return Localizer.Translate(Messages.CleEtatEssaiTermine()); }
            if (etat == Messages.LicenceEtatExpiree()) { return Localizer.Translate(Messages.CleEtatExpiree()); }
            if (etat == Messages.LicenceEtatInvalide()) { return Localizer.Translate(Messages.CleEtatInvalide()); }
            if (etat == Messages.LicenceEtatSansLibelle()) { return Messages.Vide(); }
            return Localizer.Translate(Messages.CleEtatInconnu());
        }

        /// <summary>
        /// Occupe disables all three guarded commands while the request runs. The finally block
        /// clears it again on success, failure, an exception or an early return after Quitte.
        /// </summary>
        private async Task Mettre_a_jourAsync()
        {
            Occupe = true;
            MessageZone = new MessageEcran(NiveauMessageEcran.Information, FormatStrings.TitleText11());
            try
            {
                var reponse = await contexte.SendRequest(Messages.GenreActiverLicence(), null).ConfigureAwait(true);
                if (Quitte) { return; }
                AppliquerReponseMiseAJour(reponse);
            }
            finally
            {
                Occupe = false;
            }
        }

        private async Task Choisir_fichierAsync()
        {
            // A null result means no file was chosen. The method returns before setting Occupe, so
            // nothing on the screen changes.
            var fichier = contexte.Services.OpenFile(FormatStrings.TitleText14(), FormatStrings.TitleText15());
            if (fichier is null) { return; }
            Occupe = true;
            try
            {
                var valeurs = new DataBag();
                // The value from OpenFile is sent as-is under the content key, in a new bag
                // created for this request.
                valeurs[Messages.CleLicenceContenu()] = fichier;
                var reponse = await contexte.SendRequest(Messages.GenreMettreAJourLicence(), valeurs).ConfigureAwait(true);
                if (Quitte) { return; }
                AppliquerReponseMiseAJour(reponse);
            }
            finally
            {
                Occupe = false;
            }
        }

        /// <summary>
        /// On failure only the message changes and the licence fields keep their values. On success
        /// the fields are rebuilt first, then the message is shown.
        /// </summary>
        private void AppliquerReponseMiseAJour(ServiceResponse reponse)
        {
            if (!reponse.IsSuccess)
            {
                MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage);
                return;
            }
            ApplyLicenceInfo(reponse.Payload);
            var miseAJourRetenue = reponse.Payload.GetBool(Messages.CleLicenceMiseAJourRetenue(), false);
            var relancer = reponse.Payload.GetBool(Messages.CleLicenceRelancer(), false);
            // Either flag raises the message to a warning. The text comes from the same error key
            // that ApplyLicenceInfo copies into Detail, and it is empty when the key is absent.
            MessageZone = new MessageEcran(
                miseAJourRetenue || relancer ? NiveauMessageEcran.Alerte : NiveauMessageEcran.Succes,
                reponse.Payload.GetString(Messages.CleLicenceErreur()) ?? Messages.Vide());
            if (miseAJourRetenue)
            {
                // The server reload is started without awaiting it, so Occupe is cleared in the
                // caller's finally while the reload may still be running.
                ModeleEcran.FireAndForget(RafraichirEcranAsync);
            }
        }

        /// <summary>
        /// Sending the licence needs a real licence, no running request and a known number.
        /// </summary>
        private bool Mettre_a_jourPeutEtreExecutee()
        {
            return reel && !occupe && numero != null;
        }

        /// <summary>
        /// Loading a file needs only a real licence and no running request, so it also works when
        /// no number is set.
        /// </summary>
        private bool Choisir_fichierPeutEtreExecutee()
        {
            return reel && !occupe;
        }

        /// <summary>
        /// Depends on the load having finished rather than on the licence nature, so trial
        /// installations can check for versions too.
        /// </summary>
        private bool Rechercher_versionPeutEtreExecutee()
        {
            return charge && !occupe;
        }

        private async Task RafraichirEcranAsync()
        {
            await contexte.LoadServer().ConfigureAwait(true);
        }

        /// <summary>
        /// Clears the download link before the request, so a link from an earlier check is not
        /// shown with the new result.
        /// </summary>
        private async Task Rechercher_versionAsync()
        {
            Occupe = true;
            PageTelechargement = null;
            MessageZone = new MessageEcran(NiveauMessageEcran.Information, FormatStrings.TitleText21());
            try
            {
                var reponse = await contexte.SendRequest(Messages.GenreVerifierMiseAJourAgent(), null).ConfigureAwait(true);
                if (Quitte) { return; }
                if (!reponse.IsSuccess)
                {
                    MessageZone = new MessageEcran(NiveauMessageEcran.Erreur, reponse.ErrorMessage);
                    return;
                }
                var version = reponse.Payload.GetString(Messages.CleVersionDerniere()) ?? Messages.Vide();
                var source = reponse.Payload.GetString(Messages.CleMiseAJourSource()) ?? Messages.Vide();
                // When an update is suggested, the link is set and a warning shows the version and
                // source. Otherwise a success message shows the source, or the version when the
                // source is empty.
                if (reponse.Payload.GetBool(Messages.CleMiseAJourSuggeree(), false))
                {
                    PageTelechargement = reponse.Payload.GetString(Messages.CleMiseAJourLienAgent());
                    MessageZone = new MessageEcran(NiveauMessageEcran.Alerte, FormatStrings.FormatPair(version, source));
                }
                else
                {
                    MessageZone = new MessageEcran(NiveauMessageEcran.Succes, FormatStrings.FormatThird(source.Length > 0 ? source : version));
                }
            }
            finally
            {
                Occupe = false;
            }
        }
    }
}
