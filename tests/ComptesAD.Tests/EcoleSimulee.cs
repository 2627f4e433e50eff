using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Access;
using App.Columns;
using ActiveDirectorySync;
using Annotations;
using App.Commands;
using Core;
using Directory;
using Models;
using Reporting;
using Xunit;
using M = Resources.Messages;
using Document = Models.Document;
using AppContext = Annotations.AppContext;

// The engine's start keeps static state (SetupRunner's session and instance lock): the test
// classes that start it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComptesAD.Tests
{
    /// <summary>
    /// A school on the simulated directory, shared by the tests: the directory's state file
    /// (Reporting.Client's reader), the school's settings, the session's Document as
    /// ConnectionResolver gives it for the all-users mode, pupils read by the import, and the
    /// engine's start.
    /// </summary>
    internal static class EcoleSimulee
    {
        public const string Hote = "dc1.ecole.lan";
        public const string Suffixe = "ecole.lan";

        public static string Rdn(string type, string value) => type.ToUpperInvariant() + M.Ef() + value;

        public static string Domaine => Rdn(M.asU(), "ecole") + M.n() + Rdn(M.asU(), "lan");

        public static string Dn(string ou) => Rdn(M.asN(), ou) + M.n() + Domaine;

        public static string Eleves => Dn("Eleves");

        /// <summary>The departures' container, under the pupils' one: a departed account stays in the
        /// plan's reach (CatalogBuilder classes an account under both as the pupils'), so that it is
        /// deleted after the delay.</summary>
        public static string Anciens => Rdn(M.asN(), "Anciens") + M.n() + Eleves;

        public static string Groupes => Dn("Groupes");

        /// <summary>The simulated directory's state file: every key is a Messages member; RID 512
        /// holds every right.</summary>
        public static string Etat() => Json.Serialize(Bag(
            M.eU(), 1,
            M.fs(), Bag(M.Im(), Domaine, M.Nu(), M.lX() + "1-5-21-1-2-3", M.NV(), "ECOLE", M.nA(), 1100),
            M.NY(), Bag(M.Nv(), List(Suffixe)),
            M.Ny(), List(Bag(M.nB(), Hote)),
            M.ix(), Bag(M.OW(), 8, M.OX(), true),
            M.fU(), Bag(M.mV(), List(512)),
            M.na(), List(
                Bag(M.EO(), Guid.NewGuid().ToString(), M.dY(), M.Me(), M.Im(), Domaine),
                Ou(Eleves), Ou(Anciens), Ou(Groupes))));

        public static RootSettings Reglages() => new RootSettings(1,
            new LabelPair("Collège", "0750001A"),
            new FlaggedText(Hote, Suffixe),
            new ScopedEntry(Eleves, ContactVisibility.A, M.gl(), Anciens, Groupes, true),
            new ServiceSetting("G-" + M.gl(), "", false, "N-" + M.Ld()),
            new ItemSettings("{" + M.GivenNameToken() + "}{" + M.FamilyNameToken() + "}{" + M.CounterToken() + "}", LoginFormat.Default, LoginFormat.Default, 20, new ScopedValue(NamingMode.A, 2), RenamePolicy.Enforce, new string[0]),
            new LabelSettings(M.gl(), true, "", M.FirstPlaceholder() + " " + M.SecondPlaceholder()),
            new WrapperSettings(ActivityState.Required),
            new NameSettings(PasswordStrength.Auto, true, false),
            new ExtendedSettings("", "", "", "", false, CopyOptions.Full, HomeFolderPolicy.Keep),
            new LimitSettings(30, false),
            new TimingSettings(10, 50, 25, 60, 5, 30, 20),
            new DataBag(), new string[0], 4, 50);

        /// <summary>
        /// The session's Document for the all-users mode, as SetupRunner.CreateSetupContext gets it:
        /// ConnectionResolver reads the simulated directory through the factory (the school's
        /// server named in its settings), the user is the one SessionContext.Simulate gives.
        /// </summary>
        public static Document Document(IDirectoryClientFactory annuaire, ConnectionHandle handle, ProgressReporter horloge) =>
            new ConnectionResolver(annuaire, handle.CreateLookup("poste"), horloge, () => ResultMapper.ToResult(handle.GetActiveConnection()), "poste")
                .Resolve(InstallMode.AllUsers, Reglages(), null, false);

        /// <summary>
        /// Pupils (name, first name, class, identifier) read from a typed list, mapped and turned
        /// into records by the import.
        /// </summary>
        public static IReadOnlyList<Document2> Importer(ProgressReporter horloge, SigningKey cle, (string Nom, string Prenom, string Classe, string Id)[] eleves)
        {
            DataBag liste = new DataBag();
            liste[M.eh()] = M.sB();
            liste[M.jJ()] = eleves.Select(eleve => (object)Bag(M.dX(), eleve.Nom, M.dx(), eleve.Prenom, M.dY(), eleve.Classe, M.dZ(), eleve.Id)).ToList();
            global::App.Accounts.Document lu = new DocumentReader(horloge).ReadDocument(global::App.Models.ContactList.FromReader(FieldReader.FromValues(liste)));
            return CandidateBuilder.BuildResult(lu, TableBuilder.BuildResult(lu, null, null, horloge), null, cle, horloge.CurrentDate()).Items();
        }

        /// <summary>The plan's adjustments: the operations the user switched on and the answers (as the plan screen's).</summary>
        public static RuleProfile Ajustements(string[] actives, DataBag reponses) =>
            new RuleProfile("p", 1, new string[0], actives, new DataBag(), reponses, null, new CharacterRules(null, null, new string[0], new string[0]), true);

        /// <summary>The state with one pupil in the pupils' container, for the directory source.</summary>
        public static string EtatAvecEleve()
        {
            DataBag etat = Json.ParseObject(Etat());
            ((List<object>)etat[M.na()]).Add(Bag(M.EO(), Guid.NewGuid().ToString(), M.dY(), M.MK(), M.Im(), Rdn(M.asm(), "Durand Zoe") + M.n() + Eleves,
                M.nD(), Bag(M.mE(), "Durand", M.md(), "Zoe", M.me(), "5A")));
            return Json.Serialize(etat, false);
        }

        /// <summary>The host's variables: the local and log folders under the test's folder.</summary>
        public static string Variable(string root, string nom) =>
            nom == M.gp() ? Path.Combine(root, "local") : nom == M.gP() ? Path.Combine(root, "journaux") : null;

        /// <summary>SessionContext for the program installed in the test's tool folder.</summary>
        public static SessionContext Contexte(string root, MessageQueue file)
        {
            string outil = Path.Combine(root, "outil");
            return new SessionContext(outil, Path.Combine(outil, "ComptesAD.exe"), new ContextOptions { ReadVariable = nom => Variable(root, nom) }, file, new ContextDefaults(), null, null);
        }

        /// <summary>The all-users command line on the directory's state, with the data and fiche folders under the test's folder.</summary>
        public static CommandLineOptions Ligne(string root, string etat) => CommandLineOptions.Parse(new[]
        {
            "-" + M.OptionMode() + ":" + M.ModeAllUsers(), "-" + M.OptionServer(), etat,
            "-" + M.OptionDatabase(), Path.Combine(root, "donnees"), "-" + M.OptionOutput(), Path.Combine(root, "fiches")
        });

        /// <summary>The folders of that command line, the school's settings written where the start reads them (AppPaths.LogFile).</summary>
        public static AppPaths Chemins(string root, string reglages)
        {
            AppPaths chemins = AppPaths.Create(InstallMode.AllUsers, Path.Combine(root, "donnees"), Path.Combine(root, "fiches"), Variable(root, M.gP()), Variable(root, M.gp()));
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(chemins.LogFile));
            File.WriteAllText(chemins.LogFile, reglages);
            return chemins;
        }

        private static DataBag Ou(string dn) => Bag(M.EO(), Guid.NewGuid().ToString(), M.dY(), M.MH(), M.Im(), dn);

        public static DataBag Bag(params object[] pairs)
        {
            DataBag bag = new DataBag();
            for (int i = 0; i < pairs.Length; i += 2)
                bag[(string)pairs[i]] = pairs[i + 1];
            return bag;
        }

        public static List<object> List(params object[] items) => new List<object>(items);
    }

    /// <summary>
    /// The engine started as Program.Main wires it, without the window, on the background thread
    /// BackgroundRunner uses: SetupRunner.RunSetup with the host, its MessageQueue and RequestServer.Run.
    /// </summary>
    internal sealed class Moteur
    {
        public readonly MessageQueue File = new MessageQueue();
        public readonly RequestServer Serveur = new RequestServer();
        public readonly Thread Fil;
        public ParticipantSession Session;
        public int Sortie = -1;

        public Moteur(CommandLineOptions ligne, Func<MessageQueue, IAttributeStore> hote, CancellationToken annulation,
            Func<CommandLineOptions, AppPaths, IAttributeStore, FileSystem, ProgressReporter, RootSettings, AppContext> fabrique = null, ProgressReporter horloge = null)
        {
            IAttributeStore contexte = hote(File);
            RunOptions execution = new RunOptions { RuntimeRunner = Serveur.Run, RuntimeCreated = session => Session = session, RuntimeFactory = fabrique };
            execution.SetReporter(horloge);
            Fil = new Thread(() => Sortie = SetupRunner.RunSetup(ligne, contexte, annulation, execution)) { IsBackground = true };
            Fil.Start();
        }

        /// <summary>Waits until the server takes requests or the start has ended; true when it takes them.</summary>
        public bool Demarre()
        {
            SpinWait.SpinUntil(() => Serveur.IsRunning || !Fil.IsAlive, TimeSpan.FromSeconds(60));
            return Serveur.IsRunning;
        }
    }
}
