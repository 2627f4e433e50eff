/*
 * Starts the program, checks a data folder before use and handles licence activation and crash
 * cleanup. Main sets the interface language from several candidates, forces the invariant culture
 * on threads, then hands off to a correction tool, a switch-driven command runner, or option
 * parsing followed by Program.Main. CrashReporter keeps one shared report reference and, once per
 * process, hooks process exit and unhandled exceptions so that report is closed and tracked
 * temporary paths are flushed. DossierChecker runs location, ownership and write checks in order,
 * reports the first failure through the attribute store and returns false. LicenceFactory refuses
 * activation whenever the session has a host.
 */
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
            // The current culture is captured here because the thread cultures are switched to
            // invariant further down, and the localizer still needs the user's real culture.
            CultureInfo culture = CultureInfo.CurrentCulture;
            global::AsyncCommands.LanguagePreference.SetCurrentLanguage(global::Core.LanguageResolver.FromWindowsLanguage(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName));
            // Language candidates are passed in this order: the command-line argument, an
            // environment variable, the saved preference, then the current preference just set
            // from the Windows UI language.
            global::App.Commands.Localizer.SetLanguage(global::Core.LanguageResolver.FirstAvailableLanguage(global::Core.LanguageResolver.FindLanguageArgument(args ?? Array.Empty<string>()), Environment.GetEnvironmentVariable(global::Resources.Messages.aGX()), global::AsyncCommands.LanguagePreference.GetSavedLanguage(), global::AsyncCommands.LanguagePreference.GetCurrentLanguage()), culture);
            // All later formatting and parsing on every thread uses the invariant culture, so
            // numbers and dates in output do not depend on the user's regional settings.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // Correction commands are checked first, so they run even when the arguments also
            // contain switches that CommandRunner would handle.
            if (global::App.Commands.CorrectionTool.IsCorrectionCommand(args))
            {
                return global::App.Commands.CorrectionTool.Run(args);
            }
            if (global::App.Commands.CommandOptions.ContainsSwitch(args))
            {
                return global::App.Commands.CommandRunner.Execute(args ?? Array.Empty<string>());
            }
            global::Directory.CommandLineOptions options;
            try
            {
                // A null args array is replaced by an empty one before parsing, as in the other
                // dispatch calls.
                options = global::Directory.CommandLineOptions.Parse(args ?? Array.Empty<string>());
            }
            catch (global::Core.ServiceException exception)
            {
                global::App.Commands.ConsoleLogger.LogMessage(global::App.Commands.Localizer.Translate(global::Resources.Messages.aGx()), exception.Message);
                // The exception's HTTP status becomes the exit code when it is nonzero; otherwise
                // 2 is returned, the same value as ExitCodeError.
                return (exception.HttpStatus() != 0) ? exception.HttpStatus() : 2;
            }
            if (options.DryRun())
            {
                // When DryRun is set, nothing runs: the program name and help text are logged and
                // the process exits with 0.
                global::App.Commands.ConsoleLogger.LogMessage(global::App.Commands.Localizer.Translate(global::Resources.Messages.aGY()), global::Directory.CommandLineOptions.ProgramName + global::Resources.Messages.aGy() + global::App.Commands.CommandOptions.HelpText);
                return 0;
            }
            return global::App.Commands.Program.Main(options);
        }
    }
}
namespace App.Commands
{
    /// <summary>
    /// Keeps the report shared by the crash and exit handlers, so they can close whichever report
    /// was registered last.
    /// </summary>
    public static class CrashReporter
    {
        /// <summary>
        /// Read and written only through Volatile, so handlers running on other threads see the
        /// latest report.
        /// </summary>
        private static BackgroundRunner currentReport;
        /// <summary>
        /// Becomes 1 after the first Register call; it stops the handlers from being attached more
        /// than once.
        /// </summary>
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
        /// Each call replaces the current report, but the handlers are attached only on the first
        /// call, because Interlocked.Exchange returns the old value 1 on every later call.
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
                    // Logging the exception is best effort; any failure, including a missing
                    // report or session, is swallowed so that SubmitCurrent still runs.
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
        /// Returns true when the report, its session or the token state is missing, and false only
        /// when IsTokenActive returns true.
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
                // Errors while closing are ignored, so the flush of tracked paths below always
                // runs, even during process exit.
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
            // Any non-default host stops activation: a failed result with a translated message is
            // returned and the activator is never called.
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
        /// <summary>
        /// Returns null instead of throwing when path creation fails with one of the listed
        /// exception types; any other exception still propagates.
        /// </summary>
        public static Core.AppPaths ResolveDossier(global::Directory.CommandLineOptions options, global::Directory.IAttributeStore store)
        {
            string database = options.Database();
            // Only in AllUsers mode, an empty database path is replaced by the data directory
            // taken from the store.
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
            // A store that is not read-only passes at once and none of the checks below run.
            if (!store.IsReadOnly)
            {
                return true;
            }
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
            // Removable and network locations are rejected before any path is resolved.
            if (kind == Access.TypeSupport.Amovible || kind == Access.TypeSupport.Reseau)
            {
                ReportCommand(store, LogMessages.BuildKindMessage(label, kind));
                return false;
            }
            Core.AppPaths paths = ResolveDossier(options, store);
            // If the paths could not be resolved, the check passes rather than fails.
            if (paths == null)
            {
                return true;
            }
            // Both the base and reports directories must resolve to the default kind; the first
            // directory with any other kind is reported and stops the check.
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
                // A locked listing fails at once, and the owner's account name appears in the
                // message.
                if (listing.IsLocked)
                {
                    ReportCommand(store, LogMessages.BuildOwnerMessage(label, text, true, ToAccountName(listing.Owner, nomCompte)));
                    return false;
                }
                if (!listing.IsEnabled)
                {
                    // A disabled listing fails unless dossierCree is set; in that case the details
                    // go into dossierOutilOuvert for the caller and the checks continue.
                    if (!dossierCree)
                    {
                        ReportCommand(store, LogMessages.BuildListMessage(label, listing.Entries, text, Resources.Messages.gX()));
                        return false;
                    }
                    dossierOutilOuvert = new OpenedDossier(label, text, LogMessages.BuildDetailedMessage(label, listing.Entries, text), LogMessages.BuildSummaryMessage(label, listing.Entries));
                }
                // The base directory checks run only if it already exists: it must be unlocked,
                // enabled and shared.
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

        /// <summary>
        /// Returns null for an empty owner, so the pair message above falls back to its resource
        /// string.
        /// </summary>
        private static string ToAccountName(string owner, Func<string, string> nomCompte)
        {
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

        /// <summary>
        /// Writes a probe file with a random GUID name and deletes it again. An
        /// UnauthorizedAccessException or IOException from either step gives false, so a file that
        /// was written but could not be deleted also counts as not writable. Other exceptions
        /// propagate.
        /// </summary>
        public static bool CanWriteFolder(string folder, Core.FileSystem files)
        {
            string path = folder;
            Guid guid = Guid.NewGuid();
            string text = Path.Combine(path, Resources.Messages.aGz() + guid.ToString(Resources.Messages.af(), CultureInfo.InvariantCulture) + Resources.Messages.agA());
            try
            {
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
        /// Read-only result of CheckDossierOpen when a newly created folder's listing is not
        /// enabled; it holds the path, account name, detailed command and summary note.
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

            public string DossierPath => dossierPath;

            public string AccountName => accountName;

            public ScriptCommand Report => report;

            public string Note => note;
        }
    }
}
