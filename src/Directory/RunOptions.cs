/*
 * Holds the optional overrides and hooks that SetupRunner.RunSetup reads before it starts a
 * session. Every field starts null. RunSetup supplies its own default when the file system, store,
 * reporter, context factory or data folder is null. A null RuntimeRunner instead makes RunSetup
 * report an error and return 1. RuntimeFactory is called once to build the app context.
 * RuntimeCreated then receives the new session, and RuntimeRunner's int result becomes RunSetup's
 * exit code.
 */
using System;
using System.Threading;
using Core;
using Models;

namespace Directory {
    /// <summary>
    /// Options d'execution pour l'API publique.
    /// </summary>
    public sealed class RunOptions {
        /// <summary>
        /// When null, RunSetup parses the command-line suffix into an ElapsedClock, or uses a
        /// SystemClock if there is no suffix.
        /// </summary>
        private ProgressReporter horloge;
        private ConfigStore magasin;
        private FileSystem fileSystem;
        /// <summary>
        /// Passed unchanged to ParticipantSession.Create, including when it is null.
        /// </summary>
        private ServiceSet services;
        private Func<CommandLineOptions, AppPaths, IAttributeStore, FileSystem, ProgressReporter, RootSettings, Annotations.AppContext> fabriqueContexte;
        private string dossierDonnees;
        /// <summary>
        /// When non-null, current-user mode skips the stop on a disabled data-folder listing, and
        /// RunSetup writes this value to the log.
        /// </summary>
        private string racineDossiersEssai;
        private Action<ParticipantSession> sessionCreee;
        /// <summary>
        /// Its return value becomes RunSetup's exit code.
        /// </summary>
        private Func<ParticipantSession, ActionDispatcher, CancellationToken, int> executeur;

        public ProgressReporter GetReporter() {
            return horloge;
        }

        public void SetReporter(ProgressReporter value) {
            horloge = value;
        }

        public ConfigStore GetStore() {
            return magasin;
        }

        public void SetStore(ConfigStore value) {
            magasin = value;
        }

        /// <summary>
        /// Systeme de fichiers a utiliser (reel ou virtuel).
        /// </summary>
        public FileSystem GetFileSystem() {
            return fileSystem;
        }

        public void SetFileSystem(FileSystem value) {
            fileSystem = value;
        }

        public ServiceSet GetOutput() {
            return services;
        }

        public void SetOutput(ServiceSet value) {
            services = value;
        }

        /// <summary>
        /// Fabrique du contexte d'application (par defaut : SetupRunner.CreateSetupContext).
        /// </summary>
        public Func<CommandLineOptions, AppPaths, IAttributeStore, FileSystem, ProgressReporter, RootSettings, Annotations.AppContext> RuntimeFactory {
            get {
                return fabriqueContexte;
            }
            set {
                fabriqueContexte = value;
            }
        }

        public string GetDataFolder() {
            return dossierDonnees;
        }

        public void SetDataFolder(string value) {
            dossierDonnees = value;
        }

        public string GetTestRoot() {
            return racineDossiersEssai;
        }

        public void SetTestRoot(string value) {
            racineDossiersEssai = value;
        }

        /// <summary>
        /// Callback appele lorsque la session est creee.
        /// </summary>
        public Action<ParticipantSession> RuntimeCreated {
            get {
                return sessionCreee;
            }
            set {
                sessionCreee = value;
            }
        }

        /// <summary>
        /// Execute la session creee et renvoie le code de sortie.
        /// </summary>
        public Func<ParticipantSession, ActionDispatcher, CancellationToken, int> RuntimeRunner {
            get {
                return executeur;
            }
            set {
                executeur = value;
            }
        }
    }
}
