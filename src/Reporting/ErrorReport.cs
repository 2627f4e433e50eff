/*
 * Holds the collaborators and per-run state that an error report draws on, exposes them through
 * accessors, and derives settings, permission checks and result objects from them. The constructor
 * seeds the report id from the record's key and loads the excluded-name set once. The
 * allowed-group set and the report file path are computed on first use and then cached in fields.
 * Added messages are kept in a list and also written as steps to the run context. The result
 * factories stamp each Lookup with the current report id, and the report and event factories do so
 * only when no id is passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Access;
using ActiveDirectorySync;
using App.Accounts;
using App.Columns;
using App.Commands;
using Core;
using Models;
using Document = Models.Document;
using Dossier = Models.Dossier;
using Record = App.Accounts.Record;

namespace Reporting {
    internal sealed class ErrorReport {

        /// <summary>
        /// Null until GetSelectedFiles fills it on first use.
        /// </summary>
        private HashSet<string> selectedFiles;
        /// <summary>
        /// Cached by ResolveReportFile, so later calls skip the run-context and directory checks.
        /// </summary>
        private string reportFile;
        private readonly Document environment;
        private readonly IDirectoryClient userAccount;
        private readonly Record appConfig;
        private readonly ProgramContext hostInfo;
        private readonly RunContext logOptions;
        private readonly OperationRunner storage;
        /// <summary>
        /// Read at call time by the Create methods, so a SetReportId call affects only results
        /// built after it.
        /// </summary>
        private Guid? reportId;
        private readonly List<string> messages = new List<string>();
        private DirectoryOperation exceptionInfo;
        /// <summary>
        /// Built once in the constructor from the run context's configuration and never reassigned.
        /// </summary>
        private readonly HashSet<string> knownKeys;

        private string note;

        public ErrorReport(Document environment, IDirectoryClient userAccount, Record appConfig, ProgramContext hostInfo, RunContext logOptions, OperationRunner storage) {
            this.environment = environment;
            this.userAccount = userAccount;
            this.appConfig = appConfig;
            this.hostInfo = hostInfo;
            this.logOptions = logOptions;
            this.storage = storage;
            // The null-conditional leaves the id null when the record has no Key, instead of
            // throwing.
            this.SetReportId(appConfig.Key?.Id());
            this.knownKeys = DirectoryHelper2.GetExcludedNames(logOptions.Configuration);
        }

        public Document GetEnvironment() => this.environment;

        public IDirectoryClient GetUserAccount() => this.userAccount;

        public Record GetAppConfig() => this.appConfig;

        public ProgramContext GetHostInfo() => this.hostInfo;

        public RunContext GetLogOptions() => this.logOptions;

        public OperationRunner GetStorage() => this.storage;

        public Guid? GetReportId() => this.reportId;

        public void SetReportId(Guid? id) {
            this.reportId = id;
        }

        public List<string> GetMessages() => this.messages;

        public DirectoryOperation GetExceptionInfo() => this.exceptionInfo;

        public void SetExceptionInfo(DirectoryOperation info) {
            this.exceptionInfo = info;
        }

        public HashSet<string> GetKnownKeys() => this.knownKeys;

        public RootSettings GetAppInfo() {
            return this.GetLogOptions().Configuration;
        }

        public ProgressReporter GetLogTarget() {
            return this.GetLogOptions().Clock;
        }

        public InstallMode GetPlatformInfo() {
            return this.GetHostInfo().Kind();
        }

        public string GetExtension() {
            return this.GetHostInfo().Name();
        }

        public DataBag GetDetails() {
            return this.GetAppConfig().Limit();
        }

        /// <summary>
        /// A null Start gives a new empty bag that is not stored, so anything written to it is
        /// lost.
        /// </summary>
        public DataBag GetDetailsOrEmpty() {
            return this.GetAppConfig().Start ?? new DataBag();
        }

        /// <summary>
        /// The same fallback as GetDetailsOrEmpty, applied to End.
        /// </summary>
        public DataBag GetExtraDetails() {
            return this.GetAppConfig().End ?? new DataBag();
        }

        public string GetProductName() {
            return this.GetAppInfo().Cache.GetIdentifier();
        }

        public string GetProductVersion() {
            return this.GetAppInfo().Cache.GetDescription();
        }

        public string GetBuildId() {
            return this.GetAppInfo().Cache.GetReference();
        }

        /// <summary>
        /// Either condition is enough, and any non-null passphrase counts, even an empty one.
        /// </summary>
        public bool ShouldSuppress() {
            return this.GetAppInfo().Names.IsHidden || this.GetAppConfig().Passphrase != null;
        }

        public string Note {
            get { return this.note; }
            set { this.note = value; }
        }

        /// <summary>
        /// All three flags on the environment's contact must be set.
        /// </summary>
        public bool CanSendReport() {
            var contact = this.GetEnvironment().Contact();
            return contact.IsVerified && contact.IsAdmin && contact.IsEnabled;
        }

        /// <summary>
        /// Null when Code is empty. It is also null when Catalog is not an IDirectoryClient,
        /// because the as cast yields null.
        /// </summary>
        public IDirectoryClient CurrentUser {
            get {
                if (!string.IsNullOrEmpty(this.GetEnvironment().Code)) {
                    return this.GetEnvironment().Catalog as IDirectoryClient;
                }
                return null;
            }
        }

        /// <summary>
        /// Cached on the first call. If GetAllowedGroups returns null, it is called again next
        /// time.
        /// </summary>
        public HashSet<string> GetSelectedFiles() {
            return this.selectedFiles ?? (this.selectedFiles = DirectoryHelper2.GetAllowedGroups(this.GetUserAccount(), this.GetEnvironment()));
        }

        /// <summary>
        /// Checks run in order: an enabled host source wins. Next comes a bool stored under the
        /// details key. A missing or non-bool value falls through to the configuration's
        /// strict-limits flag.
        /// </summary>
        public bool IsAutoSendEnabled() {
            if (this.GetHostInfo().Source().IsEnabled()) {
                return true;
            }
            object value = this.GetDetails().Get(Resources.Messages.Er(), null);
            if (value is bool) {
                return (bool)value;
            }
            return this.GetAppInfo().Limits.IsStrict;
        }

        /// <summary>
        /// The message is added to the list before WriteStep runs, so it is kept even if that call
        /// throws.
        /// </summary>
        public void AddMessage(string message, Guid? id) {
            this.GetMessages().Add(message);
            this.GetLogOptions().WriteStep(message, id);
        }

        /// <summary>
        /// Resolution order: the cached value first, then a non-empty run-context name, then the
        /// newest matching file in the reports directory, and last a timestamped name.
        /// </summary>
        public string ResolveReportFile() {
            if (this.reportFile != null) {
                return this.reportFile;
            }

            if (!string.IsNullOrEmpty(this.GetLogOptions().Name())) {
                this.reportFile = this.GetLogOptions().Name();
                return this.reportFile;
            }

            FicheStore store = this.GetStorage().GetAuthority();
            string folder = store.Settings.ReportsDirectory;
            string found = null;

            // A missing or empty directory setting, or a directory that does not exist, skips the
            // scan and goes straight to the timestamped fallback.
            if (!string.IsNullOrEmpty(folder) && store.FileStorage.DirectoryExists(folder)) {
                var candidates = new List<string>();
                foreach (string file in store.FileStorage.GetFiles(folder, "*")) {
                    if (Path.GetFileName(file).EndsWith(Resources.Messages.QF() + this.GetExtension(), StringComparison.Ordinal)) {
                        candidates.Add(file);
                    }
                }

                // An ordinal sort followed by taking the last entry picks the lexicographically
                // greatest name. For example, from "a" and "b" with the suffix, the "b" file wins.
                if (candidates.Count > 0) {
                    candidates.Sort(StringComparer.Ordinal);
                    found = candidates[candidates.Count - 1];
                }
            }

            // Only a name is produced here and no file is created. Invariant culture keeps the
            // timestamp format independent of the machine's locale.
            this.reportFile = found ?? (this.GetLogTarget().CurrentTime().ToString(Resources.Messages.Qf(), CultureInfo.InvariantCulture) + Resources.Messages.QF() + this.GetExtension());
            return this.reportFile;
        }

        /// <summary>
        /// Explicit details win. Otherwise a set Note is wrapped by CreateDetails, and when there
        /// is no Note the details stay null.
        /// </summary>
        public Lookup CreateReport(Guid? id = null, DataBag details = null) => new Lookup(ResultStatus.A, null, null, id ?? this.GetReportId(), details ?? (this.Note == null ? null : CreateDetails(this.Note)));

        /// <summary>
        /// Unlike CreateReport, this ignores Note.
        /// </summary>
        public Lookup CreateEvent(Guid? id = null, DataBag details = null) => new Lookup(ResultStatus.a, null, null, id ?? this.GetReportId(), details);

        /// <summary>
        /// The details always hold attribut under a fixed key, even when it is null. A non-empty
        /// message is used as given. Otherwise the text is picked by matching code against five
        /// known codes, and the first of these formats attribut into its text. An unknown code
        /// becomes its own text.
        /// </summary>
        public Lookup CreateError(string code, string attribut = null, string message = null) {
            DataBag details = new DataBag();
            details[Resources.Messages.QG()] = attribut;
            string text = message;
            if (string.IsNullOrEmpty(text)) {
                if (code == Resources.Messages.Qg()) {
                    text = Localizer.Format(Resources.Messages.QJ(), new object[] { attribut });
                }
                else if (code == Resources.Messages.QH()) {
                    text = TitleKey();
                }
                else if (code == Resources.Messages.Qh()) {
                    text = MessageKey();
                }
                else if (code == Resources.Messages.QI()) {
                    text = CodeKey();
                }
                else if (code == Resources.Messages.Qi()) {
                    text = DetailKey();
                }
                else {
                    text = code;
                }
            }
            return new Lookup(ResultStatus.B, code, text, this.GetReportId(), details);
        }

        /// <summary>
        /// The message is passed through unchanged, with no fallback text lookup as in CreateError.
        /// </summary>
        public Lookup CreateFailure(string code, string message, DataBag details = null) => new Lookup(ResultStatus.Failed, code, message, this.GetReportId(), details);

        /// <summary>
        /// Returns a bag with the note as its single entry.
        /// </summary>
        public static DataBag CreateDetails(string note) {
            DataBag details = new DataBag();
            details[Resources.Messages.Qj()] = note;
            return details;
        }

        /// <summary>
        /// Each key helper translates its resource on every call, and nothing is cached.
        /// </summary>
        public static string TitleKey() => Localizer.Translate(Resources.Messages.Qc());

        public static string MessageKey() => Localizer.Translate(Resources.Messages.QD());

        public static string CodeKey() => Localizer.Translate(Resources.Messages.Qd());

        public static string DetailKey() => Localizer.Translate(Resources.Messages.QE());

        /// <summary>
        /// Unlike the other four key helpers, this one is not among CreateError's fallback texts.
        /// </summary>
        public static string StackKey() => Localizer.Translate(Resources.Messages.Qe());
    }
}
