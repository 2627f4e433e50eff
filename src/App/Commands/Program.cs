/*
 * Starts the desktop account-management app and runs it until the main window closes, returning
 * the process exit code. Main builds the session context and a BackgroundRunner host, loads the
 * WPF themes, and wires the window model, dialogs and main window to one another through lambdas
 * that are resolved later. A 100 ms dispatcher timer then drives everything that follows: it
 * passes queued engine messages to the screen, starts the window model once services are running,
 * and closes or reports once the host finishes. CorrectDossierAsync and ReportError are callbacks
 * from that wiring, and ToScreenLevel maps message severities for the timer.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Access;
using AsyncCommands;
using ComptesAD.App.Vues;
using ComptesAD.Interface.Ecrans;
using Core;
using Directory;
using Directory2;
using Models;
using Reporting2;

namespace App.Commands
{
    /// <summary>
    /// Point d'entrée de l'application et orchestration du cycle de vie.
    /// </summary>
    public static class Program
    {
        /// <summary>URI du dictionnaire de thèmes commun à tous les écrans.</summary>
        private const string UriThemeCommun = "pack://application:,,,/ComptesAD;component/Interface/Themes/Commun.xaml";
        /// <summary>URI du dictionnaire regroupant les styles des formulaires.</summary>
        private const string UriThemeFormulaires = "pack://application:,,,/ComptesAD;component/Interface/Themes/Formulaires.xaml";
        /// <summary>URI du dictionnaire du gestionnaire d'import.</summary>
        private const string UriThemeImport = "pack://application:,,,/ComptesAD;component/Interface/Themes/Import.xaml";
        /// <summary>URI du dictionnaire du logo.</summary>
        private const string UriThemeLogo = "pack://application:,,,/ComptesAD;component/Interface/Themes/Logo.xaml";

        /// <summary>Point d'entrée du processus. Retourne le code de sortie.</summary>
        public static int Main(CommandLineOptions options)
        {
            // A non-interactive session cannot show the WPF window, so the process writes an error
            // and exits with code 1 before building anything.
            if (!Environment.UserInteractive)
            {
                ConsoleLogger.WriteError(LogMessages.GetFinalText());
                return 1;
            }
            MessageQueue settings = new MessageQueue();
            string exePath = ConsoleLogger.GetExecutablePath();
            // GetDirectoryName returns null for a root path, so the logger's base directory is
            // used as the fallback.
            string baseDirectory = Path.GetDirectoryName(exePath) ?? ConsoleLogger.GetBaseDirectory();
            SessionContext context = new SessionContext(baseDirectory, exePath, new ContextOptions(), settings, new ContextDefaults(), null, null);
            // ToolDirectory is only overwritten when a dossier resolves; otherwise the context
            // keeps its default.
            AppPaths paths = DossierChecker.ResolveDossier(options, context);
            if (paths != null)
                context.ToolDirectory = paths.PluginsDirectory;
            ContactInfo contact = context.GetContact();
            RequestServer services = new RequestServer();
            // The host gets a factory for run options rather than a fixed instance, so each run
            // binds to services.Run. The boolean is true when the contact is expired or enabled
            // and also not verified.
            BackgroundRunner host = new BackgroundRunner(
                options,
                context,
                () => new RunOptions { RuntimeRunner = services.Run },
                AclHelper.ResolveAccountName,
                (contact.IsExpired || contact.IsEnabled) && !contact.IsVerified,
                null);
            // The host is marked started before CrashReporter registers it, so a crash report can
            // see that state.
            host.SetStarted(true);
            CrashReporter.Register(host);

            // contexte application : lancement de la fenêtre wpf
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // These dictionaries are merged in this order, and later ones win on duplicate keys.
            // The dark or contrast dictionary that ThemeManager adds after them therefore
            // overrides all four.
            app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(UriThemeCommun, UriKind.Absolute) });
            app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(UriThemeFormulaires, UriKind.Absolute) });
            app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(UriThemeImport, UriKind.Absolute) });
            app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(UriThemeLogo, UriKind.Absolute) });
            ThemeManager themeWatcher = new ThemeManager(app);
            themeWatcher.Attach();
            LayoutAuditor.Start(app);

            // Declared as null first so the dialog callback can capture it before the model
            // exists; messages raised before assignment are dropped by the null-conditional call.
            ModeleFenetre windowModel = null;
            DialogService dialogs = new DialogService(baseDirectory,
                message => windowModel?.OnEngineMessage(new MessageEcran(NiveauMessageEcran.Alerte, message, null, null, null, null)));
            // Kept null here because CredentialPrompt and PrintLauncher take a lambda that reads
            // the window only when they need it, after it has been assigned.
            FenetrePrincipale mainWindow = null;
            windowModel = new ModeleFenetre(services, dialogs, new TimerService(), new CredentialPrompt(() => mainWindow), options.TimeoutMinutes());
            mainWindow = new FenetrePrincipale(windowModel, dialogs.OpenHelpDocument);
            windowModel.Contexte.Impression = new PrintLauncher(services, () => mainWindow);
            ShutdownBlocker windowBinder = new ShutdownBlocker(mainWindow, host, windowModel);
            dialogs.SetMainWindow(mainWindow);
            themeWatcher.RegisterWindow(mainWindow);

            // Marking the exception handled keeps the dispatcher running, and the error is shown
            // on screen instead of ending the process.
            app.DispatcherUnhandledException += (sender, e) =>
            {
                e.Handled = true;
                ReportError(host, windowModel, e.Exception);
            };
            // Exceptions from async commands go through the same reporting path as dispatcher
            // exceptions.
            AsyncRelayCommand.ExceptionHandler = exception => ReportError(host, windowModel, exception);
            mainWindow.Closed += (sender, e) =>
            {
                // A host that is still running is asked to cancel and given up to 10 seconds to
                // finish before the app shuts down.
                if (!host.IsFinished)
                {
                    host.RequestCancel();
                    host.WaitForFinish(TimeSpan.FromSeconds(10));
                }
                themeWatcher.Detach();
                app.Shutdown();
            };

            // These flags make the startup branch and the closing branch of the tick each run at
            // most once.
            bool shutdownPending = false;
            bool closing = false;
            DispatcherTimer pollTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
            pollTimer.Tick += async (sender, e) =>
            {
                windowBinder.RefreshShutdownBlock();
                // Drains all queued engine messages on each tick, so messages from the background
                // side reach the window only on the UI thread.
                foreach ((string text, MessageKind severity) in settings.DequeueAll())
                    windowModel.OnEngineMessage(new MessageEcran(ToScreenLevel(severity), text, null, null, null, null));

                // A queued command means startup cannot go on. The timer stops and is never
                // restarted, so no later tick runs the startup or closing branches.
                if (settings.TryDequeueCommand(out ScriptCommand command) && command != null)
                {
                    pollTimer.Stop();
                    await windowModel.ShowStartupImpossible(command.GetText(), command.Argument).ConfigureAwait(true);
                    return;
                }

                // Initialization waits until services report running, and shutdownPending is set
                // before the await so a tick during that await cannot start it a second time.
                if (!shutdownPending && services.IsRunning)
                {
                    shutdownPending = true;
                    await windowModel.InitializeAsync().ConfigureAwait(true);
                    DossierChecker.OpenedDossier dossier = host.GetResult();
                    // A non-null result means the opened dossier needs a correction, and the alert
                    // gets CorrectDossierAsync as its action.
                    if (dossier != null)
                        windowModel.ShowToolFolderAlert(dossier.Report.GetText(), dossier.Report.Argument,
                            () => CorrectDossierAsync(host, context, dossier, exePath));
                }

                if (!closing && host.IsFinished)
                {
                    closing = true;
                    pollTimer.Stop();
                    // Exit code 0 with no session closes the window without asking. Any other
                    // outcome leaves the window open with a success or failure message, unless the
                    // model is already stopped.
                    if (host.GetExitCode() == 0 && host.GetSession() == null)
                    {
                        mainWindow.FermerSansDemander();
                        return;
                    }
                    if (!windowModel.Arrete)
                        windowModel.OnPropertyChanged(host.GetExitCode() == 0
                            ? Localizer.Translate(Resources.Messages.RunSucceeded)
                            : Localizer.Translate(Resources.Messages.RunFailed));
                }
            };

            // Order matters here: the window shows and displays its startup screen before the host
            // starts, and polling begins before app.Run blocks until Shutdown.
            mainWindow.Show();
            windowModel.ShowStartup();
            host.Start2();
            pollTimer.Start();
            app.Run();
            // The host may still be running if the 10-second wait in Closed timed out, and then
            // the exit code is 1 rather than the host's code.
            if (!host.IsFinished)
                return 1;
            return host.GetExitCode();
        }

        /// <summary>Lance la correction du dossier puis vérifie son ouverture ; renvoie le message d'échec, ou null.</summary>
        private static async Task<string?> CorrectDossierAsync(BackgroundRunner host, SessionContext context, DossierChecker.OpenedDossier dossier, string exePath)
        {
            (ExportFormat status, string detail) = await Task.Run(() =>
            {
                // The elevated process runs on a pool thread so the UI stays responsive while the
                // correction runs.
                string error;
                return (CorrectionTool.RunElevatedProcess(exePath, dossier.AccountName, out error), error);
            }).ConfigureAwait(true);

            // Csv is the success status. Even then the listing is reopened, and if it is still not
            // enabled the status becomes Pdf with the correction-unavailable text, which is
            // treated as a failure below.
            if (status == ExportFormat.Csv)
            {
                DirectoryListing listing = await Task.Run(() => context.OpenListing(dossier.DossierPath, dossier.AccountName, true)).ConfigureAwait(true);
                if (!listing.IsEnabled)
                {
                    status = ExportFormat.Pdf;
                    detail = Localizer.Translate(Resources.Messages.CorrectionUnavailable);
                }
            }

            // Logging needs a session; with none, logger is null and nothing is written, and an
            // IOException while writing is ignored so the outcome is still returned.
            FileLogger logger = host.GetSession()?.GetPolicy();
            try
            {
                logger?.WriteEntry(status == ExportFormat.Csv
                    ? Localizer.Format(Resources.Messages.CorrectionSucceededLog, dossier.DossierPath)
                    : status == ExportFormat.Excel
                        ? Localizer.Format(Resources.Messages.CorrectionDeclinedLog, dossier.DossierPath)
                        : Localizer.Format(Resources.Messages.CorrectionFailedLog, dossier.DossierPath, detail), null);
            }
            catch (IOException)
            {
            }

            // For example, Csv returns null for success, Excel returns the declined text, and Pdf
            // or any other status returns the failure text formatted with detail.
            return status == ExportFormat.Csv
                ? null
                : status == ExportFormat.Excel
                    ? Localizer.Translate(Resources.Messages.CorrectionDeclined)
                    : Localizer.Format(Resources.Messages.CorrectionFailed, detail);
        }

        /// <summary>
        /// Error maps to Erreur and Warning to Alerte; every other severity is shown as
        /// Information.
        /// </summary>
        private static NiveauMessageEcran ToScreenLevel(MessageKind severity)
        {
            if (severity == MessageKind.Error)
                return NiveauMessageEcran.Erreur;
            if (severity == MessageKind.Warning)
                return NiveauMessageEcran.Alerte;
            return NiveauMessageEcran.Information;
        }

        private static void ReportError(BackgroundRunner host, ModeleFenetre? windowModel, Exception exception)
        {
            // WriteEntry's return value is used as the log reference shown to the user; it stays
            // null with no session or on an IOException, and the message then uses the
            // no-reference text.
            string? logReference = null;
            try
            {
                logReference = host.GetSession()?.GetPolicy().WriteEntry(Resources.Messages.UnhandledErrorLog, exception);
            }
            catch (IOException)
            {
            }
            windowModel?.OnEngineMessage(new MessageEcran(
                NiveauMessageEcran.Erreur,
                Localizer.Format(Resources.Messages.UnhandledErrorMessage,
                    logReference == null ? Resources.Messages.NoLogReference : Localizer.Format(Resources.Messages.LogReference, logReference),
                    exception.Message),
                null, null, null, null));
        }
    }
}
