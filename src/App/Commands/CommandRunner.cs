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
                    SortOrder kind = SortieErreur.Genre(valid, valid ? ComptesAD.App.Natif.GetFileType(handle) : 0);
                    if (kind == SortOrder.Descending)
                    {
                        consoleAttached = true;
                    }
                    else if (kind == SortOrder.Unsorted)
                    {
                        Console.SetError(SortieErreur.Ecrivain(Console.OpenStandardError()));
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
                string message = Localizer.Format(Resources.Messages.aGw(), MessageText.HeaderText, exception.Message);
                if (interactive)
                {
                    MessageDialog.Show(null, MessageText.FooterText, message, null);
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
                return SortieErreur.Genre(valid, valid ? ComptesAD.App.Natif.GetFileType(handle) : 0) == SortOrder.Unsorted;
            }
            catch (Exception exception) when (exception is EntryPointNotFoundException || exception is DllNotFoundException)
            {
                return false;
            }
        }
    }

    /// <summary>Sortie d'erreur du processus : genre du handle et flux d'écriture.</summary>
    public static class SortieErreur
    {
        /// <summary>
        /// Descending: a console (FILE_TYPE_CHAR). Unsorted: redirected to a file or a pipe
        /// (FILE_TYPE_DISK, FILE_TYPE_PIPE). Ascending: no valid handle or another type, for which
        /// the caller attaches to the parent console.
        /// </summary>
        public static SortOrder Genre(bool valide, int typeFichier)
        {
            if (!valide)
            {
                return SortOrder.Ascending;
            }
            switch (typeFichier)
            {
                case 2:
                    return SortOrder.Descending;
                case 1:
                case 3:
                    return SortOrder.Unsorted;
                default:
                    return SortOrder.Ascending;
            }
        }

        /// <summary>Writer flushed after every write, so nothing is lost if the process ends.</summary>
        public static TextWriter Ecrivain(Stream flux)
        {
            return new StreamWriter(flux) { AutoFlush = true };
        }
    }
}
