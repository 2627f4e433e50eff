using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Access;
using ActiveDirectorySync;
using Annotations;
using App.Columns;
using App.Commands;
using AsyncCommands;
using ComptesAD.Interface.Ecrans;
using Core;
using Directory;
using Models;
using Reporting;
using Reporting2;
using Xunit;
using Messages = Resources.Messages;
using AppContext = Annotations.AppContext;

namespace ComptesAD.Tests
{
    public class LicenceTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "licence-" + Guid.NewGuid().ToString("N"));
        private readonly FileStore fichiers = new FileStore();

        public LicenceTests()
        {
            System.IO.Directory.CreateDirectory(Path.Combine(dossier, "outil"));
            File.WriteAllText(Path.Combine(dossier, "annuaire.json"), EcoleSimulee.Etat());
        }

        public void Dispose()
        {
            System.IO.Directory.Delete(dossier, true);
        }

        private static LicenseData Licence(string signature)
        {
            return new LicenseData(Messages.aLR(), 1, "Nom", "0000000A", new[] { "module" },
                new CalendarDate(2026, 1, 1), new CalendarDate(2026, 6, 30), new CalendarDate(2026, 7, 1),
                "edition", new string[0], signature);
        }

        private static byte[] Alteree() => Encodings.Utf8.GetBytes(Json.Serialize(Licence(Convert.ToBase64String(new byte[384])), false));

        private string Ecrire(byte[] contenu)
        {
            string chemin = Path.Combine(dossier, "licence-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(chemin, contenu);
            return chemin;
        }

        private LicenceError Verifier(byte[] contenu)
        {
            string chemin = Ecrire(contenu);
            return LicenceVerifier.CreateDefault().VerifyLicenceRequest(
                LicenceFile.Locate(fichiers, chemin, null, null), new CalendarDate(2026, 3, 1), null, null);
        }

        [Fact]
        public void StartCheckRefusesAMissingFileWithTheFoldersSearched()
        {
            LicenceFile fichier = LicenceFile.Locate(fichiers, null, dossier, Path.Combine(dossier, "profil"));
            LicenceError statut = LicenceVerifier.CreateDefault().VerifyLicenceRequest(
                fichier, new CalendarDate(2026, 3, 1), null, null);

            Assert.True(fichier.IsMissing);
            Assert.Equal(2, fichier.SearchedPaths.Count);
            Assert.Equal(Path.Combine(dossier, Messages.LicenceFileName), fichier.SearchedPaths[0]);
            Assert.Equal(LicenceErrorKind.Missing, statut.Kind);
            // HasProblem is what opens the session read-only (SetupRunner).
            Assert.True(statut.HasProblem);
            Assert.Null(statut.Owner);
        }

        [Fact]
        public void StartCheckRefusesUnreadableUnparsableTamperedAndUnsignedFiles()
        {
            // Invalid UTF-8, then text that is not JSON, then a well-formed licence whose signature
            // no key verifies, then the same licence without its signature.
            byte[][] contenus =
            {
                new byte[] { 0xFF, 0xFE, 0xFD },
                Encodings.Utf8.GetBytes("pas du json"),
                Alteree(),
                Encodings.Utf8.GetBytes(Json.Serialize(Licence(null), false)),
            };
            foreach (byte[] contenu in contenus)
            {
                LicenceError statut = Verifier(contenu);
                Assert.Equal(LicenceErrorKind.Unreadable, statut.Kind);
                Assert.True(statut.HasProblem);
                Assert.Null(statut.Owner);
                Assert.False(string.IsNullOrEmpty(statut.ErrorMessage));
            }
        }

        [Fact]
        public void DatesOutsideTheLicenceGetTheirOwnKindAndDate()
        {
            LicenseData licence = Licence(null);
            Localizer.LoadOverrides("{\"NotYetValidFormat\":\"{1}|{2}\",\"ExpiredFormat\":\"{1}|{2}\"}");
            try
            {
                LicenceError avant = LicenceError.ForBeforeStart(licence, new CalendarDate(2025, 12, 20));
                LicenceError apres = LicenceError.ForAfterEnd(licence, new CalendarDate(2026, 7, 10));

                Assert.Equal(LicenceErrorKind.NotYetValid, avant.Kind);
                Assert.StartsWith(DisplayFormat.FormatDateValue(licence.GetStartDate()) + "|12", avant.ErrorMessage);
                Assert.Equal(LicenceErrorKind.Expired, apres.Kind);
                Assert.StartsWith(DisplayFormat.FormatDateValue(licence.GetEndDate()) + "|10", apres.ErrorMessage);
                Assert.Equal(-10, apres.DaysLeft);
            }
            finally
            {
                Localizer.ClearOverrides();
            }
        }

        /// <summary>A loopback port where no server listens.</summary>
        private static int PortFerme()
        {
            TcpListener ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
            ecoute.Stop();
            return port;
        }

        [Fact]
        public void DownloadFailsCleanlyWhenNoServerAnswers()
        {
            ILicenceService service = new LicenceClient("http://127.0.0.1:" + PortFerme() + "/");
            LicenceResult2 reponse = service.RequestLicence("domaine.local", "0001", null);

            Assert.Equal(LicenceStatus.Failure, reponse.Status);
            Assert.Null(reponse.Content);
            Assert.False(string.IsNullOrEmpty(reponse.Message));
        }

        /// <summary>
        /// The installed program's host: SessionContext is one only on Windows (its IsReadOnly is
        /// PlatformInfo.IsWindows()), and SetupRunner refuses the current-user mode on any other
        /// host. Everything else is SessionContext's own, with its non-Windows branches (no folder
        /// rights, the default identity).
        /// </summary>
        private sealed class PosteInstalle : IAttributeStore
        {
            private readonly SessionContext hote;
            public PosteInstalle(SessionContext hote) => this.hote = hote;
            public bool IsReadOnly => true;
            public string Label => hote.Label;
            public string ReadValue(string name) => hote.ReadValue(name);
            public TypeSupport ResolveKind(string name) => hote.ResolveKind(name);
            public DirectoryListing CreateEntry(string name, string container, bool flag) => hote.CreateEntry(name, container, flag);
            public void Assign(string name, string value) => hote.Assign(name, value);
            public void Update(string name, string value) => hote.Update(name, value);
            public void Merge(string name, string value) => hote.Merge(name, value);
            public Models.ContactInfo Simulate(InstallMode mode, Client simule) => hote.Simulate(mode, simule);
            public IInstanceGuard FindByName(string name, AppPaths paths) => hote.FindByName(name, paths);
            public ITokenProvider Tokens => hote.Tokens;
            public IPasswordProtector Mode => hote.Mode;
            public IResoluteurGroupes Settings => hote.Settings;
            public ValidationResult Snapshot() => hote.Snapshot();
            public void Remove(string name) => hote.Remove(name);
            public void SetValue(string name, MessageKind value) => hote.SetValue(name, value);
            public void Execute(string name, string commande) => hote.Execute(name, commande);
            public void Reset(int value) => hote.Reset(value);
        }

        /// <summary>
        /// CreateSetupContext's current-user branch (no sandbox, the Gateway) on the simulated
        /// directory: its LDAP connector binds with Negotiate and its controller locator finds
        /// nothing off Windows.
        /// </summary>
        private AppContext Contexte(CommandLineOptions ligne, AppPaths chemins, IAttributeStore hote, FileSystem fs, ProgressReporter horloge, RootSettings reglages)
        {
            ConnectionHandle connexion = new ConnectionHandle(Path.Combine(dossier, "annuaire.json"), fs, horloge);
            Models.Document document = EcoleSimulee.Document(connexion, connexion, horloge);
            FicheStore fiches = new FicheStore(chemins, fs, hote.Mode, horloge, hote.IsReadOnly, lot => hote.Update(lot, document.Contact().Email));
            OperationRunner executeur = new OperationRunner(document,
                new PasswordGenerator(new SecureRandom(), hote.Mode, ComptesAD.Moteur.Donnees.DonneesEmbarquees.LoadPairs(), ligne.Mode()),
                fiches, new Gateway(fs, hote.Settings, horloge, hote.IsReadOnly), new DocumentStore(fs, chemins.TempDirectory, horloge), horloge, null);
            return new AppContext(new SessionAdapter(document, executeur), document, connexion.GetActiveConnection(), connexion.Reconnect);
        }

        /// <summary>The current-user start as Program.Main wires it, with the licence file given by its tag (or none).</summary>
        private Moteur Demarrer(string licence)
        {
            List<string> arguments = new List<string> { "-" + Messages.OptionDatabase(), Path.Combine(dossier, "donnees") };
            if (licence != null)
                arguments.AddRange(new[] { "-" + Messages.OptionTag(), licence });
            Moteur moteur = new Moteur(CommandLineOptions.Parse(arguments.ToArray()), file => new PosteInstalle(EcoleSimulee.Contexte(dossier, file)), CancellationToken.None, Contexte);
            Assert.True(moteur.Demarre());
            return moteur;
        }

        private static async Task Quitter(Moteur moteur)
        {
            Assert.True((await moteur.Serveur.SendRequest(Messages.RequeteQuitter(), new DataBag())).IsSuccess);
            Assert.True(moteur.Fil.Join(TimeSpan.FromSeconds(60)));
            Assert.Equal(0, moteur.Sortie);
        }

        [Fact]
        public async Task TheCurrentUserStartRefusesABadLicenceAndOpensTheSessionReadOnly()
        {
            // On Linux SessionContext is not an installed host: the current-user start stops there.
            MessageQueue file = new MessageQueue();
            Assert.Equal(1, SetupRunner.RunSetup(CommandLineOptions.Parse(new string[0]), EcoleSimulee.Contexte(dossier, file), CancellationToken.None));
            Assert.True(file.TryDequeueCommand(out ScriptCommand refus));
            Assert.Equal(Localizer.Translate(Messages.MSG_PARAMETRES_MANQUANTS), refus.GetText());

            // No licence in the tool or data folder, an unreadable one, a tampered one.
            foreach ((string licence, LicenceErrorKind genre) in new[]
            {
                ((string)null, LicenceErrorKind.Missing), (Ecrire(new byte[] { 0xFF, 0xFE, 0xFD }), LicenceErrorKind.Unreadable), (Ecrire(Alteree()), LicenceErrorKind.Unreadable)
            })
            {
                Moteur moteur = Demarrer(licence);
                LicenceError statut = moteur.Session.GetLogger();
                Assert.Equal(genre, statut.Kind);
                Assert.True(moteur.Session.IsOpen());
                Assert.Equal(statut.ErrorMessage, moteur.Session.GetEndpoint());

                // The licence screen shows the status the engine gives.
                ModeleLicence ecran = new ModeleLicence(new ContexteEcrans(new EtatSession(), moteur.Serveur, null, null, null));
                await ecran.InitializeAsync();
                Assert.True(ecran.Reel);
                Assert.Equal(Localizer.Translate(genre == LicenceErrorKind.Missing ? Messages.CleEtatAbsente() : Messages.CleEtatInconnu()), ecran.Etat);
                Assert.Equal(statut.ErrorMessage, ecran.Detail);
                // Home's licence line shows that state.
                Assert.NotNull(ModeleAccueil.BuildLicenceLine(Annotations.AccountProfile.Read((await moteur.Serveur.SendRequest(Messages.ServerEndpoint(), new DataBag())).Payload)));

                // A writing request (creating an OU) meets the read-only gate.
                ServiceResponse ecriture = await moteur.Serveur.SendRequest(Messages.UrlOuExiste, new DataBag());
                Assert.Equal((false, 409, Messages.ho()), (ecriture.IsSuccess, ecriture.StatusCode, ecriture.ErrorCode));
                await Quitter(moteur);
            }
        }

        [Fact]
        public async Task OnAReadOnlySessionAnInvalidLicenceIsNotActivatedAndNoServerMeansAnError()
        {
            Moteur moteur = Demarrer(null);
            ParticipantSession session = moteur.Session;

            // The tampered file is refused and not copied; the session stays read-only.
            DataBag fichier = new DataBag();
            fichier[Messages.CleLicenceContenu()] = Ecrire(Alteree());
            ServiceResponse activation = await moteur.Serveur.SendRequest(Messages.GenreMettreAJourLicence(), fichier);
            Assert.True(activation.IsSuccess, activation.ErrorMessage);
            Assert.False(activation.Payload.GetBool(Messages.Gw(), true));
            Assert.False(activation.Payload.GetBool(Messages.GX(), true));
            Assert.False(File.Exists(Path.Combine(session.GetProfile().BaseDirectory, Messages.Gi())));
            Assert.Equal(LicenceErrorKind.Missing, session.GetLogger().Kind);
            Assert.True(session.IsOpen());
            fichier[Messages.CleLicenceContenu()] = Path.Combine(dossier, "absente");
            Assert.Equal(Messages.GY(), (await moteur.Serveur.SendRequest(Messages.GenreMettreAJourLicence(), fichier)).ErrorCode);

            // Download: without a verified licence no account is known, and nothing is asked.
            Assert.Equal(Messages.GZ(), (await moteur.Serveur.SendRequest(Messages.GenreActiverLicence(), new DataBag())).ErrorCode);

            // The version check against a loopback port where no server listens.
            session.SetValidator(new VersionClient("http://127.0.0.1:" + PortFerme() + "/version.json"));
            ServiceResponse version = await moteur.Serveur.SendRequest(Messages.GenreVerifierMiseAJourAgent(), new DataBag());
            Assert.Equal((false, Messages.ali()), (version.IsSuccess, version.ErrorCode));
            Assert.False(string.IsNullOrEmpty(version.ErrorMessage));
            await Quitter(moteur);
        }
    }
}
