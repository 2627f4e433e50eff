/*
 * Builds and runs one application session per process, guarded by a named instance lock. RunSetup
 * checks the host and its folders, creates the directory tree and takes the instance guard. In
 * all-users mode it also copies the settings file. It then builds the app context through
 * RunOptions.RuntimeFactory or CreateSetupContext, verifies the licence in current-user mode,
 * creates the ParticipantSession and hands it to RunOptions.RuntimeRunner. The guard and the
 * session sit in static fields under one lock, so ActiveRuntime can be read from any thread.
 * Shutdown, which RunSetup's finally block calls, clears both fields, flushes TempFileTracker and
 * disposes the guard.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Access;
using ActiveDirectorySync;
using Advisor;
using Annotations;
using App.Columns;
using App.Commands;
using AsyncCommands;
using Core;
using Models;
using Reporting;
using Reporting2;
using Resources;
using Messages = Resources.Messages;
using ContactInfo = Models.ContactInfo;

namespace Directory {
    /// <summary>
    /// Preparation et execution de l'application, gestion de son cycle de vie.
    /// </summary>
    public static class SetupRunner {

        /// <summary>
        /// Guards both verrouInstance and elements; RunSetup sets them and Shutdown swaps them out
        /// only while holding it.
        /// </summary>
        private static readonly object verrou = new object();
        /// <summary>
        /// Set only after IsPrimaryOwner is confirmed, so Shutdown disposes only a guard that this
        /// process owns.
        /// </summary>
        private static IInstanceGuard verrouInstance;
        private static ParticipantSession elements;

        /// <summary>
        /// Session en cours d'execution (null si non demarree).
        /// </summary>
        public static ParticipantSession ActiveRuntime {
            get {
                lock (verrou) {
                    return elements;
                }
            }
        }

        /// <summary>
        /// Construit le contexte d'application sans demarrer la session.
        /// </summary>
        public static Annotations.AppContext CreateSetupContext(
            CommandLineOptions ligneCommande,
            AppPaths chemins,
            IAttributeStore hote,
            FileSystem systemeFichiers,
            ProgressReporter horloge,
            RootSettings configuration) {
            // Both resolver branches use the machine name, for the lookup and for the resolver
            // itself.
            string machine = Environment.MachineName;

            // All-users mode resolves the document through the state file in the base directory,
            // which RunSetup copies there before calling the factory. A SandboxedFolder serves as
            // the runtime source, and its path is also passed on as the test root.
            if (ligneCommande.Mode() == InstallMode.AllUsers) {
                ConnectionHandle connexion = new ConnectionHandle(
                    Path.Combine(chemins.BaseDirectory, Messages.NOM_FICHIER_ETAT), systemeFichiers, horloge);
                // The lambda defers hote.Simulate, so the contact is taken with whichever
                // connection is active when the resolver invokes it.
                ConnectionResolver resolveurServeur = new ConnectionResolver(
                    connexion, connexion.CreateLookup(machine), horloge,
                    () => hote.Simulate(InstallMode.AllUsers, connexion.GetActiveConnection()), machine);
                Document documentServeur = resolveurServeur.Resolve(
                    ligneCommande.Mode(), configuration, ligneCommande.Prefix(), ligneCommande.Force());

                string dossierIsole = Path.Combine(chemins.BaseDirectory, Messages.DOSSIER_ISOLE);
                // The context keeps the handle's active connection and its Reconnect action, which
                // RunSetup later exposes as session.Callback.
                return new Annotations.AppContext(
                    CreerEnvironnement(ligneCommande.Mode(), documentServeur, chemins, hote, systemeFichiers, horloge,
                        new SandboxedFolder(dossierIsole, systemeFichiers, horloge), dossierIsole),
                    documentServeur, connexion.GetActiveConnection(), new Action(connexion.Reconnect));
            }

            // Current-user mode uses an LDAP connector with discovery and a Gateway over the host
            // settings as the runtime source. Its context carries no connection, no reload action
            // and no test root.
            ConnectionResolver resolveur = new ConnectionResolver(
                new DirectoryConnectionAdapter(new LdapConnector()), new ComptesAD.Annuaire.Ldap.Decouverte(), horloge,
                () => hote.Simulate(InstallMode.CurrentUser, null), machine);
            Document document = resolveur.Resolve(
                ligneCommande.Mode(), configuration, ligneCommande.Prefix(), ligneCommande.Force());
            return new Annotations.AppContext(
                CreerEnvironnement(ligneCommande.Mode(), document, chemins, hote, systemeFichiers, horloge,
                    new Gateway(systemeFichiers, hote.Settings, horloge, hote.IsReadOnly), null),
                document, null, null);
        }

        private static SessionAdapter CreerEnvironnement(
            InstallMode modeExecution,
            Document configuration,
            AppPaths chemins,
            IAttributeStore hote,
            FileSystem systemeFichiers,
            ProgressReporter horloge,
            RuntimeSource outils,
            string racineDossiersEssai) {

            // The configuration contact's email is attached to every message that FicheStore
            // forwards to hote.Update.
            string nomJournal = configuration.Contact().Email;

            PasswordGenerator generateur = new PasswordGenerator(
                new SecureRandom(),
                hote.Mode,
                ComptesAD.Moteur.Donnees.DonneesEmbarquees.LoadPairs(),
                modeExecution);

            FicheStore fiches = new FicheStore(
                chemins,
                systemeFichiers,
                hote.Mode,
                horloge,
                hote.IsReadOnly,
                message => hote.Update(message, nomJournal)
            );

            DocumentStore documents = new DocumentStore(
                systemeFichiers, chemins.TempDirectory, horloge);

            // OperationRunner receives every collaborator, and SessionAdapter pairs it with the
            // same configuration document.
            return new SessionAdapter(
                configuration,
                new OperationRunner(configuration, generateur, fiches, outils, documents, horloge, racineDossiersEssai));
        }

        /// <summary>
        /// Prepare les dossiers, verifie l'instance et la licence, puis lance la session.
        /// </summary>
        public static int RunSetup(
            CommandLineOptions ligneCommande,
            IAttributeStore hote,
            CancellationToken jetonAnnulation,
            RunOptions options = null) {

            // With no options, every default is used and there is no RuntimeRunner, so a run that
            // passes all checks ends at the no-runner error.
            if (options == null) {
                options = new RunOptions();
            }

            FileSystem systemeFichiers = options.GetFileSystem() ?? new FileStore();
            ConfigStore magasin = options.GetStore() ?? new SecureRandom();
            // An ElapsedClock is parsed from the command-line suffix when one is given; otherwise
            // the system clock is used.
            ProgressReporter horloge = options.GetReporter() ?? (ligneCommande.Suffix() != null ? (ProgressReporter)ElapsedClock.Parse(ligneCommande.Suffix()) : (ProgressReporter)new SystemClock());

            // Points the tracker at the same file system, so the files that Shutdown flushes are
            // deleted through it.
            TempFileTracker.SetFileSystem(systemeFichiers);

            // Both are declared outside the try so the catch blocks can reach them. journal stays
            // null until the folders exist, hence the null-conditional calls there.
            AppPaths chemins = null;
            FileLogger journal = null;

            try {
                // Current-user mode is refused unless the host is read-only.
                if (ligneCommande.Mode() == InstallMode.CurrentUser && !hote.IsReadOnly) {
                    hote.Execute(Localizer.Translate(Messages.MSG_PARAMETRES_MANQUANTS), null);
                    return 1;
                }

                string dossierDonnees = hote.Label;
                // A read-only host may not keep its data folder on a network or removable drive.
                if (hote.IsReadOnly) {
                    TypeSupport etat = hote.ResolveKind(dossierDonnees);
                    if (etat == TypeSupport.Reseau || etat == TypeSupport.Amovible) {
                        hote.Execute(Localizer.Format(Messages.ERR_PORTABLE_DOSSIER_PROTEGE, new object[] { dossierDonnees }), null);
                        return 1;
                    }
                }

                string cheminSettings = null;
                string dossierPartage = ligneCommande.Database();
                // The settings path is the explicit server option or a default under the data
                // folder, and it is made absolute. An empty database option falls back to the
                // host's data directory.
                if (ligneCommande.Mode() == InstallMode.AllUsers) {
                    cheminSettings = ligneCommande.Server()
                        ?? Path.Combine(dossierDonnees, Messages.CONF_DOSSIER_INSTALLATIONS, Messages.CONF_FICHIER_SETTINGS);
                    cheminSettings = Path.GetFullPath(cheminSettings);
                    if (string.IsNullOrEmpty(dossierPartage)) {
                        dossierPartage = DirectoryResolver.GetDataDirectory(hote);
                    }
                }

                chemins = DirectoryResolver.Create(ligneCommande.Mode(), dossierPartage, ligneCommande.Output(), hote);
                // Works on a clone whose user settings and state files are redirected into the
                // shared base directory.
                if (ligneCommande.Mode() == InstallMode.AllUsers) {
                    AppPaths cheminsServeur = chemins.Clone();
                    cheminsServeur.UserSettingsFile = Path.Combine(chemins.BaseDirectory, Messages.FICHIER_PARAMETRES_UTILISATEUR);
                    cheminsServeur.UserStateFile = Path.Combine(chemins.BaseDirectory, Messages.FICHIER_ETAT_UTILISATEUR);
                    chemins = cheminsServeur;
                }

                // A read-only host requires both the base and the reports folder to be of the
                // fixed kind; any other kind stops the run and shows the kind's label.
                if (hote.IsReadOnly) {
                    foreach (string dossier in new string[] { chemins.BaseDirectory, chemins.ReportsDirectory }) {
                        TypeSupport etatDossier = hote.ResolveKind(dossier);
                        if (etatDossier != TypeSupport.Fixe) {
                            hote.Execute(Localizer.Format(Messages.ERR_DOSSIER_INACCESSIBLE, new object[] { dossier, EnumLabels.GetLabel(etatDossier) }), null);
                            return 1;
                        }
                    }
                }

                // The simulated contact's email is the account that the access checks and the
                // Assign calls below work with.
                string compte = hote.Simulate(ligneCommande.Mode(), null).Email;
                // Current-user mode checks the data folder listing first, which a test root
                // bypasses. An existing base directory must then be both enabled and shared. For a
                // disabled listing, the message names each listed entry.
                if (ligneCommande.Mode() == InstallMode.CurrentUser) {
                    DirectoryListing listing = hote.CreateEntry(dossierDonnees, compte, true);
                    if (!listing.IsEnabled && options.GetTestRoot() == null) {
                        hote.Execute(
                            ConstruireMessageArretPortableProtegeParProxy(dossierDonnees, listing, compte),
                            AideSingletonReseau(dossierDonnees, compte, Messages.AIDE_DOSSIER_PARTAGE));
                        return 1;
                    }
                    if (systemeFichiers.DirectoryExists(chemins.BaseDirectory)) {
                        listing = hote.CreateEntry(chemins.BaseDirectory, compte, false);
                        if (!listing.IsEnabled) {
                            hote.Execute(
                                ConstruireMessageArretPortableProtegeParProxy(chemins.BaseDirectory, listing, compte),
                                AideSingletonReseau(chemins.BaseDirectory, compte, Messages.AIDE_DOSSIER_DONNEES));
                            return 1;
                        }
                        if (!listing.IsShared) {
                            hote.Execute(Localizer.Format(Messages.ERR_DOSSIER_NON_PARTAGE, new object[] { chemins.BaseDirectory, listing.Owner ?? Localizer.Translate(Messages.TXT_PROPRIETAIRE_INCONNU) }), null);
                            return 1;
                        }
                    }
                }

                try {
                    // The base and local directories are assigned to the account before they are
                    // created; the other folders are only created.
                    if (!systemeFichiers.DirectoryExists(chemins.BaseDirectory)) {
                        hote.Assign(chemins.BaseDirectory, compte);
                        systemeFichiers.CreateDirectory(chemins.BaseDirectory);
                    }
                    foreach (string dossier in new string[] { chemins.PrimaryFile, chemins.ConfigDirectory }) {
                        if (!systemeFichiers.DirectoryExists(dossier)) {
                            systemeFichiers.CreateDirectory(dossier);
                        }
                    }
                    if (!systemeFichiers.DirectoryExists(chemins.LocalDirectory)) {
                        hote.Assign(chemins.LocalDirectory, compte);
                        systemeFichiers.CreateDirectory(chemins.LocalDirectory);
                    }
                    if (!systemeFichiers.DirectoryExists(chemins.ReportsDirectory)) {
                        systemeFichiers.CreateDirectory(chemins.ReportsDirectory);
                    }
                    // Writing and then deleting a probe file proves that the shared base directory
                    // is writable. An UnauthorizedAccessException thrown by any step in this block
                    // lands in the catch below.
                    if (ligneCommande.Mode() == InstallMode.AllUsers) {
                        string fichierTest = Path.Combine(chemins.BaseDirectory, Messages.FICHIER_TEST_ECRITURE);
                        systemeFichiers.WriteAllText(fichierTest, Messages.VERSION_APPLICATION, false);
                        systemeFichiers.DeleteFile(fichierTest);
                    }
                } catch (UnauthorizedAccessException) {
                    // All-users mode gets the server-specific wording for the same denied folder.
                    hote.Execute(ligneCommande.Mode() == InstallMode.AllUsers
                        ? Localizer.Format(Messages.ERR_ACCES_REFUSE_SERVEUR, new object[] { chemins.BaseDirectory })
                        : Localizer.Format(Messages.ERR_ACCES_REFUSE, new object[] { chemins.BaseDirectory }), null);
                    return 1;
                }

                // Created only once the folders exist; from here on the catch-all can point the
                // user to the log path.
                journal = new FileLogger(systemeFichiers, chemins.PluginsDirectory, horloge, magasin);
                if (options.GetTestRoot() != null) {
                    journal.WriteEntry(options.GetTestRoot(), null);
                }

                // In all-users mode the lock name comes from 16 characters, starting at offset 7,
                // of a hash of the lower-cased base directory. The name therefore follows the
                // folder but not its letter case. Current-user mode uses one fixed name.
                string nomVerrou = ligneCommande.Mode() == InstallMode.AllUsers
                    ? string.Concat(Messages.PREFIXE_VERROU_INSTANCE, Hashes.HashText(chemins.BaseDirectory.ToLowerInvariant()).Substring(7, 16))
                    : Messages.NOM_VERROU_INSTANCE;
                IInstanceGuard instance = hote.FindByName(nomVerrou, chemins);
                // WasAbandoned together with an existing user settings file is treated as a
                // hand-over to the instance recorded in that file, and the run returns 0. Any
                // other case returns 1. Either way the guard is disposed here because it never
                // reaches verrouInstance, where Shutdown would release it.
                if (!instance.IsPrimaryOwner) {
                    if (instance.WasAbandoned && systemeFichiers.FileExists(chemins.UserSettingsFile)) {
                        // OtherInstanceInfo takes priority; the header title is read only when it
                        // is null.
                        string adresse = instance.OtherInstanceInfo ?? Header2.Load(Json.ParseObject(systemeFichiers.ReadAllText(chemins.UserSettingsFile))).Title();
                        hote.SetValue(Localizer.Translate(Messages.MSG_DEJA_DEMARRE), MessageKind.Information);
                        // The hand-over: the running instance, whose process id is the header's
                        // Revision, is asked to show its window. Recursive suppresses it unless the
                        // address is empty.
                        if (!ligneCommande.Recursive() || string.IsNullOrEmpty(adresse)) {
                            hote.Reset(Header2.Load(Json.ParseObject(systemeFichiers.ReadAllText(chemins.UserSettingsFile))).Revision());
                        }
                        instance.Dispose();
                        return 0;
                    }
                    hote.Execute(Localizer.Translate(Messages.ERR_INSTANCE_EN_COURS), null);
                    instance.Dispose();
                    return 1;
                }

                // Stored under the lock so that Shutdown, and only Shutdown, disposes it.
                lock (verrou) {
                    verrouInstance = instance;
                }

                string cheminCopieSettings = null;
                // When the settings file is missing, embedded demo data is written to the base
                // directory first, or else the embedded settings. If neither resource exists, the
                // run stops.
                if (ligneCommande.Mode() == InstallMode.AllUsers) {
                    cheminCopieSettings = Path.Combine(chemins.BaseDirectory, Messages.NOM_FICHIER_ETAT);
                    if (!systemeFichiers.FileExists(cheminSettings)) {
                        if (ComptesAD.Serveur.Demarrage.Ressources.HasResource(Messages.RESSOURCE_DONNEES_DEMO)) {
                            cheminSettings = Path.Combine(chemins.BaseDirectory, Messages.CONF_FICHIER_SETTINGS);
                            systemeFichiers.WriteStream(cheminSettings, new MemoryStream(DemoData.LoadDemoData()));
                        } else if (ComptesAD.Serveur.Demarrage.Ressources.HasResource(Messages.RESSOURCE_SETTINGS)) {
                            cheminSettings = Path.Combine(chemins.BaseDirectory, Messages.CONF_FICHIER_SETTINGS);
                            systemeFichiers.WriteStream(cheminSettings, new MemoryStream(ComptesAD.Serveur.Demarrage.Ressources.ReadResource(Messages.RESSOURCE_SETTINGS)));
                        } else {
                            hote.Execute(Localizer.Format(Messages.ERR_SETTINGS_INTROUVABLE, new object[] { cheminSettings }), null);
                            return 1;
                        }
                    }
                    // The copy is made once and never refreshed. CreateSetupContext opens this
                    // same file as its ConnectionHandle, so it has to exist before the factory
                    // runs.
                    if (!systemeFichiers.FileExists(cheminCopieSettings)) {
                        systemeFichiers.WriteStream(cheminCopieSettings, new MemoryStream(systemeFichiers.ReadAllBytes(cheminSettings)));
                    }
                }

                ParticipantSession.TryStoreCertificate(systemeFichiers, chemins.LogFile);
                // The result can be null; the licence check below guards that with ?.
                RootSettings parametres = ParticipantSession.LoadCertificate(systemeFichiers, chemins.LogFile);

                Func<CommandLineOptions, AppPaths, IAttributeStore, FileSystem, ProgressReporter, RootSettings, Annotations.AppContext> fabrique = options.RuntimeFactory;
                if (fabrique == null) {
                    fabrique = CreateSetupContext;
                }
                Annotations.AppContext contexte = fabrique(ligneCommande, chemins, hote, systemeFichiers, horloge, parametres);
                Document document = contexte.Repository;

                // All-users mode keeps the empty licence result; only current-user mode checks the
                // located licence file against the current date, the certificate identifier and
                // the document owner's name.
                LicenceError licence = LicenceError.Empty();
                if (ligneCommande.Mode() == InstallMode.CurrentUser) {
                    LicenceFile fichierLicence = LicenceFile.Locate(systemeFichiers, ligneCommande.Tag(), dossierDonnees, chemins.BaseDirectory);
                    licence = LicenceVerifier.CreateDefault().VerifyLicenceRequest(
                        fichierLicence, horloge.CurrentDate(), parametres?.Metadata.Identifier, document.Owner().Name);
                }

                // contexte.Simulation is null in current-user mode, matching the earlier Simulate
                // call that used null.
                ContactInfo contact = hote.Simulate(ligneCommande.Mode(), contexte.Simulation);
                UserAccount utilisateur = new UserAccount(
                    AccessRights.None,
                    contact,
                    document.IsArchived(),
                    document.Revision(),
                    contact.IsVerified && contact.IsAdmin && !contact.IsEnabled,
                    contact.IsVerified,
                    hote.Snapshot().IsSuccess,
                    null,
                    null,
                    false,
                    null);
                if (utilisateur.OptionalFlag().GetValueOrDefault()) {
                    hote.SetValue(Localizer.Translate(Messages.MSG_OPTION_ACTIVE), MessageKind.Warning);
                }

                // Removes leftover temporary files from each reports subfolder. An IOException on
                // one file is ignored so that a locked file does not block startup, while other
                // exceptions reach the outer catch.
                if (systemeFichiers.DirectoryExists(chemins.ReportsDirectory)) {
                    foreach (string sousDossier in systemeFichiers.GetDirectories(chemins.ReportsDirectory)) {
                        foreach (string fichier in systemeFichiers.GetFiles(sousDossier, Messages.MOTIF_FICHIERS_TEMPORAIRES)) {
                            try {
                                systemeFichiers.DeleteFile(fichier);
                            } catch (IOException) {
                            }
                        }
                    }
                }

                string dossierSession = options.GetDataFolder() ?? ComptesAD.Serveur.Demarrage.Ressources.LoadConfigText(dossierDonnees);
                ParticipantSession session = ParticipantSession.Create(
                    ligneCommande, chemins, contexte.Configuration, document, hote, licence, horloge, magasin,
                    systemeFichiers, dossierSession, options.GetOutput(), utilisateur);
                // In current-user mode both paths are null, because they are assigned only in the
                // all-users branch.
                session.Language = cheminSettings;
                session.Title = cheminCopieSettings;
                // Null in current-user mode, where the context is built without a reload action.
                session.Callback = contexte.Reload;
                // The all-users mode reads a directory as a source from its simulated directory.
                if (contexte.Simulation != null) {
                    session.SetMapper(reglages => new ManagedSession(contexte.Simulation.CreateBuilder(reglages.GetServer())));
                }
                // A licence problem forces the session open and stores the error message as its
                // endpoint, unless the session is already open.
                if (licence.HasProblem && !session.IsOpen()) {
                    session.SetOpen(true);
                    session.SetEndpoint(licence.ErrorMessage);
                }

                // Published before RuntimeCreated so that ActiveRuntime returns the session inside
                // both the callback and the runner.
                lock (verrou) {
                    elements = session;
                }

                options.RuntimeCreated?.Invoke(session);

                if (options.RuntimeRunner != null) {
                    // This header is what a second instance reads back: its title as the address
                    // and its Revision, the process id here, for the hand-over. Tracking the file
                    // lets Shutdown delete it when the run ends.
                    Header2 entete = new Header2(1, Messages.VERSION_APPLICATION, 0, Process.GetCurrentProcess().Id, horloge.CurrentTime(), ligneCommande.Mode());
                    systemeFichiers.WriteObject(chemins.UserSettingsFile, entete);
                    hote.Merge(chemins.UserSettingsFile, compte);
                    TempFileTracker.TrackPath(chemins.UserSettingsFile);
                    // The runner's return value becomes the exit code; the finally block still
                    // runs Shutdown afterwards.
                    return options.RuntimeRunner(session, new ActionDispatcher(session), jetonAnnulation);
                }

                hote.Execute(Localizer.Translate(Messages.ERR_AUCUN_EXECUTEUR), null);
                return 1;

            } catch (ServiceException ex) {
                // Service errors log their error code but show the user only the exception
                // message.
                journal?.WriteEntry(Localizer.Format(Messages.ERR_SERVICE, new object[] { ex.ErrorCode() }), ex);
                hote.Execute(ex.Message, null);
                return 1;
            } catch (Exception ex) {
                string cheminJournal = journal?.WriteEntry(Messages.LOG_ERREUR_DEMARRAGE, ex);
                // The log-path variant also reads chemins, which is assigned whenever a log path
                // exists, because journal is created after chemins.
                hote.Execute(cheminJournal == null
                    ? Localizer.Format(Messages.ERR_GENERIQUE, new object[] { ex.Message })
                    : Localizer.Format(Messages.ERR_GENERIQUE_JOURNAL, new object[] { cheminJournal, chemins.PluginsDirectory, ex.Message }), null);
                return 1;
            } finally {
                // Runs on every path, including the early returns and the hand-over, and clears
                // any guard and session that were stored.
                Shutdown();
            }
        }

        private static string ConstruireMessageArretPortableProtegeParProxy(
            string dossierDonnees, DirectoryListing listing, string compte) {
            StringBuilder sb = new StringBuilder();
            // Each listing entry adds its code and label to the message, and the text ends with a
            // pointer to the log.
            sb.Append(Localizer.Translate(Messages.MSG_PORTABLE_PROXY_PARTAGE)).Append(dossierDonnees).Append(Localizer.Translate(Messages.MSG_PORTABLE_PROXY_ADMINS));
            foreach (DirectoryEntry entree in listing.Entries) {
                sb.Append(Messages.TXT_MACHINE_ET).Append(entree.Code).Append(Messages.TXT_IP_PORT_SEP).Append(entree.Label).Append(')');
            }
            sb.Append(Messages.TXT_CONSULTER_JOURNAL);
            return sb.ToString();
        }

        private static string AideSingletonReseau(string dossierDonnees, string compte, string detail) {
            // Formatted with the invariant culture; the three arguments fill the resource's
            // placeholders in order.
            return string.Format(
                CultureInfo.InvariantCulture,
                Messages.MSG_PORTABLE_PARTAGE_AIDE_ADMIN,
                dossierDonnees,
                compte,
                detail);
        }

        /// <summary>
        /// Arret de l'application : nettoyage de la session et du verrou d'instance.
        /// </summary>
        public static void Shutdown() {
            ParticipantSession app;
            IInstanceGuard instance;

            // Swapping under the lock means a repeated or concurrent call finds nulls and only
            // flushes the tracker.
            lock (verrou) {
                app = elements;
                instance = verrouInstance;
                elements = null;
                verrouInstance = null;
            }

            // Deletes every tracked path, such as the user settings header, before the guard is
            // released.
            TempFileTracker.FlushTrackedPaths();

            // Each cleanup step is wrapped separately, so a failure in one does not skip the other
            // and nothing escapes RunSetup's finally block.
            try {
                app?.ReplaceSigner(null);
            } catch (Exception) {
            }

            try {
                if (instance != null) {
                    instance.Dispose();
                }
            } catch (Exception) {
            }
        }
    }
}
