using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Access;
using ActiveDirectorySync;
using Annotations;
using App.Columns;
using App.Commands;
using ComptesAD.Interface.Ecrans;
using ComptesAD.Interface.Formulaires;
using ComptesAD.Interface.Import;
using Core;
using Directory;
using Reporting;
using Models;
using Reporting2;
using Xunit;
using M = Resources.Messages;
using AppContext = Annotations.AppContext;

// The engine's start keeps static state (SetupRunner's session and instance lock): the test
// classes that start it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComptesAD.Tests
{
    /// <summary>
    /// One test per screen job: the window model driven as FenetrePrincipale drives it (commands,
    /// property changes), over the real engine started as Program.Main wires it, in the all-users
    /// mode on the simulated directory; the test answers the dialogs (host, scheduler, unlock).
    /// </summary>
    public sealed class ScreenJobTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "ecrans-" + Guid.NewGuid().ToString("N"));
        private readonly CancellationTokenSource annulation = new CancellationTokenSource();
        private readonly RequestServer serveur = new RequestServer();
        private readonly Thread moteur;
        private readonly EcransTests.FakeHost hote = new EcransTests.FakeHost();
        private readonly EcransTests.FakeScheduler planificateur = new EcransTests.FakeScheduler();
        private readonly ModeleFenetre fenetre;

        public ScreenJobTests()
        {
            string outil = Path.Combine(root, "outil");
            System.IO.Directory.CreateDirectory(outil);
            File.WriteAllText(Path.Combine(root, "annuaire.json"), EcoleSimulee.Etat());
            AppPaths chemins = AppPaths.Create(InstallMode.AllUsers, Donnees, Path.Combine(root, "fiches"), Variable(M.gP()), Variable(M.gp()));
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(chemins.LogFile));
            // The school's settings, as the settings check accepts them: no school code (its
            // pattern is a hidden string) and the departures' container beside the pupils'.
            DataBag reglages = Json.ParseObject(Json.Serialize(EcoleSimulee.Reglages(), false));
            reglages.GetBag(M.eu())[M.Ge()] = "";
            reglages.GetBag(M.ev())[M.ir()] = EcoleSimulee.Dn("Anciens");
            File.WriteAllText(chemins.LogFile, Json.Serialize(reglages, false));
            CommandLineOptions ligne = CommandLineOptions.Parse(new[]
            {
                "-" + M.OptionMode() + ":" + M.ModeAllUsers(), "-" + M.OptionServer(), Path.Combine(root, "annuaire.json"),
                "-" + M.OptionDatabase(), Donnees, "-" + M.OptionOutput(), Path.Combine(root, "fiches")
            });
            SessionContext contexte = new SessionContext(outil, Path.Combine(outil, "ComptesAD.exe"), new ContextOptions { ReadVariable = Variable }, new MessageQueue(), new ContextDefaults(), null, null);
            RunOptions execution = new RunOptions { RuntimeRunner = serveur.Run };
            moteur = new Thread(() => SetupRunner.RunSetup(ligne, contexte, annulation.Token, execution)) { IsBackground = true };
            moteur.Start();
            Assert.True(SpinWait.SpinUntil(() => serveur.IsRunning || !moteur.IsAlive, TimeSpan.FromSeconds(60)));
            Assert.True(serveur.IsRunning);
            fenetre = new ModeleFenetre(serveur, hote, planificateur, new EcransTests.FakeUnlock(UnlockOutcome.Success), 1);
        }

        public void Dispose()
        {
            annulation.Cancel();
            moteur.Join(TimeSpan.FromSeconds(60));
            try { System.IO.Directory.Delete(root, true); } catch (IOException) { }
        }

        private string Donnees => Path.Combine(root, "donnees");

        private string Variable(string nom) =>
            nom == M.gp() ? Path.Combine(root, "local") : nom == M.gP() ? Path.Combine(root, "journaux") : null;

        private T Ecran<T>() where T : ModeleEcran => Assert.IsType<T>(fenetre.Navigation.EcranCourant);

        /// <summary>An action button's command, as the view runs it.</summary>
        private static Task Executer(ActionMessage action) => ((AsyncCommands.AsyncRelayCommand)action.Commande).ExecuteAsync();

        private static Task Lien(ModeleAccueil accueil, string id) => Executer(accueil.Liens.Single(lien => lien.IdAutomatisation == id));

        /// <summary>The startup screen, then home once the engine answers.</summary>
        private async Task<ModeleAccueil> Accueil()
        {
            await fenetre.ShowStartup();
            Assert.IsType<ModeleDemarrage>(fenetre.EcranAffiche);
            await fenetre.InitializeAsync();
            return Ecran<ModeleAccueil>();
        }

        [Fact]
        public async Task StartupThenHomeWithItsBannersAndLinks()
        {
            ModeleAccueil accueil = await Accueil();

            Assert.True(accueil.Charge);
            // The all-users mode is the sandbox: the trial decoration; the settings are present,
            // so the file import is the main action and every link is offered.
            Assert.Equal(GenreMode.Essai, fenetre.Mode);
            Assert.True(fenetre.Etat.Serveur.IsVerified);
            Assert.Equal(M.IdActionPrincipale(), accueil.ActionPrincipale.IdAutomatisation);
            Assert.Equal(new[] { "appliquerAnnulation", "annulerModification", "rechercherErreurs", "afficherUtilitaires", "modifierConfiguration", "afficherAPropos", "ouvrirContributions", "repasserDepartFinal" },
                accueil.Liens.Select(lien => lien.IdAutomatisation));
            // The engine's warning on the simulated directory's contact becomes a banner.
            MessageEcran bandeau = Assert.Single(accueil.Bandeaux);
            Assert.Equal(Localizer.Translate(M._l16176_a232efe367f1fcff2_aB), bandeau.Texte);
            Assert.NotNull(accueil.LigneEtat);

            await Executer(accueil.ActionPrincipale);
            Ecran<ModeleFichier>();
        }

        [Fact]
        public async Task SettingsSaveRefusedThenValidThenExportAndImport()
        {
            await Lien(await Accueil(), "rechercherErreurs");
            ModeleReglages reglages = Ecran<ModeleReglages>();
            Assert.True(reglages.Charge);
            Assert.True(reglages.Onglets);
            Assert.Equal(4, reglages.Sections.Count);
            ChampTexte nom = Assert.IsType<ChampTexte>(reglages.Sections[0].TrouverChamp(M.kS()));
            Assert.Equal("Collège", nom.Valeur);

            // The engine refuses the school without a name: the field is listed to be corrected.
            nom.Valeur = "";
            await reglages.Enregistrer.ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Erreur, reglages.MessageZone.Niveau);
            Assert.Equal(M.kS(), Assert.Single(reglages.Erreurs).IdAutomatisation.Substring(ConstantesProvisoires.PrefixeIdErreur.Length));
            Assert.NotNull(nom.Erreur);

            // A valid save: the checks come back; the engine made the session's secret, so the
            // screen offers to export the settings with it, and the host saves the file.
            hote.Dossier = root;
            nom.Valeur = "Collège Jean Moulin";
            await reglages.Enregistrer.ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Succes, reglages.MessageZone.Niveau);
            Assert.Empty(reglages.Erreurs);
            Assert.Equal("Collège Jean Moulin", fenetre.Etat.Configuration.GetBag(M.eu()).GetString(M.dX()));
            string sauvegarde = hote.Enregistre;
            Assert.True(File.Exists(sauvegarde));

            // Export, then import of the exported file: the settings screen opens on the import.
            File.Delete(sauvegarde);
            await reglages.Exporter.ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Succes, reglages.MessageZone.Niveau);
            Assert.True(File.Exists(hote.Enregistre));
            hote.Ouvrir = hote.Enregistre;
            await reglages.Importer.ExecuteAsync();
            ModeleReglages importe = Ecran<ModeleReglages>();
            Assert.NotSame(reglages, importe);
            Assert.True(importe.Charge);
            Assert.Equal("Collège Jean Moulin", Assert.IsType<ChampTexte>(importe.Sections[0].TrouverChamp(M.kS())).Valeur);
            Assert.NotEmpty(importe.Intro);
        }

        [Fact]
        public async Task FichesListThenDeleteAll()
        {
            await Lien(await Accueil(), "afficherUtilitaires");
            ModeleFiches fiches = Ecran<ModeleFiches>();
            Assert.True(fiches.Charge);
            Assert.Null(fiches.ErreurListe);
            Assert.True(fiches.AucunLot);

            await fiches.ToutSupprimer.ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Succes, fiches.MessageZone.Niveau);
            Assert.True(fiches.AucunLot);
        }

        [Fact]
        public async Task LicenceStatusInTheSandbox()
        {
            await Lien(await Accueil(), "afficherAPropos");
            ModeleLicence licence = Ecran<ModeleLicence>();
            Assert.True(licence.Charge);
            // The all-users mode has no licence to activate: only the status is shown.
            Assert.True(licence.EnEssai);
            Assert.False(licence.ChoisirFichier.CanExecute(null));
            Assert.False(licence.MettreAJour.CanExecute(null));
            Assert.Equal(EcoleSimulee.Suffixe, licence.Domaine);
            await licence.RetourAccueil.ExecuteAsync();
            Ecran<ModeleAccueil>();
        }

        [Fact]
        public async Task QuitStopsTheEngine()
        {
            await Accueil();

            await fenetre.Quitter.ExecuteAsync();

            Assert.True(fenetre.Arrete);
            Assert.Equal(1, hote.Quits);
            Assert.True(moteur.Join(TimeSpan.FromSeconds(60)));
            Assert.False(serveur.IsRunning);
        }

        [Fact]
        public async Task InactivityLockThenUnlock()
        {
            ModeleAccueil accueil = await Accueil();

            for (int i = 0; i < 4; i++)
                planificateur.RunPending();
            Assert.True(fenetre.Verrouille);
            Assert.Null(fenetre.EcranAffiche);

            await fenetre.Deverrouiller.ExecuteAsync();
            Assert.False(fenetre.Verrouille);
            Assert.Same(accueil, fenetre.EcranAffiche);
        }

        /// <summary>Waits until the condition holds (the run screen polls on its own).</summary>
        private static void Attendre(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(60)));

        [Fact(Skip = "waits for the route handlers of file upload Kr and reanalyser (branch routes)")]
        public async Task FileImportColumnsPreviewConfirmationRunEnd()
        {
            await Executer((await Accueil()).ActionPrincipale);
            string fichier = Path.Combine(root, "eleves.csv");
            File.WriteAllText(fichier, "Nom;Prenom;Classe;Ine\r\nRubin;Leo;6B;101\r\nLubin;Noel;6B;102\r\n");
            // The file dropped on the screen, as DepotFichier hands it over.
            await Ecran<ModeleFichier>().OnPropertyChanged(fichier);
            Assert.NotNull(fenetre.Etat.Analyse);

            await Ecran<ModeleColonnes>().Voir.ExecuteAsync();
            ModeleApercu apercu = Ecran<ModeleApercu>();
            Assert.NotEmpty(apercu.LignesAffichees);
            // A decision on a line: the preview is computed again.
            apercu.LignesAffichees[0].Coche = !apercu.LignesAffichees[0].Coche;
            Attendre(() => !apercu.Recalcul);
            apercu.LignesAffichees[0].Coche = !apercu.LignesAffichees[0].Coche;
            Attendre(() => !apercu.Recalcul);

            await apercu.Continuer.ExecuteAsync();
            ModeleConfirmation confirmation = Ecran<ModeleConfirmation>();
            foreach (SaisiePhrase phrase in new[] { confirmation.SaisieDeparts, confirmation.SaisieSuppressions })
                if (phrase != null)
                    phrase.Valeur = phrase.Attendue;
            if (confirmation.CaseLu != null)
                confirmation.CaseLu.Coche = true;
            await confirmation.Appliquer.ExecuteAsync();

            // The run screen polls the engine until the run ends, then shows the end screen.
            Attendre(() => fenetre.Navigation.EcranCourant is ModeleFin fin && fin.Charge);
            ModeleFin fin = Ecran<ModeleFin>();
            Assert.Null(fin.ErreurRapport);
            await fin.RetourAccueil.ExecuteAsync();
            Ecran<ModeleAccueil>();
        }

        [Fact(Skip = "waits for the route handler of manual entry ContrôleAjout (branch routes)")]
        public async Task ManualEntryToThePreview()
        {
            await Lien(await Accueil(), "appliquerAnnulation");
            ModeleAjout ajout = Ecran<ModeleAjout>();
            LigneSaisie ligne = Assert.Single(ajout.Lignes);
            ligne.Nom.Valeur = "Rubin";
            ligne.Prenom.Valeur = "Leo";
            ligne.Classe.Valeur = "6B";

            await ajout.VoirCompte.ExecuteAsync();

            Assert.NotEmpty(Ecran<ModeleApercu>().LignesAffichees);
        }

        [Fact(Skip = "waits for the route handler of directory source kE (branch routes)")]
        public async Task DirectorySourceToTheColumns()
        {
            await Executer((await Accueil()).ActionPrincipale);
            await Ecran<ModeleFichier>().LireAnnuaire.ExecuteAsync();
            ModeleSource source = Ecran<ModeleSource>();
            source.Serveur = EcoleSimulee.Hote;
            source.Base = EcoleSimulee.Eleves;

            await source.Lire.ExecuteAsync();

            Ecran<ModeleColonnes>();
        }

        [Fact(Skip = "waits for the route handlers of logs KZ, Kz, kA (branch routes)")]
        public async Task LogsListCopyOpenAndPurge()
        {
            await Lien(await Accueil(), "modifierConfiguration");
            ModeleJournaux journaux = Ecran<ModeleJournaux>();
            Assert.True(journaux.Charge);
            Assert.Null(journaux.ErreurListe);

            journaux.Copier.Execute(null);
            Assert.Equal(journaux.Dossier, hote.Copie);
            await journaux.OuvrirDossier.ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Information, journaux.MessageZone.Niveau);
            await journaux.Purger.ExecuteAsync();
            Assert.Equal(NiveauMessageEcran.Succes, journaux.MessageZone.Niveau);
        }

        [Fact(Skip = "waits for the route handler of secret KP (branch routes)")]
        public async Task SecretReplacementByItsPhrase()
        {
            await Accueil();
            await fenetre.Contexte.ShowSecret();
            ModeleSecret secret = Ecran<ModeleSecret>();
            Assert.False(secret.Remplacer.CanExecute(null));
            secret.Phrase.Valeur = secret.Phrase.Attendue;

            await secret.Remplacer.ExecuteAsync();

            // The settings are present: the file import follows.
            Ecran<ModeleFichier>();
        }
    }
}
