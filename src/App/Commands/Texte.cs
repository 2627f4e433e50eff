using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace App.Commands
{
    public static class StudentDefaults
    {
        public const string StudentNameWithClassFormat = "Élève {classe} (géré par ComptesAD)";

        public const string StudentNameWaiting = "Élève en attente de classe (géré par ComptesAD)";

        public static bool FillMissingDefaults(Core.DataBag bag)
        {
            // Returns false when there is no defaults bag. Values that are null or whitespace are
            // filled in, and the result tells whether anything changed.
            Core.DataBag defaults = bag.Get(Resources.Messages.ey(), null) as Core.DataBag;
            if (defaults == null)
            {
                return false;
            }
            bool changed = false;
            if ((defaults.GetString(Resources.Messages.hw()) ?? Resources.Messages.a()).Trim().Length == 0)
            {
                defaults[Resources.Messages.hw()] = Resources.Messages.Uf();
                changed = true;
            }
            if ((defaults.GetString(Resources.Messages.hx()) ?? Resources.Messages.a()).Trim().Length == 0)
            {
                defaults[Resources.Messages.hx()] = Resources.Messages.UG();
                changed = true;
            }
            return changed;
        }
    }
    public static class ConsoleLogger
    {
        private static bool consoleChecked;
        private static bool consoleAttached;
        private static readonly object syncRoot = new object();

        public static string GetExecutablePath()
        {
            // MainModule can be null or throw for some processes; when no file name is found, the
            // path is rebuilt from the base directory.
            using (Process process = Process.GetCurrentProcess())
            {
                string fileName = process.MainModule?.FileName;
                if (!string.IsNullOrEmpty(fileName))
                {
                    return fileName;
                }
            }
            return Path.Combine(GetBaseDirectory(), Resources.Messages.aGu());
        }

        public static string GetBaseDirectory()
        {
            // Trailing separators are trimmed so callers can combine and compare paths
            // consistently.
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(new char[]
            {
                '\\',
                '/'
            });
        }

        private static bool EnsureConsole()
        {
            lock (syncRoot)
            {
                if (consoleChecked)
                {
                    return consoleAttached;
                }
                consoleChecked = true;
                try
                {
                    // -12 is the standard error handle. The console state is probed only once;
                    // consoleChecked is set before the try, so a failed probe is never retried and
                    // leaves consoleAttached false.
                    IntPtr handle = ComptesAD.App.Natif.GetStdHandle(-12);
                    bool valid = handle != IntPtr.Zero && handle != new IntPtr(-1);
                    SortOrder kind = p.A(valid, valid ? ComptesAD.App.Natif.GetFileType(handle) : 0);
                    if (kind == SortOrder.Descending)
                    {
                        consoleAttached = true;
                    }
                    else if (kind == SortOrder.Unsorted)
                    {
                        Console.SetError(p.A(Console.OpenStandardError()));
                        consoleAttached = true;
                    }
                    else
                    {
                        // AttachConsole(-1) attaches to the parent process's console.
                        consoleAttached = ComptesAD.App.Natif.AttachConsole(-1);
                    }
                }
                catch (Exception exception) when (exception is IOException || exception is EntryPointNotFoundException || exception is DllNotFoundException || exception is ObjectDisposedException)
                {
                }
                return consoleAttached;
            }
        }

        public static void WriteError(string message)
        {
            try
            {
                // The EnsureConsole result is ignored here; the write is attempted anyway and the
                // listed errors are swallowed.
                EnsureConsole();
                lock (syncRoot)
                {
                    Console.Error.WriteLine(message);
                    Console.Error.Flush();
                }
            }
            catch (Exception exception) when (exception is IOException || exception is EntryPointNotFoundException || exception is DllNotFoundException || exception is ObjectDisposedException)
            {
            }
        }

        public static void LogMessage(string title, string message)
        {
            // Console output wins; a dialog is shown only when the session is interactive,
            // otherwise the message is dropped.
            if (EnsureConsole())
            {
                WriteError(message);
            }
            else if (Environment.UserInteractive)
            {
                MessageDialog.Show(null, title, message, null);
            }
        }
    }
    public static class CommandRunner
    {
        public static int Execute(string[] args)
        {
            CommandOptions options;
            try
            {
                options = CommandOptions.Parse(args);
            }
            catch (Core.ServiceException exception)
            {
                ConsoleLogger.LogMessage(Localizer.Translate(Resources.Messages.aGV()), exception.Message);
                return 2;
            }
            if (options.Verbose())
            {
                ConsoleLogger.LogMessage(Localizer.Translate(Resources.Messages.aGv()), CommandOptions.HelpText);
                return 0;
            }
            IDocumentStore store = new Reporting2.SharedFolderService();
            // The report is shown in a window only when standard error is not redirected and the
            // session is interactive.
            bool interactive = !IsErrorRedirected() && Environment.UserInteractive;
            // With incomplete options an interactive session opens the window without a report;
            // otherwise usage goes to standard error with exit code 2.
            if (!options.IsComplete())
            {
                if (interactive)
                {
                    return ShowReportWindow(options, store, null);
                }
                ConsoleLogger.WriteError(Localizer.Format(Resources.Messages.aGW(), CommandOptions.HelpText));
                return 2;
            }
            ValidationReport report;
            try
            {
                report = ReportBuilder.BuildReport(options, store);
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException))
            {
                string message = Localizer.Format(Resources.Messages.aGw(), MessageText.HeaderText(), exception.Message);
                if (interactive)
                {
                    MessageDialog.Show(null, MessageText.FooterText(), message, null);
                }
                else
                {
                    ConsoleLogger.WriteError(message);
                }
                return 1;
            }
            if (interactive)
            {
                return ShowReportWindow(options, store, report);
            }
            // Trailing newlines are trimmed because WriteLine adds its own.
            ConsoleLogger.WriteError(report.ToText().TrimEnd(new char[]
            {
                '\n'
            }));
            return report.GetStatus();
        }

        private static int ShowReportWindow(CommandOptions options, IDocumentStore store, ValidationReport rapport)
        {
            ReportWindow window = new ReportWindow(options, store, rapport);
            window.ShowDialog();
            // A window closed without a report gives exit code 0.
            return window.CurrentReport?.GetStatus() ?? 0;
        }

        private static bool IsErrorRedirected()
        {
            try
            {
                IntPtr handle = ComptesAD.App.Natif.GetStdHandle(-12);
                bool valid = handle != IntPtr.Zero && handle != new IntPtr(-1);
                // Only missing native entry points or libraries are caught, and they count as not
                // redirected.
                return p.A(valid, valid ? ComptesAD.App.Natif.GetFileType(handle) : 0) == SortOrder.Unsorted;
            }
            catch (Exception exception) when (exception is EntryPointNotFoundException || exception is DllNotFoundException)
            {
                return false;
            }
        }
    }
}
namespace ComptesAD.App
{
    public static class Programme
    {
        public const int ExitCodeOk = 0;

        public const int ExitCodeWarning = 1;

        public const int ExitCodeError = 2;

        [STAThread]
        public static int Main(string[] args)
        {
            // The user's culture is captured before the thread cultures are forced to invariant
            // below, so the localizer still gets the real regional settings.
            CultureInfo culture = CultureInfo.CurrentCulture;
            global::AsyncCommands.LanguagePreference.SetCurrentLanguage(global::Core.LanguageResolver.FromWindowsLanguage(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName));
            // The language is the first available of: the command-line argument, the environment
            // variable, the saved preference, then the Windows UI language set just above.
            global::App.Commands.Localizer.SetLanguage(global::Core.LanguageResolver.FirstAvailableLanguage(global::Core.LanguageResolver.FindLanguageArgument(args ?? Array.Empty<string>()), Environment.GetEnvironmentVariable(global::Resources.Messages.aGX()), global::AsyncCommands.LanguagePreference.GetSavedLanguage(), global::AsyncCommands.LanguagePreference.GetCurrentLanguage()), culture);
            // From here on, parsing and formatting use the invariant culture on this thread and on
            // any thread created later.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // The correction command is checked before the other parsers, so its arguments never
            // reach them.
            if (global::App.Commands.CorrectionTool.IsCorrectionCommand(args))
            {
                return global::App.Commands.CorrectionTool.Run(args);
            }
            if (global::App.Commands.CommandOptions.IsCommand(args))
            {
                return global::App.Commands.CommandRunner.Execute(args ?? Array.Empty<string>());
            }
            global::Directory.CommandLineOptions options;
            try
            {
                options = global::Directory.CommandLineOptions.Parse(args ?? Array.Empty<string>());
            }
            catch (global::Core.ServiceException exception)
            {
                global::App.Commands.ConsoleLogger.LogMessage(global::App.Commands.Localizer.Translate(global::Resources.Messages.aGx()), exception.Message);
                // A non-zero HttpStatus on the exception becomes the exit code; otherwise 2.
                return (exception.HttpStatus() != 0) ? exception.HttpStatus() : 2;
            }
            // When DryRun() is set, only the program name and help text are shown and the exit
            // code is 0.
            if (options.DryRun())
            {
                global::App.Commands.ConsoleLogger.LogMessage(global::App.Commands.Localizer.Translate(global::Resources.Messages.aGY()), global::Directory.CommandLineOptions.ProgramName + global::Resources.Messages.aGy() + global::App.Commands.CommandOptions.HelpText);
                return 0;
            }
            return global::App.Commands.Program.Main(options);
        }
    }
}
namespace App.Commands
{
    public static class CrashReporter
    {
        private static BackgroundRunner currentReport;
        private static int handlersRegistered;

        public const int ReportLineLimit = 17;

        public const int ReportLineWidth = 22;

        public static BackgroundRunner GetCurrentReport()
        {
            return Volatile.Read(ref currentReport);
        }

        public static void SetCurrentReport(BackgroundRunner report)
        {
            Volatile.Write(ref currentReport, report);
        }

        /// <summary>
        /// Every call replaces the current report, but the handlers are hooked only once; they read
        /// the current report when they fire, so later registrations are covered.
        /// </summary>
        public static void Register(BackgroundRunner report)
        {
            SetCurrentReport(report);
            if (Interlocked.Exchange(ref handlersRegistered, 1) == 1)
            {
                return;
            }
            EventHandler handler = delegate
            {
                SubmitCurrent();
            };
            UnhandledExceptionEventHandler unhandledExceptionEventHandler = delegate(object sender, UnhandledExceptionEventArgs eventArgs)
            {
                try
                {
                    // Failures while logging the unhandled exception are swallowed so
                    // SubmitCurrent still runs.
                    GetCurrentReport()?.GetSession()?.GetPolicy().WriteEntry(Resources.Messages.aNN(), eventArgs.ExceptionObject as Exception);
                }
                catch (Exception)
                {
                }
                SubmitCurrent();
            };
            AppDomain.CurrentDomain.ProcessExit += handler;
            AppDomain.CurrentDomain.UnhandledException += unhandledExceptionEventHandler;
        }

        /// <summary>
        /// True when there is no report, no session, or the session token is not active.
        /// </summary>
        public static bool HasNoErrors(BackgroundRunner report)
        {
            bool? flag = report?.GetSession()?.IsTokenActive();
            return !flag.GetValueOrDefault();
        }

        public static void SubmitCurrent()
        {
            try
            {
                // Close errors are swallowed so the tracked temporary paths are flushed even when
                // the connection fails.
                GetCurrentReport()?.CloseConnection();
            }
            catch (Exception)
            {
            }
            global::Directory.TempFileTracker.FlushTrackedPaths();
        }
    }
    public static class LicenceFactory
    {
        public static Annotations.LicenceResult CreateLicence(string key, global::Directory.ParticipantSession session, Core.FileSystem files, Annotations.LicenceVerifier verifier, string licenceImposee = null)
        {
            // A session that already has a host is refused without attempting activation.
            if (session.GetHost() != default)
            {
                return new Annotations.LicenceResult(false, session.GetLogger(), Localizer.Translate(Resources.Messages.GW()), null, false);
            }
            Annotations.LicenceResult result = Annotations.LicenceActivator.ActivateLicence(key, session, files, verifier, licenceImposee);
            return result;
        }

        public static string GetLicenceMessage(global::Directory.ParticipantSession session, Core.FileSystem files, string pays, string licenceImposee)
        {
            return Annotations.LicenceActivator.FindExistingLicenceConflict(session, files, pays, licenceImposee);
        }
    }
    public static class DossierChecker
    {
        public static Core.AppPaths ResolveDossier(global::Directory.CommandLineOptions options, global::Directory.IAttributeStore store)
        {
            string database = options.Database();
            // In AllUsers mode a missing database path falls back to the data directory read from
            // the store.
            if (options.Mode() == Access.InstallMode.AllUsers && string.IsNullOrEmpty(database))
            {
                database = global::Directory.DirectoryResolver.GetDataDirectory(store);
            }
            try
            {
                return global::Directory.DirectoryResolver.Create(options.Mode(), database, options.Output(), store);
            }
            catch (Exception exception) when (exception is Core.ServiceException || exception is ArgumentException || exception is NotSupportedException || exception is PathTooLongException || exception is System.Security.SecurityException)
            {
                return null;
            }
        }

        public static bool CheckDossier(global::Directory.CommandLineOptions options, global::Directory.IAttributeStore store, Core.FileSystem fichiers = null, Func<string, string> nomCompte = null)
        {
            OpenedDossier dossierOutilOuvert;
            return CheckDossierOpen(options, store, false, out dossierOutilOuvert, fichiers, nomCompte);
        }

        public static bool CheckDossierOpen(global::Directory.CommandLineOptions options, global::Directory.IAttributeStore store, bool dossierCree, out OpenedDossier dossierOutilOuvert, Core.FileSystem fichiers = null, Func<string, string> nomCompte = null)
        {
            dossierOutilOuvert = null;
            // A store that is not read-only passes without any folder check.
            if (!store.IsReadOnly)
            {
                return true;
            }
            // Without arguments, the default file store is used and account names pass through
            // unchanged.
            if (fichiers == null)
            {
                fichiers = new Reporting2.FileStore();
            }
            if (nomCompte == null)
            {
                nomCompte = (string name) => name;
            }
            string label = store.Label;
            Access.TypeSupport kind = store.ResolveKind(label);
            // These two kinds on the label stop the check before any path is resolved.
            if (kind == Access.TypeSupport.Amovible || kind == Access.TypeSupport.Reseau)
            {
                ReportCommand(store, LogMessages.BuildKindMessage(label, kind));
                return false;
            }
            Core.AppPaths paths = ResolveDossier(options, store);
            // Unresolvable paths are not treated as a blocking problem.
            if (paths == null)
            {
                return true;
            }
            // The first directory whose kind is not default is reported, and the check stops
            // there.
            foreach (string item in new string[]
            {
                paths.BaseDirectory,
                paths.ReportsDirectory
            })
            {
                Access.TypeSupport itemKind = store.ResolveKind(item);
                if (itemKind != default)
                {
                    ReportCommand(store, LogMessages.BuildStateMessage(item, itemKind, options.Mode()));
                    return false;
                }
            }
            string text = store.Simulate(options.Mode(), null).Email;
            if (options.Mode() == Access.InstallMode.AllUsers)
            {
                global::Directory.DirectoryListing listing = store.CreateEntry(label, text, true);
                if (listing.IsLocked)
                {
                    ReportCommand(store, LogMessages.BuildOwnerMessage(label, text, true, ToAccountName(listing.Owner, nomCompte)));
                    return false;
                }
                // A folder without the expected entries fails, unless this call just created it;
                // then the details are kept in dossierOutilOuvert and the checks go on.
                if (!listing.IsEnabled)
                {
                    if (!dossierCree)
                    {
                        ReportCommand(store, LogMessages.BuildListMessage(label, listing.Entries, text, Resources.Messages.gX()));
                        return false;
                    }
                    dossierOutilOuvert = new OpenedDossier(label, text, LogMessages.BuildDetailedMessage(label, listing.Entries, text), LogMessages.BuildSummaryMessage(label, listing.Entries));
                }
                // The base directory is checked only if it already exists.
                if (fichiers.DirectoryExists(paths.BaseDirectory))
                {
                    listing = store.CreateEntry(paths.BaseDirectory, text, false);
                    if (listing.IsLocked)
                    {
                        ReportCommand(store, LogMessages.BuildOwnerMessage(paths.BaseDirectory, text, false, ToAccountName(listing.Owner, nomCompte)));
                        return false;
                    }
                    if (!listing.IsEnabled)
                    {
                        ReportCommand(store, LogMessages.BuildListMessage(paths.BaseDirectory, listing.Entries, text, Resources.Messages.gx()));
                        return false;
                    }
                    if (!listing.IsShared)
                    {
                        // When the owner is unknown, a default text stands in for the account
                        // name.
                        ReportCommand(store, LogMessages.BuildPairMessage(paths.BaseDirectory, ToAccountName(listing.Owner, nomCompte) ?? Resources.Messages.aGZ()));
                        return false;
                    }
                }
            }
            else if (fichiers.DirectoryExists(paths.BaseDirectory) && !CanWriteFolder(paths.BaseDirectory, fichiers))
            {
                ReportCommand(store, LogMessages.BuildNamedMessage(paths.BaseDirectory, global::Directory.DirectoryResolver.GetDataDirectory(store)));
                return false;
            }
            return true;
        }

        private static string ToAccountName(string owner, Func<string, string> nomCompte)
        {
            // An empty owner gives null without calling the name converter.
            if (!string.IsNullOrEmpty(owner))
            {
                return nomCompte(owner);
            }
            return null;
        }

        private static void ReportCommand(global::Directory.IAttributeStore store, ScriptCommand command)
        {
            store.Execute(command.GetText(), command.Argument);
        }

        public static bool CanWriteFolder(string folder, Core.FileSystem files)
        {
            string path = folder;
            // A GUID in the probe file name keeps it from clashing with existing files or parallel
            // probes.
            Guid guid = Guid.NewGuid();
            string text = Path.Combine(path, Resources.Messages.aGz() + guid.ToString(Resources.Messages.af(), CultureInfo.InvariantCulture) + Resources.Messages.agA());
            try
            {
                // Write and delete must both succeed; an access or IO error at either step gives
                // false.
                files.WriteAllText(text, Resources.Messages.a(), false);
                files.DeleteFile(text);
                return true;
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException || exception is IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Immutable holder for a folder that passed the check only because it had just been
        /// created.
        /// </summary>
        public sealed class OpenedDossier
        {
            private readonly string dossierPath;
            private readonly string accountName;
            private readonly ScriptCommand report;
            private readonly string note;

            public OpenedDossier(string dossierPath, string accountName, ScriptCommand report, string note)
            {
                this.dossierPath = dossierPath;
                this.accountName = accountName;
                this.report = report;
                this.note = note;
            }

            public string DossierPath()
            {
                return dossierPath;
            }

            public string AccountName()
            {
                return accountName;
            }

            public ScriptCommand Report()
            {
                return report;
            }

            public string Note()
            {
                return note;
            }
        }
    }
    public static class CorrectionTool
    {
        public const string CorrectionCommandName = "CorrigerDossierOutil";

        public const int ExitSuccess = 0;

        public const int ExitFailure = 1;

        public const int ExitBadArguments = 2;

        public const int ExitNotElevated = 3;

        public const int ExitInvalidTarget = 4;

        /// <summary>
        /// Win32 ERROR_CANCELLED, raised when the elevation prompt is declined.
        /// </summary>
        private const int ErrorCancelled = 1223;

        public static bool IsCorrectionCommand(string[] args)
        {
            if (args != null && args.Length != 0)
            {
                string first = args[0];
                // The command must begin with '-' or '/' and have at least one more character; the
                // name after the prefix is compared ignoring case.
                if (first != null && first.Length > 1 && (first[0] == '-' || first[0] == '/'))
                {
                    return string.Equals(first.Substring(1), Resources.Messages.aga(), StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }

        public static int Run(string[] args)
        {
            // Run supplies the real administrator check, drive check and ACL change to
            // RunCorrection.
            return RunCorrection(args, ConsoleLogger.GetBaseDirectory(), IsAdministrator, IsFixedLocalDrive, AclHelper.RestrictDirectory);
        }

        public static int RunCorrection(string[] args, string baseDirectory, Func<bool> isAdministrator, Func<string, bool> isValidTarget, Action<string, string> correct)
        {
            // Exit codes are checked in order: 2 for bad arguments, 3 when not elevated, 4 for an
            // invalid target, 1 when the correction throws.
            if (args.Length != 2 || !IsCorrectionCommand(args) || !AclHelper.IsValidAccountName(args[1]))
            {
                return 2;
            }
            if (!isAdministrator())
            {
                return 3;
            }
            string text = Path.GetFullPath(baseDirectory);
            // The target must exist, contain the program file and pass the drive check before any
            // rights are changed.
            if (!System.IO.Directory.Exists(text) || !File.Exists(Path.Combine(text, Resources.Messages.aGu())) || !isValidTarget(text))
            {
                return 4;
            }
            try
            {
                correct(text, args[1]);
                return 0;
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException || exception is IOException || exception is ArgumentException || exception is InvalidOperationException || exception is System.Security.AccessControl.PrivilegeNotHeldException || exception is SystemException)
            {
                return 1;
            }
        }

        private static bool IsAdministrator()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        private static bool IsFixedLocalDrive(string folder)
        {
            try
            {
                string path = Path.GetPathRoot(folder);
                // Empty roots and roots starting with the given prefix are rejected, and only
                // fixed drives are accepted.
                if (string.IsNullOrEmpty(path) || path.StartsWith(Resources.Messages.gN(), StringComparison.Ordinal))
                {
                    return false;
                }
                return new DriveInfo(path).DriveType == DriveType.Fixed;
            }
            catch (Exception exception) when (exception is ArgumentException || exception is IOException)
            {
                return false;
            }
        }

        public static ExportFormat RunElevatedProcess(string executable, string accountName, out string error)
        {
            error = Resources.Messages.a();
            // UseShellExecute is required for the Verb to take effect.
            ProcessStartInfo startInfo = new ProcessStartInfo(executable, Resources.Messages.agB() + accountName)
            {
                UseShellExecute = true,
                Verb = Resources.Messages.agb(),
                WindowStyle = ProcessWindowStyle.Hidden
            };
            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        error = Resources.Messages.qe();
                        return ExportFormat.Pdf;
                    }
                    // The wait is capped at 120000 ms, two minutes; a timeout is reported as
                    // failure, and the process keeps running.
                    if (!process.WaitForExit(120000))
                    {
                        error = Localizer.Translate(Resources.Messages.agC());
                        return ExportFormat.Pdf;
                    }
                    if (process.ExitCode == 0)
                    {
                        return ExportFormat.Csv;
                    }
                    error = Localizer.Format(Resources.Messages.agc(), process.ExitCode);
                    return ExportFormat.Pdf;
                }
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
            {
                return ExportFormat.Excel;
            }
            catch (Exception exception) when (exception is Win32Exception || exception is InvalidOperationException || exception is IOException)
            {
                error = exception.Message;
                return ExportFormat.Pdf;
            }
        }
    }
}
