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
