/*
 * Helpers that act on an ErrorReport's storage and its user account connection. They look up and
 * save applicant fiches in the run's report file, set an account's password, and return translated
 * titles. CloseSession disposes the password it is given, so a password from GeneratePassword can
 * be handed to it without separate disposal.
 */
namespace Reporting
{
    internal static class AccountMaintenance
    {
        /// <summary>
        /// Returns null when GetFiche finds no fiche by that name in the report file.
        /// </summary>
        public static global::Access.ApplicantCategory? FindAccountInfo(ErrorReport report, string name) { return report.GetStorage().GetAuthority().GetFiche(report.ResolveReportFile(), name)?.Source; }
        public static string GetFailureTitle() { return global::App.Commands.Localizer.Translate(global::Resources.Messages.py()); }
        public static string GetSuccessTitle() { return global::App.Commands.Localizer.Translate(global::Resources.Messages.pZ()); }
        /// <summary>
        /// Takes ownership of password: it is disposed in every path, including when SetPassword
        /// throws.
        /// </summary>
        public static void CloseSession(ErrorReport report, string distinguishedName, global::Access.GeneratedPassword password)
        {
            try
            {
                // Records Password as the operation in progress while SetPassword runs. The reset
                // to None is skipped if SetPassword throws, so Password stays recorded for the
                // failure.
                report.SetExceptionInfo(DirectoryOperation.Password);
                report.GetUserAccount().SetPassword(distinguishedName, password.Chars);
                report.SetExceptionInfo(DirectoryOperation.None);
            }
            finally { password.Dispose(); }
        }

        /// <summary>
        /// The record's own password when it carries one, otherwise one generated at the configured
        /// strength. Its fiche is saved in the run's lot before it is returned; the caller disposes it.
        /// </summary>
        public static global::Access.GeneratedPassword GeneratePassword(ErrorReport report, string login, string principal, string displayName, string extraInfo, string firstName, string lastName, bool notify)
        {
            string passphrase = report.GetAppConfig().Passphrase;
            // A non-null Passphrase in the app config takes precedence and goes through the
            // storage's message factory. Otherwise a password is requested under the policy built
            // from the environment, the app's name kind, the login and the display name.
            global::Access.GeneratedPassword password = passphrase != null
                ? report.GetStorage().GetMessageFactory()(passphrase)
                : report.GetStorage().RequestFactory(global::Access.PasswordPolicy.FromRequest(report.GetEnvironment()), report.GetAppInfo().Names.Kind, login, displayName);
            try
            {
                report.GetStorage().GetAuthority().Save(report.ResolveReportFile(), global::Models.Applicant.Create(report.GetLogTarget().CurrentTime(), extraInfo, displayName, principal, login, null, report.GetLogOptions().Output().Serialize(password.Chars), notify, lastName, firstName));
            }
            catch
            {
                // On a failed save the password is disposed before rethrowing, because the caller
                // never receives it.
                password.Dispose();
                throw;
            }
            return password;
        }

        /// <summary>
        /// Stamps the record with the log target's current time and the app config's Description.
        /// </summary>
        public static void ClearAttribute(ErrorReport report, string name) { report.GetStorage().GetAuthority().Save(report.ResolveReportFile(), global::Models.Applicant.CreateMinimal(report.GetLogTarget().CurrentTime(), report.GetAppConfig().Description(), name)); }
    }
}
