using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Access;
using ActiveDirectorySync;
using Advisor;
using Annotations;
using App.Accounts;
using App.Columns;
using App.Commands;
using Core;
using Directory;
using Models;
using Reporting;
using Reporting2;
using Xunit;
using M = Resources.Messages;
using Catalog = App.Accounts.Catalog;
using Document = Models.Document;
using LicenceError = AsyncCommands.LicenceError;
using Dossier = Models.Dossier;
using Submission = App.Accounts.Submission;
using static ComptesAD.Tests.EcoleSimulee;

namespace ComptesAD.Tests
{
    /// <summary>
    /// The run (SessionManager, OperationRunner and the handlers) on the simulated directory, wired
    /// as SetupRunner.CreerEnvironnement wires it for the all-users mode (the Document from
    /// ConnectionResolver). Each plan is computed by the plan (src/Advisor) from pupils
    /// imported from a typed list and from the directory as CatalogBuilder reads it.
    /// </summary>
    public sealed class RunTests : IDisposable
    {
                private static readonly DateTimeOffset Jour = new DateTimeOffset(2025, 9, 15, 10, 0, 0, TimeSpan.Zero);
        private readonly string root = Path.Combine(Path.GetTempPath(), "run-" + Guid.NewGuid().ToString("N"));
        private readonly FileStore files = new FileStore();
        private readonly SigningKey key = SigningKey.FromRandom(new SecureRandom());
        private readonly RootSettings settings;
        private readonly AppPaths paths;
        private readonly ConnectionHandle handle;
        private readonly Horloge clock = new Horloge(Jour);
        private Document document;
        private SessionAdapter adapter;
        private SessionManager manager;
        private int runs;
        private Annuaire annuaire;
        private FicheStore fiches;

        public RunTests()
        {
            System.IO.Directory.CreateDirectory(root);
            string state = Path.Combine(root, "annuaire.json");
            File.WriteAllText(state, EcoleSimulee.Etat());
            handle = new ConnectionHandle(state, files, clock);
            settings = EcoleSimulee.Reglages();
            paths = AppPaths.Create(InstallMode.AllUsers, Path.Combine(root, "donnees"), null, root, root);
            foreach (string folder in new[] { paths.BaseDirectory, paths.PrimaryFile, paths.ConfigDirectory, paths.ReportsDirectory, paths.LocalDirectory })
                System.IO.Directory.CreateDirectory(folder);
            Connect();
        }

        public void Dispose()
        {
            manager?.Shutdown();
            key.Dispose();
            System.IO.Directory.Delete(root, true);
        }

        /// <summary>The directory, the runner and the run manager as SetupRunner.CreateSetupContext builds them.</summary>
        private void Connect()
        {
            document = EcoleSimulee.Document(new Fabrique(this), handle, clock);
            fiches = new FicheStore(paths, files, new CharArrayConverter(), clock, false);
            string sandbox = Path.Combine(paths.BaseDirectory, M.DOSSIER_ISOLE);
            OperationRunner runner = new OperationRunner(document,
                new PasswordGenerator(new SecureRandom(), new CharArrayConverter(), ComptesAD.Moteur.Donnees.DonneesEmbarquees.LoadPairs(), InstallMode.AllUsers),
                fiches, new SandboxedFolder(sandbox, files, clock), new DocumentStore(files, paths.TempDirectory, clock), clock, sandbox);
            adapter = new SessionAdapter(document, runner);
            manager = new SessionManager(adapter, paths, files, clock, fiches, new CharArrayConverter());
        }

        private Session Context() => new Session(document, settings, key, false);

        /// <summary>The plan for these pupils, computed against the directory as it is now.</summary>
        private Submission Plan(params (string Nom, string Prenom, string Classe, string Id)[] eleves) => Plan(new string[0], eleves);

        /// <summary>The plan with the operations the user switched on (as the plan screen's answers do).</summary>
        private Submission Plan(string[] actives, params (string Nom, string Prenom, string Classe, string Id)[] eleves)
        {
            IReadOnlyList<Document2> lus = Importer(clock, key, eleves);
            Dossier instantane = adapter.Execute(settings, key);
            Catalog catalogue = RuleHelper.BuildCatalog(lus, instantane, settings, ValidationState.Valid);
            string nom = M.hL() + clock.CurrentTime().AddSeconds(runs++).ToString(M.hl(), System.Globalization.CultureInfo.InvariantCulture) + M.hM() + "0A1B2C";
            return Calculator.Compute(lus, catalogue, instantane, settings, PlanMode.ByClass, Ajustements(actives, new DataBag()),
                new DocumentRecord(nom, 1, InstallMode.AllUsers, "operateur", "poste", Hote, clock.CurrentDate(), 2025, false, false, ReferenceList.Empty, null, null, null, null));
        }

        /// <summary>Polls the run as the run screen does until it finishes or pauses.</summary>
        private DataBag Poll(string run)
        {
            DataBag last = null;
            for (int i = 0; i < 100; i++)
            {
                last = Json.ParseObject(Json.Serialize(manager.WaitForSnapshot(run, 0), false));
                if (last.GetBool(M.CleTerminee(), false) || last.GetBool(M.CleArret(), false))
                    return last;
            }
            return last;
        }

        [Fact]
        public void ARunCreatesTheContainersGroupsAndAccountsWithTheirPasswords()
        {
            Submission plan = Plan(("Rubin", "Leo", "6B", "101"), ("Lubin", "Noel", "6B", "102"));
            UserProfile profil = manager.StartSession(plan, Context(), false);
            // The container, the class group, two accounts, the group's members.
            Assert.Equal(5, profil.GetAge());

            DataBag fin = Poll(profil.GetName());

            Assert.True(fin.GetBool(M.CleTerminee(), false));
            Assert.Equal(5, fin.GetInt(M.CleTotal(), 0));
            Assert.Equal(0, fin.GetInt(M.CleCompteurB(), -1));
            string classe = Rdn(M.asN(), "6B") + M.n() + Eleves;
            Assert.NotNull(Client.FindByDn(classe));
            SearchEntry groupe = Groupe("G-6B");
            foreach (string login in new[] { "leorubin2025", "noellubin2025" })
            {
                SearchEntry compte = Compte(login);
                Assert.EndsWith(M.n() + classe, compte.DistinguishedName());
                Assert.Equal(512, compte.GetInt32(M.mi()));
                Assert.NotNull(compte.GetInt64(M.pt()));
                Assert.Contains(groupe.DistinguishedName(), compte.GetStringValues(M.mp()));
                Assert.Contains(compte.DistinguishedName(), groupe.GetStringValues(M.mU()));
                // Each password went to the run's lot of fiches, then was marked as set.
                Assert.Equal(ApplicantCategory.Minimal, fiches.GetFiche(profil.GetAddress(), login)?.Source);
            }
            Assert.Equal(4, File.ReadAllLines(fiches.GetFilePath(profil.GetAddress())).Length);

            // The report: two accounts created, no error; its lot of fiches, named after the run's
            // files, with its two fiches.
            DataBag rapport = Json.ParseObject(Json.Serialize(Service().Load(profil.GetName()), false));
            Assert.Equal(2, rapport.GetBag(M.aEx()).GetInt(M.aEu(), 0));
            Assert.Equal(0, rapport.GetBag(M.aEx()).GetInt(M.JJ(), -1));
            Assert.Equal(profil.GetAddress(), rapport.GetBag(M.PT()).GetString(M.fh()));
            Assert.Equal(2, rapport.GetBag(M.PT()).GetInt(M.fi(), 0));
            // The history lists the run; a finished run is not offered for resuming.
            Assert.Equal(profil.GetName(), Assert.Single(Service().GetPage(10)).GetReasonText());
            Assert.Null(Service().GetSummary());
        }

        [Fact]
        public void ACompletedRunLeavesItsLotOfFichesThatTheFichesRoutesListAndDelete()
        {
            UserProfile premier = manager.StartSession(Plan(("Rubin", "Leo", "6B", "101"), ("Lubin", "Noel", "5B", "102")), Context(), false);
            Assert.True(Poll(premier.GetName()).GetBool(M.CleTerminee(), false));

            // The lot: the store file, one sheet per class and the combined sheet, which holds both.
            string lot = Path.Combine(paths.ReportsDirectory, premier.GetAddress());
            Assert.Equal(4, System.IO.Directory.GetFiles(lot).Length);
            string ensemble = File.ReadAllText(Path.Combine(lot, M.AllClassesFileName()));
            Assert.Contains("leorubin2025", ensemble);
            Assert.Contains("noellubin2025", ensemble);
            UserProfile second = manager.StartSession(Plan(("Rubin", "Leo", "6B", "101"), ("Lubin", "Noel", "5B", "102"), ("Dubin", "Remi", "6B", "103")), Context(), false);
            Poll(second.GetName());

            // The fiches screen's requests, on the engine's session over the same folders: the
            // list (the latest lot first), the deletion of one lot, then of all.
            ActionDispatcher routes = new ActionDispatcher(Moteur());
            DataBag[] lots = routes.Dispatch(M.KX(), new DataBag()).Payload.GetList(M.GC()).Cast<DataBag>().ToArray();
            Assert.Equal(new[] { second.GetAddress(), premier.GetAddress() }, lots.Select(l => l.GetString(M.fh())));
            Assert.Equal(new object[] { "5B", "6B" }, lots[1].GetList(M.fl()));
            Assert.Equal(2, lots[1].GetInt(M.fi(), 0));
            ServiceResponse une = routes.Dispatch(M.Ky(), Bag(M.fh(), premier.GetAddress()));
            Assert.Equal(1, une.Payload.GetInt(M.jI(), 0));
            Assert.False(System.IO.Directory.Exists(lot));
            Assert.Equal(1, routes.Dispatch(M.Ky(), Bag(M.Ev(), true)).Payload.GetInt(M.jI(), 0));
            Assert.Empty(routes.Dispatch(M.KX(), new DataBag()).Payload.GetList(M.GC()));
            Assert.Empty(fiches.ListSummaries());
        }

        [Fact]
        public void LaterRunsMoveRenameUpdateDisableAndDeleteAfterTheDelay()
        {
            Poll(manager.StartSession(Plan(("Rubin", "Leo", "6B", "101"), ("Lubin", "Noel", "6B", "102"), ("Dubin", "Remi", "6B", "103")), Context(), false).GetName());
            Guid noel = adapter.Execute(settings, key).Headers().Single(compte => compte.SamAccountName == "noellubin2025").GetAccountId();
            Guid leoAvant = Compte("leorubin2025").ObjectGuid();

            // Leo changes class and family name; Noel has left: the user switches his disabling
            // on, as the plan screen does.
            Submission plan = Plan(new[] { M.qp() + noel }, ("Rubine", "Leo", "5B", "101"), ("Dubin", "Remi", "6B", "103"));
            UserProfile deuxieme = manager.StartSession(plan, Context(), false);
            DataBag fin = Poll(deuxieme.GetName());

            Assert.True(fin.GetBool(M.CleTerminee(), false));
            Assert.Equal(0, fin.GetInt(M.CleCompteurB(), -1));
            // Leo keeps his account and login; it is moved to his new class and renamed.
            SearchEntry leo = Compte("leorubin2025");
            Assert.Equal(leoAvant, leo.ObjectGuid());
            Assert.Equal(Rdn(M.asN(), "5B") + M.n() + Eleves, StringEscaper.RemainingAfterComma(leo.DistinguishedName()));
            Assert.Contains("Rubine", leo.GetFirstString(M.hT()), StringComparison.OrdinalIgnoreCase);
            Assert.Equal("5B", leo.GetFirstString(M.me()));
            Assert.Equal(new[] { Groupe("G-5B").DistinguishedName() }, leo.GetStringValues(M.mp()));
            SearchEntry parti = Compte("noellubin2025");
            Assert.Equal(Anciens, StringEscaper.RemainingAfterComma(parti.DistinguishedName()));
            Assert.Equal(2, parti.GetInt32(M.mi()) & 2);
            Assert.Empty(parti.GetStringValues(M.mp()));
            Assert.DoesNotContain(parti.DistinguishedName(), Groupe("G-6B").GetStringValues(M.mU()));
            DataBag resume = Json.ParseObject(Json.Serialize(Service().Load(deuxieme.GetName()), false)).GetBag(M.aEx());
            Assert.Equal((1, 1), (resume.GetInt(M.aEV(), 0), resume.GetInt(M.aEv(), 0)));

            // Before the delay (LimitSettings: 30 days) the departed account is kept.
            clock.Shift = TimeSpan.FromDays(10);
            Assert.DoesNotContain(Plan(("Rubine", "Leo", "5B", "101"), ("Dubin", "Remi", "6B", "103")).References(), etape => etape.Domain() == ActionKind.DeletePage);

            clock.Shift = TimeSpan.FromDays(40);
            plan = Plan(("Rubine", "Leo", "5B", "101"), ("Dubin", "Remi", "6B", "103"));
            Assert.Equal(ActionKind.DeletePage, Assert.Single(plan.References()).Domain());
            UserProfile troisieme = manager.StartSession(plan, Context(), false);
            Assert.True(Poll(troisieme.GetName()).GetBool(M.CleTerminee(), false));

            Assert.Null(Client.FindByGuid(noel));
            Assert.Equal(1, Json.ParseObject(Json.Serialize(Service().Load(troisieme.GetName()), false)).GetBag(M.aEx()).GetInt(M.aEw(), 0));
            // The history lists the three runs, the latest first.
            Assert.Equal(new[] { troisieme.GetName(), deuxieme.GetName() }, Service().GetPage(10).Take(2).Select(run => run.GetReasonText()));
            Assert.Equal(3, Service().GetPage(10).Count);
        }

        [Fact]
        public void APauseStopsTheRunAndAResumeContinuesIt()
        {
            Submission plan = Plan(("Rubin", "Leo", "6B", "101"), ("Lubin", "Noel", "6B", "102"), ("Dubin", "Remi", "6B", "103"));
            UserProfile profil = manager.StartSession(plan, Context(), false);
            // The user pauses while the first account is being written (as the run screen's
            // pause request would, between two polls).
            annuaire.AvantCompte = dn => { annuaire.AvantCompte = null; manager.Stop(profil.GetName()); };

            DataBag arret = Poll(profil.GetName());

            Assert.True(arret.GetBool(M.CleArret(), false));
            Assert.False(arret.GetBool(M.CleTerminee(), true));
            Assert.Equal(3, arret.GetList(M.CleLignes()).Count);
            Assert.Single(Comptes());
            // Polling a paused run does not advance it.
            DataBag encore = Json.ParseObject(Json.Serialize(manager.WaitForSnapshot(profil.GetName(), 0), false));
            Assert.True(encore.GetBool(M.CleArret(), false));
            Assert.Empty(encore.GetList(M.CleLignes()));
            Assert.Single(Comptes());

            // Resuming continues from the fourth record: three done, none left uncertain.
            IntPairSection reprise = manager.OpenSessionWithContext(profil.GetName(), false, Context());
            Assert.Equal((3, 0), (reprise.First(), reprise.Second()));
            DataBag fin = Poll(profil.GetName());

            Assert.True(fin.GetBool(M.CleTerminee(), false));
            Assert.Equal(3, fin.GetList(M.CleLignes()).Count);
            Assert.Equal(new[] { "leorubin2025", "noellubin2025", "remidubin2025" }, Comptes().OrderBy(login => login));
            Assert.Equal(3, Groupe("G-6B").GetStringValues(M.mU()).Count);
        }

        [Fact]
        public void ARunStoppedMidwayResumesFromItsJournal()
        {
            Submission plan = Plan(("Rubin", "Leo", "6B", "101"), ("Lubin", "Noel", "6B", "102"), ("Dubin", "Remi", "6B", "103"));
            UserProfile profil = manager.StartSession(plan, Context(), false);
            // The program stops while the second account is being written: the run's files are
            // closed in the middle of the record, whose outcome is never written.
            int comptes = 0;
            annuaire.AvantCompte = dn =>
            {
                if (++comptes == 2)
                {
                    annuaire.AvantCompte = null;
                    manager.Shutdown();
                }
            };
            Assert.ThrowsAny<Exception>(() => manager.WaitForSnapshot(profil.GetName(), 0));

            // A new start of the program: new directory connection, runner and run manager.
            Connect();
            ActivityRecord interrompu = Service().GetSummary();
            Assert.Equal(profil.GetName(), interrompu.GetLabel());
            Assert.True(interrompu.GetIsFinal());
            // The journal gives back the three records done before the stop, and the one left
            // without an outcome (uncertain, shown to the user); that one and the rest are run.
            IntPairSection reprise = manager.OpenSessionWithContext(profil.GetName(), false, Context());
            Assert.Equal((3, 1), (reprise.First(), reprise.Second()));
            DataBag fin = Poll(profil.GetName());

            Assert.True(fin.GetBool(M.CleTerminee(), false));
            Assert.Equal(0, fin.GetInt(M.CleCompteurB(), -1));
            Assert.Equal(new[] { "leorubin2025", "noellubin2025", "remidubin2025" }, Comptes().OrderBy(login => login));
            Assert.All(Comptes(), login => Assert.NotNull(Compte(login).GetInt64(M.pt())));
            Assert.Equal(3, Groupe("G-6B").GetStringValues(M.mU()).Count);
            Assert.Equal(profil.GetName(), Service().GetPage(10).Single().GetReasonText());
            Assert.Null(Service().GetSummary());
        }

        [Fact]
        public void AnAccountDisabledBeforeItLeftIsKeptDisabledWhenItsPupilReturns()
        {
            Poll(manager.StartSession(Plan(("Lubin", "Noel", "6B", "102")), Context(), false).GetName());
            SearchEntry noel = Compte("noellubin2025");
            Client.ModifyEntry(noel.DistinguishedName(), new[] { DiagnosticMessage.Create(M.mi(), (noel.GetInt32(M.mi()).Value | 2).ToString()) });
            Guid id = adapter.Execute(settings, key).Headers().Single(compte => compte.SamAccountName == "noellubin2025").GetAccountId();
            Poll(manager.StartSession(Plan(new[] { M.qp() + id }, ("Rubin", "Leo", "6B", "101")), Context(), false).GetName());
            // Someone enables the departed account by hand; the pupil's return keeps it disabled.
            noel = Compte("noellubin2025");
            Client.ModifyEntry(noel.DistinguishedName(), new[] { DiagnosticMessage.Create(M.mi(), (noel.GetInt32(M.mi()).Value & ~2).ToString()) });
            Assert.True(Poll(manager.StartSession(Plan(("Rubin", "Leo", "6B", "101"), ("Lubin", "Noel", "6B", "102")), Context(), false).GetName()).GetBool(M.CleTerminee(), false));
            noel = Compte("noellubin2025");
            Assert.Equal(Rdn(M.asN(), "6B") + M.n() + Eleves, StringEscaper.RemainingAfterComma(noel.DistinguishedName()));
            Assert.Equal(2, noel.GetInt32(M.mi()) & 2);
        }

        /// <summary>The engine's session over the run's folders, as SetupRunner builds it (its services on the same folders).</summary>
        private ParticipantSession Moteur() => ParticipantSession.Create(CommandLineOptions.Parse(new[] { "-" + M.OptionMode() + ":" + M.ModeAllUsers() }), paths, adapter, document,
            new SessionContext(root, Path.Combine(root, "ComptesAD.exe"), new ContextOptions(), new MessageQueue(), new ContextDefaults()), LicenceError.Empty(), clock, new SecureRandom(), files, "test");

        private global::AsyncCommands.SyncService Service() => new global::AsyncCommands.SyncService(manager, paths, files, clock);

        private SearchEntry Compte(string login) => Assert.Single(Client.SearchEntries(new ChannelRequest(Domaine, ResultCode.Failure,
            M.nj() + M.Mc() + M.Ef() + login + M.Eb(), new[] { M.mi(), M.pt(), M.mp(), M.me(), M.mF(), M.hT() }, 500, SecurityDescriptorMode.None)));

        private IEnumerable<string> Comptes() => Client.SearchEntries(new ChannelRequest(Eleves, ResultCode.Failure,
            M.nj() + M.mQ() + M.Ef() + M.MK() + M.Eb(), new[] { M.Mc() }, 500, SecurityDescriptorMode.None)).Select(compte => compte.GetFirstString(M.Mc()));

        private SearchEntry Groupe(string nom) => Assert.Single(Client.SearchEntries(new ChannelRequest(Groupes, ResultCode.Failure,
            M.nj() + M.Mc() + M.Ef() + nom + M.Eb(), new[] { M.mU() }, 500, SecurityDescriptorMode.None)));

        private IDirectoryClient Client => ((IDirectoryClientFactory)handle).Search(Hote, false);

        /// <summary>The test's clock: it runs from a fixed day and can be moved forward.</summary>
        internal sealed class Horloge : ProgressReporter
        {
            private readonly DateTimeOffset debut;
            private readonly System.Diagnostics.Stopwatch montre = System.Diagnostics.Stopwatch.StartNew();
            public Horloge(DateTimeOffset debut) => this.debut = debut;
            public TimeSpan Shift { get; set; }
            public DateTimeOffset CurrentTime() => debut + Shift + montre.Elapsed;
            public CalendarDate CurrentDate() => CalendarDate.FromDateTimeOffset(CurrentTime());
        }

        /// <summary>The connection handle's clients, the session's one seen through Annuaire.</summary>
        private sealed class Fabrique : IDirectoryClientFactory
        {
            private readonly RunTests test;
            public Fabrique(RunTests test) => this.test = test;
            public IDirectoryClient Search(string serveur, bool tls) => test.annuaire = new Annuaire(((IDirectoryClientFactory)test.handle).Search(serveur, tls));
            public IDirectoryClient SearchScoped(string serveur, bool tls) => ((IDirectoryClientFactory)test.handle).SearchScoped(serveur, tls);
        }

        /// <summary>The simulated directory as the run sees it, with a hook before each account is created.</summary>
        private sealed class Annuaire : IDirectoryClient, IConnectionInfo
        {
            private readonly IDirectoryClient inner;
            public Annuaire(IDirectoryClient inner) => this.inner = inner;
            public string ConnectionUri => ((IConnectionInfo)inner).ConnectionUri;
            /// <summary>Called before each account is created (the password goes with the creation).</summary>
            public Action<string> AvantCompte { get; set; }
            public bool IsReadOnly => inner.IsReadOnly;
            public DirectoryServerInfo OpenSession() => inner.OpenSession();
            public IReadOnlyList<SearchEntry> SearchEntries(ChannelRequest request) => inner.SearchEntries(request);
            public SearchEntry FindByGuid(Guid guid, params string[] attributs) => inner.FindByGuid(guid, attributs);
            public SearchEntry FindByDn(string dn, params string[] attributs) => inner.FindByDn(dn, attributs);
            public string AddEntry(string dn, IReadOnlyList<FormattedMessage> attributes)
            {
                if (attributes.Any(attribut => attribut.Key == M.mQ() && attribut.Arguments.Contains(M.MK())))
                    AvantCompte?.Invoke(dn);
                return inner.AddEntry(dn, attributes);
            }
            public void ModifyEntry(string dn, IReadOnlyList<DiagnosticMessage> changes, bool permissive = false) => inner.ModifyEntry(dn, changes, permissive);
            public string MoveEntry(string dn, string newParentDn, string nouveauRdn) => inner.MoveEntry(dn, newParentDn, nouveauRdn);
            public string RenameEntry(string dn, string newRdn) => inner.RenameEntry(dn, newRdn);
            public void DeleteEntry(string dn, bool deleteTree = false) => inner.DeleteEntry(dn, deleteTree);
            public void SetPassword(string dn, char[] password) => inner.SetPassword(dn, password);
            public bool IsDaclProtected(Guid guid) => inner.IsDaclProtected(guid);
            public void SetDaclProtected(Guid guid, bool isProtected) => inner.SetDaclProtected(guid, isProtected);
            public void Dispose() => inner.Dispose();
        }

    }
}
