using System;
using System.IO;
using System.Linq;
using System.Threading;
using Access;
using ActiveDirectorySync;
using Annotations;
using App.Commands;
using ComptesAD.Interface.Ecrans;
using ComptesAD.Interface.Formulaires;
using ComptesAD.Interface.Reglages;
using Core;
using Directory;
using Models;
using Reporting;
using Reporting2;
using Xunit;
using M = Resources.Messages;

namespace ComptesAD.Tests
{
    /// <summary>
    /// The engine without the window: the command line, the start in the all-users mode on the
    /// simulated directory, the request server the screens talk to, and the instance lock.
    /// - Program.Main makes the window (WPF): the start is driven as BackgroundRunner's thread
    ///   drives it once DossierChecker has passed (on Linux SessionContext.IsReadOnly is false,
    ///   so CheckDossierOpen has nothing to check): SetupRunner.RunSetup with the SessionContext,
    ///   MessageQueue and RequestServer.Run that Program.Main gives it (Moteur).
    /// - The settings file is the simulated directory's state, written by the test (the program
    ///   embeds no demo data); the start copies it under the data folder, and
    ///   SetupRunner.CreateSetupContext opens that copy through ConnectionHandle and resolves the
    ///   school's server with ConnectionResolver, as for any all-users start.
    /// </summary>
    public sealed class EngineTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "moteur-" + Guid.NewGuid().ToString("N"));
        private readonly CancellationTokenSource annulation = new CancellationTokenSource();

        public EngineTests()
        {
            System.IO.Directory.CreateDirectory(Path.Combine(root, "outil"));
            File.WriteAllText(Etat, EcoleSimulee.Etat());
        }

        public void Dispose()
        {
            annulation.Cancel();
            SetupRunner.Shutdown();
            try { System.IO.Directory.Delete(root, true); } catch (IOException) { }
        }

        private string Etat => Path.Combine(root, "annuaire.json");

        private string Donnees => Path.Combine(root, "donnees");

        private static string Option(string nom) => "-" + nom;

        [Fact]
        public void TheCommandLineParsesAndGivesItsExitCodes()
        {
            CommandLineOptions options = CommandLineOptions.Parse(new[] { Option(M.OptionMode()) + ":" + M.ModeAllUsers(), "/" + M.OptionTimeout(), "15", "/" + M.OptionForce() });
            Assert.Equal((InstallMode.AllUsers, 15, true, false), (options.Mode(), options.TimeoutMinutes(), options.Force(), options.DryRun()));
            Assert.Equal(InstallMode.CurrentUser, CommandLineOptions.Parse(new string[0]).Mode());
            Assert.Equal(Etat, EcoleSimulee.Ligne(root, Etat).Server());

            // Help: Programme.Main shows the help text and returns 0.
            foreach (string aide in new[] { "-?", "-" + M.OptionHelp().ToUpperInvariant() })
                Assert.True(CommandLineOptions.Parse(new[] { aide }).DryRun());

            // A bad option: Programme.Main returns the exception's HttpStatus, 2.
            foreach (string[] mauvaise in new[]
            {
                new[] { "-zzz" }, new[] { "nu" }, new[] { "/" + M.OptionTimeout() + ":0" },
                new[] { Option(M.OptionMode()) + ":autre" }, new[] { Option(M.OptionSuffix()) + ":demain" }, new[] { Option(M.ObsoleteOption1()) }
            })
                Assert.Equal(2, Assert.Throws<ServiceException>(() => CommandLineOptions.Parse(mauvaise)).HttpStatus());
        }

        [Fact]
        public async System.Threading.Tasks.Task TheEngineStartsAnswersTheHomeScreenMeetsTheInstanceLockAndQuits()
        {
            // The school's settings where the start reads them (AppPaths.LogFile): without them the
            // home screen's state falls back to the default settings, a hidden JSON text (hU).
            AppPaths chemins = EcoleSimulee.Chemins(root, Json.Serialize(EcoleSimulee.Reglages(), false));

            Moteur moteur = Demarrer(EcoleSimulee.Ligne(root, Etat));
            Assert.True(moteur.Demarre(), string.Join(" | ", moteur.File.DequeueAll().Select(message => message.Item1)) + " " + moteur.Sortie);
            Assert.False(moteur.File.TryDequeueCommand(out ScriptCommand _));
            chemins = moteur.Session.GetProfile();
            Assert.Equal(Donnees, chemins.BaseDirectory);
            Assert.NotNull(moteur.Session.Certificate);
            Assert.Same(moteur.Session, moteur.Serveur.Session);
            // The header a second start reads, and the copy of the directory's state.
            Assert.True(File.Exists(chemins.UserSettingsFile));
            Assert.True(File.Exists(Path.Combine(chemins.BaseDirectory, M.NOM_FICHIER_ETAT)));

            // The home screen's first requests (ContexteEcrans): the state and the settings.
            ServiceResponse etat = await moteur.Serveur.SendRequest(M.ServerEndpoint(), new DataBag());
            Assert.True(etat.IsSuccess, etat.ErrorMessage);
            // The directory's domain, the settings present, no run to resume.
            Assert.Equal(EcoleSimulee.Suffixe, etat.Payload.GetString(M._l16149_a66c40d82b7f7d115_aB));
            Assert.True(etat.Payload.GetBool(M._l16155_ad667abf2db25a451_aB, false));
            Assert.Null(etat.Payload.Get(M._l16166_a671c262a3d12badb_aB, null));
            ServiceResponse configuration = await moteur.Serveur.SendRequest(M.ConfigurationEndpoint(), new DataBag());
            Assert.True(configuration.IsSuccess, configuration.ErrorMessage);
            Assert.Equal(EcoleSimulee.Eleves, RootSettings.FromBag(configuration.Payload.GetBag(M._l16004_a5aed4a7bee56ce5e_aB)).Cache.GetIdentifier());
            // A route no handler serves: the not-found failure ServiceResponse.FromResponse gives.
            ServiceResponse inconnue = await moteur.Serveur.SendRequest("routeInconnue", new DataBag());
            Assert.Equal((false, M.dq(), 404), (inconnue.IsSuccess, inconnue.ErrorCode, inconnue.StatusCode));

            // A second start on the same data folder meets the instance lock: it says the program
            // is already started and leaves with 0. (In one process, the second RunSetup's closing
            // Shutdown also clears the first one's static session and lock handles: only quitting
            // follows.)
            Moteur second = Demarrer(EcoleSimulee.Ligne(root, Etat));
            Assert.True(second.Fil.Join(TimeSpan.FromSeconds(60)));
            Assert.Equal(0, second.Sortie);
            Assert.Contains((Localizer.Translate(M.MSG_DEJA_DEMARRE), MessageKind.Information), second.File.DequeueAll());
            Assert.Null(second.Session);

            // Quitting with no run going: accepted, the server's loop ends and the start returns 0.
            ServiceResponse quitter = await moteur.Serveur.SendRequest(M.RequeteQuitter(), new DataBag());
            Assert.True(quitter.IsSuccess, quitter.ErrorMessage);
            Assert.True(moteur.Fil.Join(TimeSpan.FromSeconds(60)));
            Assert.Equal(0, moteur.Sortie);
            Assert.False(moteur.Serveur.IsRunning);
            Assert.Null(moteur.Serveur.Session);
            Assert.False((await moteur.Serveur.SendRequest(M.ServerEndpoint(), new DataBag())).IsSuccess);
        }

        [Fact]
        public void WithoutItsSettingsFileTheEngineDoesNotStart()
        {
            Moteur moteur = Demarrer(EcoleSimulee.Ligne(root, Path.Combine(root, "absent.json")));

            Assert.True(moteur.Fil.Join(TimeSpan.FromSeconds(60)));
            Assert.Equal(1, moteur.Sortie);
            Assert.True(moteur.File.TryDequeueCommand(out ScriptCommand commande));
            Assert.Equal(Localizer.Format(M.ERR_SETTINGS_INTROUVABLE, new object[] { Path.Combine(root, "absent.json") }), commande.GetText());
            Assert.Null(moteur.Session);
        }

        [Fact]
        public void TheStartFindsTheSchoolsControllerWithoutAServerAndRefusesAnUnknownOne()
        {
            // CreateSetupContext's resolver on the directory's state. Without settings (a first
            // start) the controllers come from the directory's own machine name; the domain's short
            // name leads to its role owner; a host the directory does not know is refused.
            ConnectionHandle connexion = new ConnectionHandle(Etat, new FileStore(), new SystemClock());
            ConnectionResolver resolveur = new ConnectionResolver(connexion, connexion.CreateLookup("poste"), new SystemClock(), () => new Models.ContactInfo("operateur", "", false, false, false, false), "poste");

            foreach (string serveur in new[] { null, "ECOLE" })
            {
                Models.Document document = resolveur.Resolve(InstallMode.AllUsers, null, serveur, false);
                Assert.Equal((EcoleSimulee.Hote, EcoleSimulee.Suffixe, EcoleSimulee.Domaine), (document.Title, document.Owner().Name, document.Owner().Phone));
            }
            Assert.Throws<ServiceException>(() => resolveur.Resolve(InstallMode.AllUsers, null, "autre.ecole.lan", false));
        }

        [Fact]
        public async System.Threading.Tasks.Task AFirstStartWithoutSettingsGoesThroughTheSettingsScreenToTheFileImport()
        {
            // No settings file: the home screen's state comes from the default settings (hU).
            Moteur moteur = Demarrer(EcoleSimulee.Ligne(root, Etat));
            Assert.True(moteur.Demarre());
            ModeleFenetre fenetre = new ModeleFenetre(moteur.Serveur, new EcransTests.FakeHost(), new EcransTests.FakeScheduler(), new EcransTests.FakeUnlock(UnlockOutcome.Success), 1);
            await fenetre.ShowStartup();
            await fenetre.InitializeAsync();
            ModeleAccueil accueil = Assert.IsType<ModeleAccueil>(fenetre.Navigation.EcranCourant);
            Assert.DoesNotContain(accueil.Bandeaux, bandeau => bandeau.Niveau == NiveauMessageEcran.Erreur);

            // The main action opens the settings screen on the defaults, its first-run path.
            await ((AsyncCommands.AsyncRelayCommand)accueil.ActionPrincipale.Commande).ExecuteAsync();
            ModeleReglages reglages = Assert.IsType<ModeleReglages>(fenetre.Navigation.EcranCourant);
            Assert.True(reglages.Charge);
            Assert.True(reglages.Assistant);

            // The school's name and containers typed in their fields; the UPN suffix is the
            // domain's, which the screen fills in. Then a preset login model (given name, family
            // name, counter) chosen, its length typed, and the class-group and level-group models
            // (with the tokens the check asks for; the level groups' box ticked first, which shows
            // their model's field) and the all-pupils group typed. The passwords section is left as
            // shown.
            SectionEmplacements emplacements = Assert.IsType<SectionEmplacements>(reglages.Sections[0]);
            Assert.IsType<ChampTexte>(emplacements.TrouverChamp(M.kS())).Valeur = "Collège";
            foreach ((string role, string dn) in new[] { (M.iQ(), EcoleSimulee.Eleves), (M.ir(), EcoleSimulee.Dn("Anciens")), (M.@is(), EcoleSimulee.Groupes) })
                emplacements.Roles.Single(ou => ou.Role == role).Champ.Valeur = dn;
            SectionIdentifiants identifiants = Assert.IsType<SectionIdentifiants>(reglages.Sections[1]);
            identifiants.Modele.Valeur = M.modele_prenom_nom();
            identifiants.Longueur.Valeur = "20";
            identifiants.ModeleClasse.Valeur = "G-" + M.gl();
            identifiants.GroupesNiveau.Coche = true;
            identifiants.ModeleNiveau.Valeur = "N-" + M.Ld();
            identifiants.GroupeTous.Valeur = "Tous";
            await reglages.Enregistrer.ExecuteAsync();
            Assert.Empty(reglages.Erreurs);
            Assert.Equal(NiveauMessageEcran.Succes, reglages.MessageZone.Niveau);
            Assert.True(File.Exists(moteur.Session.GetProfile().LogFile));

            // Home then offers the file import: three pupils' logins follow the preset chosen.
            await reglages.Continuer.ExecuteAsync();
            accueil = Assert.IsType<ModeleAccueil>(fenetre.Navigation.EcranCourant);
            await ((AsyncCommands.AsyncRelayCommand)accueil.ActionPrincipale.Commande).ExecuteAsync();
            string fichier = Path.Combine(root, "eleves.csv");
            File.WriteAllText(fichier, "Nom;Prenom;Classe\r\nMartin;Anne;6A\r\nLefebvre;Ines;2A\r\nMoreau;Hugo;2A\r\n");
            await Assert.IsType<ModeleFichier>(fenetre.Navigation.EcranCourant).OnPropertyChanged(fichier);
            ModeleColonnes colonnes = Assert.IsType<ModeleColonnes>(fenetre.Navigation.EcranCourant);
            await colonnes.DefinirColonne("attNomFamille", 0);
            await colonnes.DefinirColonne("attPrenom", 1);
            await colonnes.DefinirColonne("attDateNaissance", 2);
            await colonnes.Voir.ExecuteAsync();
            ModeleApercu apercu = Assert.IsType<ModeleApercu>(fenetre.Navigation.EcranCourant);
            Assert.Equal(new[] { "ineslefebvre", "annemartin", "hugomoreau" }, apercu.LignesAffichees.Select(ligne => ligne.Identifiant.TrimEnd("0123456789".ToCharArray())));
            // The default password template passes the policy: the preview is not blocked and its
            // "continue" reaches the confirmation.
            Assert.True(string.IsNullOrEmpty(apercu.MotifBlocage), apercu.MotifBlocage);
            Assert.True(apercu.Continuer.CanExecute(null));
            await apercu.Continuer.ExecuteAsync();
            Assert.IsType<ModeleConfirmation>(fenetre.Navigation.EcranCourant);
        }

        [Fact]
        public async System.Threading.Tasks.Task TheContainersCheckFindsTheSchoolsContainersAndNotAMissingOne()
        {
            EcoleSimulee.Chemins(root, Json.Serialize(EcoleSimulee.Reglages(), false));
            Moteur moteur = Demarrer(EcoleSimulee.Ligne(root, Etat));
            Assert.True(moteur.Demarre());
            ModeleFenetre fenetre = new ModeleFenetre(moteur.Serveur, new EcransTests.FakeHost(), new EcransTests.FakeScheduler(), new EcransTests.FakeUnlock(UnlockOutcome.Success), 1);
            await fenetre.ShowStartup();
            await fenetre.InitializeAsync();
            ModeleAccueil accueil = Assert.IsType<ModeleAccueil>(fenetre.Navigation.EcranCourant);
            await ((AsyncCommands.AsyncRelayCommand)accueil.Liens.Single(lien => lien.IdAutomatisation == "rechercherErreurs").Commande).ExecuteAsync();
            SectionEmplacements emplacements = Assert.IsType<SectionEmplacements>(Assert.IsType<ModeleReglages>(fenetre.Navigation.EcranCourant).Sections[0]);

            // The pupils' container is the school's; the groups' one typed as a container the
            // directory does not hold (the departures' one lies in the pupils', a line of its own).
            emplacements.Roles.Single(ou => ou.Role == M.@is()).Champ.Valeur = EcoleSimulee.Dn("Absent");
            await emplacements.VerifyAsync();
            Assert.Null(emplacements.ErreurVerification);
            Assert.Single(emplacements.Verification, ligne => ligne.Texte == Localizer.Format(M.aTz(), "", ""));
            Assert.Single(emplacements.Verification, ligne => ligne.Texte == Localizer.Format(M.ata(), "") || ligne.Texte == Localizer.Format(M.atA(), ""));
        }

        private Moteur Demarrer(CommandLineOptions ligne) => new Moteur(ligne, file => EcoleSimulee.Contexte(root, file), annulation.Token);
    }
}
