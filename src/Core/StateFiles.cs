/*
 * Locates and names execution state files, holds the context read from a submission, and writes
 * and reads the CSV export of a dossier's accounts. StateFiles builds the journal and summary
 * paths and, with a regex whose group 3 carries the execution name, finds state files. ResumeState
 * uses the same pattern to spot other executions. ExportFormatter builds the export text in memory
 * and writes it in one call, and reads it back line by line into ColumnSet records.
 */
namespace Core
{
    /// <summary>
    /// Noms, chemins et recherche des fichiers d'état d'exécution.
    /// </summary>
    internal static class StateFiles
    {
        /// <summary>Suffixe des fichiers d'état d'exécution.</summary>
        public const string StateFileSuffix = ".etat.jsonl";

        /// <summary>
        /// Both patterns are built once per process with CultureInvariant, so matching does not
        /// depend on the current culture.
        /// </summary>
        public static readonly System.Text.RegularExpressions.Regex StateFileNamePattern = new System.Text.RegularExpressions.Regex(
            Resources.Messages.aEr(), System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Group 3 of a match is taken as the execution name by FindLatestStateFile and by
        /// ResumeState.BuildState.
        /// </summary>
        public static readonly System.Text.RegularExpressions.Regex StateFileSuffixPattern = new System.Text.RegularExpressions.Regex(
            Resources.Messages.aES(), System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>Reconnaît un nom de fichier d'état.</summary>
        public static bool IsStateFileName(string name)
        {
            // Null or empty names return false without running the regex.
            return !string.IsNullOrEmpty(name) && StateFiles.StateFileNamePattern.IsMatch(name);
        }

        public static string BuildJournalPath(AppPaths paths, string executionName)
        {
            // Journal and summary paths differ only by the suffix appended to the execution name
            // under PrimaryFile.
            return System.IO.Path.Combine(paths.PrimaryFile, executionName + Resources.Messages.hq());
        }

        public static string BuildSummaryPath(AppPaths paths, string executionName)
        {
            return System.IO.Path.Combine(paths.PrimaryFile, executionName + Resources.Messages.Kb());
        }

        /// <summary>
        /// Chemin du fichier d'état le plus récent (ordre des noms) de l'exécution
        /// <paramref name="executionName"/>, ou null s'il n'y en a pas.
        /// </summary>
        public static string FindLatestStateFile(AppPaths paths, FileSystem files, string executionName)
        {
            // With no config directory set, or one that does not exist, there is nothing to search
            // and null is returned.
            if (string.IsNullOrEmpty(paths.ConfigDirectory) || !files.DirectoryExists(paths.ConfigDirectory))
            {
                return null;
            }

            string latestPath = null;
            string latestName = null;
            // The search pattern embeds the execution name; each hit is still checked by the
            // regex, and group 3 must equal the name exactly.
            foreach (string candidate in files.GetFiles(paths.ConfigDirectory,
                Resources.Messages.aER() + executionName + Resources.Messages.IX()))
            {
                string name = System.IO.Path.GetFileName(candidate);
                System.Text.RegularExpressions.Match match = StateFiles.StateFileSuffixPattern.Match(name);
                // The winner is the greatest file name by ordinal comparison, not by write time.
                if (match.Success
                    && string.Equals(match.Groups[3].Value, executionName, System.StringComparison.Ordinal)
                    && (latestName is null || string.CompareOrdinal(name, latestName) > 0))
                {
                    latestPath = candidate;
                    latestName = name;
                }
            }

            return latestPath;
        }
    }

    /// <summary>
    /// Contexte d'une exécution, tiré de sa soumission source.
    /// </summary>
    public sealed class ProgramContext
    {
        private readonly string name;
        public string Name()
        {
            return this.name;
        }

        private readonly global::Access.InstallMode kind;
        public global::Access.InstallMode Kind()
        {
            return this.kind;
        }

        private readonly global::App.Accounts.Flags source;
        public global::App.Accounts.Flags Source()
        {
            return this.source;
        }

        private readonly global::App.Accounts.Submission info;
        /// <summary>Soumission source.</summary>
        public global::App.Accounts.Submission Info()
        {
            return this.info;
        }

        /// <summary>
        /// All four values are read from the submission once, here; the getters return those values
        /// afterwards.
        /// </summary>
        public ProgramContext(global::App.Accounts.Submission submission)
        {
            this.info = submission;
            this.name = submission.Reference();
            this.kind = submission.Kind();
            this.source = submission.Location();
        }
    }

    /// <summary>
    /// Export CSV des comptes d'un dossier et relecture de ce fichier.
    /// </summary>
    public static class ExportFormatter
    {
        /// <summary>Produit le contenu CSV des comptes retenus, triés par nom, avec leurs groupes.</summary>
        /// <param name="dossier">Dossier source.</param>
        /// <returns>Le contenu CSV, en-tête compris.</returns>
        public static string FormatRecords(global::Models.Dossier dossier)
        {
            System.Collections.Generic.Dictionary<System.Guid, string> groupNames = new System.Collections.Generic.Dictionary<System.Guid, string>();
            // Group ids map to names; if an id appears twice, the later entry wins.
            foreach (global::Models.GroupEntry group in dossier.Lines())
            {
                groupNames[group.GroupId()] = group.Domain();
            }

            System.Collections.Generic.List<global::Models.DirectoryAccount> accounts = new System.Collections.Generic.List<global::Models.DirectoryAccount>();
            System.Collections.Generic.List<string> sortKeys = new System.Collections.Generic.List<string>();
            foreach (global::Models.DirectoryAccount account in dossier.Headers())
            {
                // Only Student and Staff accounts are exported; all other categories are dropped.
                if (account.GetStatus() == global::Access.AccountCategory.Student || account.GetStatus() == global::Access.AccountCategory.Staff)
                {
                    accounts.Add(account);
                    // The sort key is the Table-normalized account name, a separator, then the
                    // formatted id, so equal names are ordered by id. SortByKeys receives both
                    // lists, which this loop keeps at matching indexes.
                    sortKeys.Add(global::App.Commands.TextNormalizer.NormalizeWithMode(account.SamAccountName, global::App.Commands.ViewMode.Table) + Resources.Messages.PI() + account.GetAccountId().ToString(Resources.Messages.aa(), System.Globalization.CultureInfo.InvariantCulture));
                }
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(global::App.Columns.ColumnSet.ToHeaderLine()).Append(Resources.Messages.Iv());
            foreach (global::Models.DirectoryAccount account in global::App.Commands.CollectionHelpers.SortByKeys<global::Models.DirectoryAccount>(accounts, sortKeys))
            {
                System.Collections.Generic.List<string> groups = new System.Collections.Generic.List<string>();
                foreach (System.Guid groupId in account.ManagedGroups)
                {
                    // Group ids with no known name, or an empty name, are left out of the joined
                    // group list.
                    if (groupNames.TryGetValue(groupId, out string groupName) && !string.IsNullOrEmpty(groupName))
                    {
                        groups.Add(groupName);
                    }
                }

                // A non-empty phone value is shown in place of the common name.
                string shownName = string.IsNullOrEmpty(account.GetPhone()) ? account.CommonName : account.GetPhone();
                // Text values go through EscapeValue; the two flags are written as one of two
                // resource values.
                global::App.Columns.ColumnSet line = new global::App.Columns.ColumnSet(
                    JournalWriter.EscapeValue(account.SamAccountName),
                    JournalWriter.EscapeValue(shownName),
                    JournalWriter.EscapeValue(account.DistinguishedName),
                    account.IsDisabled() ? Resources.Messages.IV() : Resources.Messages.Iu(),
                    JournalWriter.EscapeValue(account.GetTitle()),
                    JournalWriter.EscapeValue(account.GetOfficeLocation()),
                    JournalWriter.EscapeValue(string.Join(Resources.Messages.PI(), groups)),
                    account.IsBlocked() ? Resources.Messages.IV() : Resources.Messages.Iu());
                builder.Append(line.Line()).Append(Resources.Messages.Iv());
            }

            return builder.ToString();
        }

        /// <summary>
        /// Écrit le fichier d'export des comptes.
        /// </summary>
        /// <param name="files">Accès aux fichiers.</param>
        /// <param name="path">Chemin du fichier.</param>
        /// <param name="dossier">Dossier source des comptes.</param>
        public static void WriteRecords(
            FileSystem files,
            string path,
            global::Models.Dossier dossier)
        {
            files.WriteAllText(path, ExportFormatter.FormatRecords(dossier), true);
        }

        /// <summary>
        /// Relit les lignes d'un fichier d'export ; la première ligne est ignorée si c'est l'en-tête.
        /// </summary>
        /// <param name="files">Accès aux fichiers.</param>
        /// <param name="path">Chemin du fichier d'export.</param>
        /// <returns>Les lignes lues.</returns>
        public static System.Collections.Generic.IReadOnlyList<global::App.Columns.ColumnSet> ReadRecords(FileSystem files, string path)
        {
            System.Collections.Generic.List<global::App.Columns.ColumnSet> records = new System.Collections.Generic.List<global::App.Columns.ColumnSet>();
            System.Collections.Generic.List<string> lines = TextBytes.SplitLines(files.ReadAllBytes(path));
            for (int index = 0; index < lines.Count; index++)
            {
                // Only the first line is compared with the header prefix; a matching line further
                // down is parsed like any other.
                if (index == 0 && lines[index].StartsWith(Resources.Messages.aEs(), System.StringComparison.Ordinal))
                {
                    continue;
                }

                global::App.Columns.ColumnSet record = global::App.Columns.ColumnSet.FromLine(lines[index]);
                // Lines that FromLine cannot parse return null and are dropped without error.
                if (record is not null)
                {
                    records.Add(record);
                }
            }

            return records;
        }
    }
}
