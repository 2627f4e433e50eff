namespace Reporting
{
    internal static class AccountMaintenance
    {
        /// <summary>
        /// Null when no stored record exists for the name.
        /// </summary>
        public static global::Access.ApplicantCategory? FindAccountInfo(ErrorReport report, string name) { return report.GetStorage().GetAuthority().Find(report.ResolveReportFile(), name)?.State; }
        public static string GetFailureTitle() { return global::App.Commands.Localizer.Translate(global::Resources.Messages.py()); }
        public static string GetSuccessTitle() { return global::App.Commands.Localizer.Translate(global::Resources.Messages.pZ()); }
        /// <summary>
        /// The generated password is disposed even when SetPassword throws. The phase is reset to
        /// None only on success.
        /// </summary>
        public static void CloseSession(ErrorReport report, string distinguishedName, global::Access.GeneratedPassword password)
        {
            try
            {
                report.SetExceptionInfo(DirectoryOperation.Password);
                report.GetUserAccount().SetPassword(distinguishedName, password.Chars);
                report.SetExceptionInfo(DirectoryOperation.None);
            }
            finally { password.Dispose(); }
        }

        /// <summary>
        /// Saves a minimal record for the name, stamped with the log target's current time and the
        /// configured user name.
        /// </summary>
        public static void ClearAttribute(ErrorReport report, string name) { report.GetStorage().GetAuthority().Save(report.ResolveReportFile(), global::Models.Applicant.CreateMinimal(report.GetLogTarget().CurrentTime(), report.GetAppConfig().UserName, name)); }
    }
}
