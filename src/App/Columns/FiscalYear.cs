#nullable enable

namespace App.Columns
{
    /// <summary>
    /// Calcul de l'année scolaire et des identifiants proposés pour les comptes.
    /// </summary>
    public static class FiscalYear
    {
        /// <summary>
        /// Année scolaire d'une date, le cycle débutant le 1er août.
        /// </summary>
        public static int GetSchoolYear(global::System.DateTimeOffset date)
        {
            // Month and Year are read in the offset the value carries, not in UTC. For example, 15
            // July 2024 gives 2023 and 1 August 2024 gives 2024.
            return date.Month >= 8 ? date.Year : date.Year - 1;
        }

        /// <summary>
        /// Année scolaire de la date fournie par <paramref name="reporter"/>.
        /// </summary>
        public static int GetSchoolYear(global::Core.ProgressReporter reporter)
        {
            return global::App.Columns.FiscalYear.GetSchoolYear(reporter.CurrentTime());
        }

        /// <summary>
        /// Renvoie au plus <paramref name="maximum"/> comptes, chacun complété par
        /// l'identifiant proposé pour sa fiche, ou sans identifiant si aucun n'est proposé.
        /// </summary>
        public static global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Account> ProposeIdentifiers(global::App.Accounts.AccountGroup group, global::Models.RootSettings? configuration, int maximum, global::System.Func<global::Models.Document2, string?>? identifiantPropose)
        {
            // A maximum of zero or below falls back to five accounts.
            if (maximum <= 0) {
                maximum = 5;
            }
            // A null group gives empty lists, so the result is then empty.
            global::System.Collections.Generic.IReadOnlyList<global::App.Accounts.Account> accounts = group?.Children() ?? global::System.Array.Empty<global::App.Accounts.Account>();
            global::System.Collections.Generic.IReadOnlyList<global::Models.Document2> documents = group?.Items() ?? global::System.Array.Empty<global::Models.Document2>();
            global::System.Collections.Generic.List<global::App.Accounts.Account> result = new global::System.Collections.Generic.List<global::App.Accounts.Account>();
            for (int i = 0; i < accounts.Count && i < maximum; ++i) {
                global::App.Accounts.Account account = accounts[i];
                global::Models.Document2? document = null;
                // Records are matched by position and used only when their revision equals the
                // account number. A shorter or misaligned record list falls back to a record built
                // from the account's number, title, owner and region.
                if (i < documents.Count && documents[i].GetRevision() == account.Number()) {
                    document = documents[i];
                }
                document ??= new global::Models.Document2(global::Resources.Messages.a(), account.Number(), global::Resources.Messages.a(), account.Title(), account.Title(), global::Resources.Messages.a(), account.Owner(), account.Region(), global::Resources.Messages.a(), global::Resources.Messages.a(), global::System.Array.Empty<string>(), global::Resources.Messages.a(), global::System.Array.Empty<string>(), global::Resources.Messages.a(), null, global::Access.DepartureStatus.Present, global::Access.EnrollmentStatus.Valid, global::System.Array.Empty<string>(), global::System.Array.Empty<string>(), global::System.Array.Empty<string>(), null, null);
                string? identifier = null;
                // The callback runs only when it and the configuration are both given and the
                // record has a non-empty footer and a non-empty description.
                if (identifiantPropose is not null && configuration is not null && document.GetFooter().Length > 0 && document.GetDescription().Length > 0) {
                    try {
                        identifier = identifiantPropose(document);
                    }
                    catch (global::System.Exception) {
                        // If the callback throws, that account gets no proposal, and the loop goes
                        // on with the next account.
                        identifier = null;
                    }
                }
                // The output keeps the order of the group's accounts.
                result.Add(account.WithIdentifier(identifier));
            }
            return result;
        }
    }
}
