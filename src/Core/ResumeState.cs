/*
 * Decides whether an execution's saved state can still be resumed, and builds the identity fields
 * shown for each criterion. BuildState takes the last update date from the resume label or the
 * journal summary. If asked, it marks the state stale when another execution's state file was
 * written later; otherwise it does so once that date is over 12 hours old. Messages turns resource
 * keys into localized labels, and KindLabels gives FieldMapping each action kind's title.
 * BuildMapping fills fields per kind from chains of fallback sources.
 */
namespace Core
{
    /// <summary>
    /// État de reprise d'une exécution : validité, motif d'invalidité et date de dernière mise à jour.
    /// </summary>
    internal sealed class ResumeState
    {
        /// <summary>
        /// Starts true; only BuildState sets it to false, and always sets the reason at the same
        /// time.
        /// </summary>
        private bool isFresh = true;
        public bool IsFresh()
        {
            return isFresh;
        }
        private void SetIsFresh(bool value)
        {
            this.isFresh = value;
        }

        /// <summary>
        /// Motif d'invalidité de l'état de reprise quand <see cref="IsFresh"/> est faux, sinon null.
        /// </summary>
        private string reason;
        /// <summary>
        /// Returns the reason text kept in the reason field. It is only set by BuildState, together
        /// with a false IsFresh.
        /// </summary>
        public string ResumePath()
        {
            return this.reason;
        }
        private void SetResumePath(string value)
        {
            this.reason = value;
        }

        /// <summary>
        /// Holds either the non-empty resume label or the date stored in the journal; may be null.
        /// BuildState parses it for the age check.
        /// </summary>
        private string lastUpdate;
        public string LastUpdate()
        {
            return this.lastUpdate;
        }
        private void SetLastUpdate(string value)
        {
            this.lastUpdate = value;
        }
        public const int ExpiryHours = 12;
        public const string DelayMarker = "delai";
        public const string OtherAppMarker = "autreApplication";

        /// <summary>Lit le nombre d'entrées et la date de dernière mise à jour d'un fichier d'état.</summary>
        /// <param name="files">Accès aux fichiers.</param>
        /// <param name="path">Chemin du fichier.</param>
        /// <returns>
        /// Le nombre d'entrées et la date enregistrée, ou la paire nulle si le fichier est absent,
        /// sans liste d'entrées ou illisible.
        /// </returns>
        public static System.ValueTuple<int?, string> ReadFileSummary(FileSystem files, string path)
        {
            // A missing file gives the null pair without any read.
            if (!files.FileExists(path))
            {
                return new System.ValueTuple<int?, string>(null, null);
            }

            try
            {
                DataBag bag = Json.ParseObject(files.ReadAllText(path));
                // Entries must come back as a list; any other shape, or no value, gives the null
                // pair. For example, a document with a three-item list and no nested bag yields
                // (3, null).
                System.Collections.Generic.IReadOnlyList<object> entries = bag.Get(Resources.Messages.Ez(), null) as System.Collections.Generic.IReadOnlyList<object>;
                if (entries is null)
                {
                    return new System.ValueTuple<int?, string>(null, null);
                }

                // The date is read from a nested bag under the key also used for the execution
                // record, so the count can be known while the date is still null.
                return new System.ValueTuple<int?, string>(entries.Count, bag.GetBag(Resources.Messages.adZ())?.GetString(Resources.Messages.eY()));
            }
            catch (System.Exception ex) when (ex is ServiceException or System.FormatException or System.IO.IOException)
            {
                return new System.ValueTuple<int?, string>(null, null);
            }
        }

        /// <summary>
        /// Construit l'état de reprise d'une exécution. L'état n'est plus valable après 12 heures
        /// ou, si demandé, quand le fichier d'état d'une autre exécution est plus récent.
        /// </summary>
        /// <param name="paths">Chemins de l'application.</param>
        /// <param name="files">Accès aux fichiers.</param>
        /// <param name="clock">Source de l'heure courante.</param>
        /// <param name="executionName">Nom de l'exécution.</param>
        /// <param name="resume">Informations de reprise déjà connues, ou null.</param>
        /// <param name="checkOtherExecutions">Vrai pour comparer avec les fichiers d'état des autres exécutions.</param>
        public static ResumeState BuildState(
            AppPaths paths,
            FileSystem files,
            ProgressReporter clock,
            string executionName,
            ReportInfo resume,
            bool checkOtherExecutions)
        {
            string journalPath = StateFiles.BuildJournalPath(paths, executionName);
            string summaryPath = StateFiles.BuildSummaryPath(paths, executionName);
            ResumeState state = new ResumeState();

            // A non-empty resume label takes precedence over the journal. Otherwise the date comes
            // from the journal summary and may be null when the file is absent or unreadable.
            if (resume is not null && !string.IsNullOrEmpty(resume.Label))
            {
                state.SetLastUpdate(resume.Label);
            }
            else
            {
                state.SetLastUpdate(ResumeState.ReadFileSummary(files, journalPath).Item2);
            }

            if (checkOtherExecutions)
            {
                // Starting at MinValue means any existing own file sets the bar. If neither own
                // file exists, any other execution's state file counts as newer.
                System.DateTimeOffset latest = System.DateTimeOffset.MinValue;
                foreach (string candidate in new[]{summaryPath, journalPath})
                {
                    if (files.FileExists(candidate))
                    {
                        System.DateTimeOffset modified = files.GetLastWriteTime(candidate);
                        if (modified > latest)
                        {
                            latest = modified;
                        }
                    }
                }

                // The scan of other executions runs only when the config directory is set and
                // exists; otherwise only the age check applies.
                if (!string.IsNullOrEmpty(paths.ConfigDirectory) && files.DirectoryExists(paths.ConfigDirectory))
                {
                    foreach (string other in files.GetFiles(paths.ConfigDirectory, Resources.Messages.JX()))
                    {
                        System.Text.RegularExpressions.Match match = StateFiles.StateFileSuffixPattern.Match(
                            System.IO.Path.GetFileName(other));
                        // Group 3 of the suffix pattern holds the execution name and is compared
                        // ordinally. Files of this same execution never count. The first newer
                        // file of another execution ends the method, so the age check is skipped.
                        if (match.Success
                            && !string.Equals(match.Groups[3].Value, executionName, System.StringComparison.Ordinal)
                            && files.GetLastWriteTime(other) > latest)
                        {
                            state.SetIsFresh(false);
                            state.SetResumePath(Resources.Messages.adY());
                            return state;
                        }
                    }
                }
            }
            // A null or unparsable date leaves the state fresh. Both times are converted to UTC,
            // so offsets do not matter. For example, an update at 08:00 UTC checked at 20:30 UTC
            // is 12.5 hours old and is marked stale; exactly 12 hours stays fresh because the test
            // is strictly greater.
            System.DateTimeOffset? updatedAt = DateTimeFormatting.TryParseDateTimeOffset(state.LastUpdate());
            if (updatedAt is not null && (clock.CurrentTime().UtcDateTime - updatedAt.Value.UtcDateTime).TotalHours > 12.0)
            {
                state.SetIsFresh(false);
                state.SetResumePath(Resources.Messages.adz());
            }

            return state;
        }
    }

    /// <summary>
    /// Libellés et messages localisés des erreurs d'exécution.
    /// </summary>
    internal static class Messages
    {
        public const string RenamingKey = "Renommage";

        /// <summary>
        /// Each accessor calls Localizer.Translate on its resource key at every call, so the
        /// current culture at call time decides the text.
        /// </summary>
        public static string ErrorRenamingLabel()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aEB());
        }

        public static string ErrorRenamingDetail()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aEb());
        }

        public static string ErrorRenamingHint()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aEC());
        }

        public static string ErrorRenamingCode()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aEc());
        }

        public static string ServerErrorLabel()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aED());
        }

        public static string ServerErrorDetail()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aEd());
        }

        public static string ServerErrorHint()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aEE());
        }

        public static string ServerErrorCode()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aEe());
        }

        public static string FileErrorLabel()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aEF());
        }

        public static string FileErrorDetail()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aEf());
        }

        public static string FileErrorHint()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aEG());
        }

        public static string FileErrorCode()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aEg());
        }

        public static string TimeoutLabel()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aEH());
        }

        public static string FormatServerMessage(string value)
        {
            return global::App.Commands.Localizer.Format(Resources.Messages.aEh(), new object[]{value});
        }

        public static string FormatLabelMessage(string server)
        {
            // The server name is shortened by ShortServerName before it is placed into the format.
            return global::App.Commands.Localizer.Format(Resources.Messages.aEI(), new object[]{Messages.ShortServerName(server)});
        }

        public static string FormatHintMessage(string server)
        {
            return global::App.Commands.Localizer.Format(Resources.Messages.aEi(), new object[]{Messages.ShortServerName(server)});
        }

        public static string FormatCodeMessage(string value)
        {
            return global::App.Commands.Localizer.Format(Resources.Messages.aEJ(), new object[]{value});
        }

        public static string FormatIndexedMessage(int index, string text)
        {
            // Numbers are formatted with the invariant culture, so digits and signs do not change
            // with the user's locale.
            return global::App.Commands.Localizer.Format(Resources.Messages.aEj(), new object[]{index.ToString(System.Globalization.CultureInfo.InvariantCulture), text});
        }

        public static string FormatRangeMessage(int first, int second)
        {
            return global::App.Commands.Localizer.Format(Resources.Messages.aEK(), new object[]{
                    first.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    second.ToString(System.Globalization.CultureInfo.InvariantCulture)});
        }

        /// <summary>Normalise un nom de serveur : premier segment, en majuscules.</summary>
        public static string ShortServerName(string serveur)
        {
            // Null or empty input returns a fallback resource value and does not reach the
            // upper-casing.
            if (string.IsNullOrEmpty(serveur))
            {
                return Resources.Messages.qe();
            }

            // Only a dot after the first character cuts the name. For example, "alpha.beta" gives
            // "ALPHA", while ".alpha" keeps the whole string and gives ".ALPHA".
            int dot = serveur.IndexOf('.');
            return (dot > 0 ? serveur.Substring(0, dot) : serveur).ToUpperInvariant();
        }

        public static string TimeoutDetail()
        {
            return global::App.Commands.Localizer.Translate(Resources.Messages.aEk());
        }

        public static string DescribeKind(global::Access.ResultStatus kind)
        {
            // Only ResultStatus.a gets a translated text; A and B return raw resource values, and
            // any unlisted status returns the default one.
            switch (kind)
            {
                case global::Access.ResultStatus.A:
                    return Resources.Messages.Ec();
                case global::Access.ResultStatus.a:
                    return global::App.Commands.Localizer.Translate(Resources.Messages.aEL());
                case global::Access.ResultStatus.B:
                    return Resources.Messages.Ed();
                default:
                    return Resources.Messages.EE();
            }
        }

        public static global::Access.EventKind KindToOutcome(global::Access.ResultStatus kind)
        {
            // Every status outside the three listed cases maps to EventKind.Failed.
            switch (kind)
            {
                case global::Access.ResultStatus.A:
                    return global::Access.EventKind.B;
                case global::Access.ResultStatus.a:
                    return global::Access.EventKind.b;
                case global::Access.ResultStatus.B:
                    return global::Access.EventKind.Rejected;
                default:
                    return global::Access.EventKind.Failed;
            }
        }

        /// <summary>
        /// The dictionary is built once, when the static members initialize, so Translate runs only
        /// then and not at each lookup. Some entries use raw resource values. Kinds missing from
        /// the map fall back to EnumLabels in BuildMapping.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyDictionary<global::Access.ActionKind, string> KindLabels = new System.Collections.Generic.Dictionary<global::Access.ActionKind, string>
        {
            [global::Access.ActionKind.FindOrCreateContainer] = global::App.Commands.Localizer.Translate(Resources.Messages.aEl()),
            [global::Access.ActionKind.CreateGroup] = global::App.Commands.Localizer.Translate(Resources.Messages.aEM()),
            [global::Access.ActionKind.UpdateAttribute] = global::App.Commands.Localizer.Translate(Resources.Messages.aEm()),
            [global::Access.ActionKind.UpdateObject] = Resources.Messages.aEN(),
            [global::Access.ActionKind.RenamePage] = Resources.Messages.iA(),
            [global::Access.ActionKind.EditPage] = global::App.Commands.Localizer.Translate(Resources.Messages.aEn()),
            [global::Access.ActionKind.SyncObject] = Resources.Messages.aEO(),
            [global::Access.ActionKind.UpdateGroup] = global::App.Commands.Localizer.Translate(Resources.Messages.aEo()),
            [global::Access.ActionKind.ModifyObject] = global::App.Commands.Localizer.Translate(Resources.Messages.aEP()),
            [global::Access.ActionKind.SyncMembers] = global::App.Commands.Localizer.Translate(Resources.Messages.aEp()),
            [global::Access.ActionKind.SyncAllMembers] = global::App.Commands.Localizer.Translate(Resources.Messages.aEQ()),
            [global::Access.ActionKind.SavePage] = Resources.Messages.iC(),
            [global::Access.ActionKind.DeletePage] = Resources.Messages.ic(),
            [global::Access.ActionKind.ResolveDirectory] = global::App.Commands.Localizer.Translate(Resources.Messages.aEq())
        };
    }

    /// <summary>Champs d'identité d'un critère.</summary>
    internal sealed class FieldMapping
    {
        /// <summary>
        /// Every field starts from the same default resource value, so a field no branch of
        /// BuildMapping sets keeps that value. Getter and setter share a name and differ by
        /// overload.
        /// </summary>
        private string title = Resources.Messages.a();
        public string Title()
        {
            return this.title;
        }
        public void Title(string value)
        {
            this.title = value;
        }

        private string label = Resources.Messages.a();
        public string Label()
        {
            return this.label;
        }
        public void Label(string value)
        {
            this.label = value;
        }

        private string comment = Resources.Messages.a();
        public string Comment()
        {
            return this.comment;
        }
        public void Comment(string value)
        {
            this.comment = value;
        }

        private string code = Resources.Messages.a();
        public string Code()
        {
            return this.code;
        }
        public void Code(string value)
        {
            this.code = value;
        }

        private string status = Resources.Messages.a();
        public string Status()
        {
            return this.status;
        }
        public void Status(string value)
        {
            this.status = value;
        }

        private string reference = Resources.Messages.a();
        public string Reference()
        {
            return this.reference;
        }
        public void Reference(string value)
        {
            this.reference = value;
        }

        private string detail = Resources.Messages.a();
        public string Detail()
        {
            return this.detail;
        }
        public void Detail(string value)
        {
            this.detail = value;
        }

        /// <summary>
        /// Lit une valeur sous forme de chaîne. Repli chaîne vide ; une valeur non chaîne passe
        /// par <see cref="System.Convert.ToString(object, System.IFormatProvider)"/>.
        /// </summary>
        private static string ReadString(DataBag bag, string key)
        {
            // A null bag and a missing key both give the fallback value. Non-string values are
            // converted with the invariant culture.
            object value = bag?.Get(key, null);
            if (value is null)
            {
                return Resources.Messages.a();
            }

            return value as string ?? System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? Resources.Messages.a();
        }

        private static string JoinIdentity(string first, string second)
        {
            // Both parts must be non-empty, or the fallback value is returned. Only the first part
            // goes through EscapeDnValue; the second is appended as it is.
            return first.Length != 0 && second.Length != 0 ? Resources.Messages.Oe() + StringEscaper.EscapeDnValue(first) + Resources.Messages.n() + second : Resources.Messages.a();
        }

        /// <summary>Retrouve le participant d'un critère dans l'index, avec repli sur son nom.</summary>
        private static global::App.Accounts.Participant ResolveParticipant(EntryIndex index, global::App.Accounts.Record record)
        {
            string key;
            // CreateGroup criteria are looked up by a name key taken from the limit bag. Other
            // kinds use the key's Guid when present, and its alias as a name key otherwise.
            if (record.Domain() == global::Access.ActionKind.CreateGroup)
            {
                key = EntryIndex.BuildNameKey(record.Limit().GetString(Resources.Messages.hs()));
            }
            else
            {
                System.Guid id;
                System.Nullable<System.Guid> keyId = record.Key?.Id();
                key = keyId is not null ? EntryIndex.BuildKey(id = keyId.GetValueOrDefault()) : EntryIndex.BuildNameKey(record.Key?.Alias());
            }

            global::App.Accounts.Participant found = index.Find(key);
            if (found is not null)
            {
                return found;
            }

            // On an index miss, a participant is built from the alias, used as both first and
            // second value, so callers always get a non-null participant.
            string name = record.Key?.Alias() ?? Resources.Messages.a();
            return new global::App.Accounts.Participant(name, name, Resources.Messages.a(), null, null);
        }

        /// <summary>Identifiant de domaine d'un participant, d'après les dossiers du critère.</summary>
        private static string ResolveDomainId(System.Collections.Generic.IReadOnlyDictionary<string, global::App.Accounts.Dossier> dossiers, global::App.Accounts.Record record, global::App.Accounts.Participant participant, bool useOpened)
        {
            // Only participants whose Role equals one specific resource value get a dossier
            // lookup; all others get the fallback value.
            if (!string.Equals(participant.Role, Resources.Messages.dY(), System.StringComparison.Ordinal))
            {
                return Resources.Messages.a();
            }

            string expected = participant.Key ?? Resources.Messages.a();
            // Roles are scanned in order and the first match wins. The returned value is the raw
            // candidate, while the comparison with the participant key uses its Tree-mode
            // normalized form.
            foreach (string role in record.Roles())
            {
                // An unknown role leaves dossier null; ReadString then receives a null bag and
                // yields the fallback.
                dossiers.TryGetValue(role, out global::App.Accounts.Dossier dossier);

                // useOpened picks the OpenedOn bag (SyncAllMembers) over the ClosedOn bag.
                string candidate = ReadString(!useOpened ? dossier?.ClosedOn() : dossier?.OpenedOn(), Resources.Messages.dY());
                if (candidate.Length > 0 && string.Equals(global::App.Commands.TextNormalizer.NormalizeWithMode(candidate, global::App.Commands.ViewMode.Tree), expected, System.StringComparison.Ordinal))
                {
                    return candidate;
                }

                // The beneficiary's classification is tried only for dossiers with no holder.
                candidate = dossier?.Beneficiary()?.Classification ?? Resources.Messages.a();
                if (candidate.Length > 0 && dossier.Holder() is null && string.Equals(global::App.Commands.TextNormalizer.NormalizeWithMode(candidate, global::App.Commands.ViewMode.Tree), expected, System.StringComparison.Ordinal))
                {
                    return candidate;
                }
            }

            // With no match in any role, the participant key itself is returned, or the fallback
            // when that key is null.
            return expected;
        }

        /// <summary>
        /// Construit les champs d'identité d'un critère selon son type.
        /// </summary>
        public static FieldMapping BuildMapping(
            System.Collections.Generic.IReadOnlyDictionary<string, global::App.Accounts.Dossier> dossiers,
            EntryIndex index,
            global::App.Accounts.Record record)
        {
            FieldMapping mapping = new FieldMapping();
            string kindLabel;
            // The title comes from KindLabels when the kind is mapped, and from EnumLabels
            // otherwise.
            mapping.Title(Messages.KindLabels.TryGetValue(record.Domain(), out kindLabel) ? kindLabel : global::Access.EnumLabels.GetLabel(record.Domain()));
            DataBag limit = record.Limit();
            // This branch fills everything from the limit bag and leaves Code and Reference at
            // their defaults.
            if (record.Domain() == global::Access.ActionKind.FindOrCreateContainer)
            {
                string name = ReadString(limit, Resources.Messages.dX());
                mapping.Label(name);
                mapping.Comment(Resources.Messages.aEA() + name);
                mapping.Status(name);
                mapping.Detail(Resources.Messages.kN() + StringEscaper.EscapeDnValue(name) + Resources.Messages.n() + ReadString(limit, Resources.Messages.IM()));
                return mapping;
            }

            // These four kinds take their fields from a participant resolved through the index,
            // not from a dossier.
            if (record.Domain() == global::Access.ActionKind.CreateGroup || record.Domain() == global::Access.ActionKind.UpdateAttribute || record.Domain() == global::Access.ActionKind.SyncMembers || record.Domain() == global::Access.ActionKind.SyncAllMembers)
            {
                global::App.Accounts.Participant participant = ResolveParticipant(index, record);
                mapping.Label(participant.Second());
                mapping.Comment(participant.First());
                mapping.Status(ResolveDomainId(dossiers, record, participant, record.Domain() == global::Access.ActionKind.SyncAllMembers));
                mapping.Detail(participant.Third());
                return mapping;
            }

            global::App.Accounts.Dossier dossier = null;
            // Other kinds use only the dossier of the first role; with no roles, or an unknown
            // role, dossier stays null and every dossier-based source yields nothing.
            if (record.Roles().Count > 0)
            {
                dossiers.TryGetValue(record.Roles()[0], out dossier);
            }

            global::App.Accounts.Beneficiary beneficiary = dossier?.Beneficiary();
            DataBag opened = dossier?.OpenedOn();
            DataBag closed = dossier?.ClosedOn();
            DataBag start = record.Start;
            DataBag end = record.End;
            // Label tries, in order: the beneficiary name (or the end bag for SyncObject), then
            // the closed bag, then the limit bag. Each step runs only while Label is still empty.
            mapping.Label(record.Domain() != global::Access.ActionKind.SyncObject ? (beneficiary?.Name() ?? Resources.Messages.a()) : ReadString(end, Resources.Messages.hs()));
            if (mapping.Label().Length == 0)
            {
                mapping.Label(ReadString(closed, Resources.Messages.hs()));
            }

            if (mapping.Label().Length == 0)
            {
                mapping.Label(ReadString(limit, Resources.Messages.hs()));
            }

            // Comment tries the end bag first, then the beneficiary category, then the closed bag.
            mapping.Comment(ReadString(end, Resources.Messages.mD()));
            if (mapping.Comment().Length == 0)
            {
                mapping.Comment(beneficiary?.Category() ?? Resources.Messages.a());
            }

            if (mapping.Comment().Length == 0)
            {
                mapping.Comment(ReadString(closed, Resources.Messages.hT()));
            }

            mapping.Code(beneficiary?.Classification ?? Resources.Messages.a());
            // Status takes the closed bag's value whenever that bag exists, even when that value
            // is empty; the classification is used only without a closed bag.
            mapping.Status(closed is null ? (beneficiary?.Classification ?? Resources.Messages.a()) : ReadString(closed, Resources.Messages.dY()));
            if (record.Domain() == global::Access.ActionKind.SyncObject)
            {
                // SyncObject stops here: Detail comes from the end bag's names and Reference keeps
                // its default.
                mapping.Detail(JoinIdentity(ReadString(end, Resources.Messages.hT()), ReadString(end, Resources.Messages.IM())));
                return mapping;
            }

            // Each name part falls back from the start bag to the opened bag on its own. The last
            // name is read from the opened bag under a different key than the one used for start.
            string firstName = ReadString(start, Resources.Messages.hT());
            if (firstName.Length == 0)
            {
                firstName = ReadString(opened, Resources.Messages.hT());
            }

            string lastName = ReadString(start, Resources.Messages.IM());
            if (lastName.Length == 0)
            {
                lastName = ReadString(opened, Resources.Messages.mP());
            }

            mapping.Reference(JoinIdentity(firstName, lastName));
            // These two kinds keep only Reference; Detail stays at its default.
            if (record.Domain() == global::Access.ActionKind.DeletePage || record.Domain() == global::Access.ActionKind.ResolveDirectory)
            {
                return mapping;
            }

            // Each delegate name part falls back to the matching person part. For example, an end
            // bag with only a first name "X" gives X joined with the start last name.
            string delegateFirstName = ReadString(end, Resources.Messages.hT());
            if (delegateFirstName.Length == 0)
            {
                delegateFirstName = firstName;
            }

            string delegateLastName = ReadString(end, Resources.Messages.IM());
            if (delegateLastName.Length == 0)
            {
                delegateLastName = lastName;
            }

            mapping.Detail(JoinIdentity(delegateFirstName, delegateLastName));
            // For EditPage, the dossier's Owner can replace the title taken from KindLabels; any
            // other Owner value keeps it.
            if (record.Domain() == global::Access.ActionKind.EditPage && dossier is not null)
            {
                if (dossier.Owner() == global::Access.JobType.Move)
                {
                    mapping.Title(Messages.TimeoutDetail());
                }
                else if (dossier.Owner() == global::Access.JobType.Rename)
                {
                    mapping.Title(Resources.Messages.Iz());
                }
            }

            return mapping;
        }
    }
}
