/*
 * Drives one batch run at a time over a submission's records. StartSession or
 * OpenSessionWithContext builds or reloads a ProgressTracker, takes a file lock and a time-limited
 * lease in the store, and makes it the single active tracker. WaitForSnapshot then runs pending
 * records one by one through store.Fetch, logging each step to the tracker's event writer and
 * journal, renewing the lease, and pausing on conflicts, lost connection or too many failures. A
 * paused or interrupted run resumes from its saved envelope, summary and journal files, while
 * Complete, Discard, Stop and Shutdown finish or halt it. The shared state is the active field and
 * lastSession.
 */
namespace App.Columns
{
    public sealed class SessionManager
    {
        /// <summary>
        /// Limits applied by the class. ReserveLease, RenewLeaseIfNeeded, ProcessRecord,
        /// BuildSnapshot and WaitForSnapshot use the same numbers as literals: 30 and 20 minutes, 5
        /// failures, 20 attempts with a 0.1 rate, 50 items, and 2000 ms.
        /// </summary>
        public const int SessionLifetimeMinutes = 30;
        public const int ReloadIdleMinutes = 20;
        public const int MaxFailures = 5;
        public const int MinAttemptsForRate = 20;
        public const double FailureRateLimit = 0.1;
        public const int MaxHistoryItems = 50;
        public const int DefaultWaitMilliseconds = 2000;
        /// <summary>
        /// Reads and writes lease credentials, runs Execute and Fetch, and reports connection state
        /// and the endpoint used as the default tertiary label.
        /// </summary>
        private readonly global::Core.ISessionAdapter store;
        private readonly global::Core.AppPaths paths;
        private readonly global::Core.FileSystem fileSystem;
        /// <summary>
        /// Supplies the current time for leases, events, file stamps and journal rows.
        /// </summary>
        private readonly global::Core.ProgressReporter clock;
        private readonly FicheStore ficheStore;
        private readonly global::Access.IPasswordProtector formatter;
        private readonly global::Core.FileLogger logger;
        private readonly global::Core.Persister persister;
        /// <summary>
        /// The one tracker that WaitForSnapshot, Stop and Discard act on, or null when no run is
        /// open. It is set only after a start or open fully succeeds, and Close clears it.
        /// </summary>
        private global::Core.ProgressTracker active;
        /// <summary>
        /// The last session context seen. OpenSessionWithContext falls back to it when it reloads a
        /// tracker and no new context is given.
        /// </summary>
        private global::Core.Session lastSession;
        public SessionManager(global::Core.ISessionAdapter store, global::Core.AppPaths paths, global::Core.FileSystem fileSystem, global::Core.ProgressReporter clock, FicheStore ficheStore, global::Access.IPasswordProtector formatter, global::Core.FileLogger technique = null)
        {
            this.store = store;
            this.paths = paths;
            this.fileSystem = fileSystem;
            this.clock = clock;
            this.ficheStore = ficheStore;
            this.formatter = formatter;
            // When no logger is supplied, one is built over the plugins directory.
            logger = technique ?? (new global::Core.FileLogger(fileSystem, paths.PluginsDirectory, clock, null));
            persister = new global::Core.Persister(fileSystem, paths.TempDirectory, clock);
        }
        public FicheStore GetOptions() => ficheStore;
        public global::Core.Persister GetJournal() => persister;
        public string SessionId
        {
            // Null while no tracker is active.
            get => active?.GetSourceName();
        }
        public bool HasActiveSession() => active != null;
        public void SetContext(global::Core.Session session) => lastSession = session;
        /// <summary>
        /// The status defaults to 200, so callers pass 409 or 500 explicitly when they mean a
        /// different status.
        /// </summary>
        private static global::Core.ServiceException CreateError(string code, string message, int status = 200, global::Core.DataBag details = null) => new global::Core.ServiceException(code, message, status, details);
        /// <summary>
        /// True for either of the two codes. RenewLeaseIfNeeded, ProcessRecord and
        /// OpenSessionWithContext treat both alike and report gA() onward.
        /// </summary>
        private static bool IsConnectionError(string code) => code == global::Resources.Messages.PQ() || code == global::Resources.Messages.gA();
        /// <summary>
        /// Builds the 409 error raised when the stored lease belongs to another holder. The message
        /// names the lease code, label and start time, formatted with the invariant culture, and
        /// gains an extra translated sentence when the lease has expired. The details bag repeats
        /// these values plus the expired flag; since ReserveLease lets force override only an
        /// expired lease, the flag shows whether a forced retry can pass.
        /// </summary>
        private global::Core.ServiceException BuildConflictError(global::App.Accounts.ValidityPeriod lease)
        {
            bool expired = lease.HasExpired(clock);
            string message = global::App.Commands.Localizer.Format(global::Resources.Messages.adO(), new object[] { lease.Code(), lease.Label(), lease.ValidFrom().ToString(global::Resources.Messages.pk(), global::System.Globalization.CultureInfo.InvariantCulture) });
            if (expired)
                message += global::App.Commands.Localizer.Translate(global::Resources.Messages.ado());
            global::Core.DataBag details = new global::Core.DataBag();
            details[global::Resources.Messages.fV()] = lease.Code();
            details[global::Resources.Messages.En()] = lease.Label();
            details[global::Resources.Messages.GG()] = global::Core.DateTimeFormatting.Format(lease.ValidFrom(), true);
            details[global::Resources.Messages.pM()] = global::Core.DateTimeFormatting.Format(lease.ValidUntil(), true);
            details[global::Resources.Messages.pm()] = expired;
            return CreateError(global::Resources.Messages.kb(), message, 409, details);
        }
        /// <summary>
        /// Guards the public calls that need a running session. No active tracker and a different
        /// id raise two distinct errors. The id comparison is ordinal, so a difference in case
        /// counts as a mismatch.
        /// </summary>
        private global::Core.ProgressTracker RequireActive(string id)
        {
            if (active == null)
                throw CreateError(global::Resources.Messages.im(), global::Core.Messages.ErrorRenamingLabel());
            if (!string.Equals(active.GetSourceName(), id, global::System.StringComparison.Ordinal))
                throw CreateError(global::Resources.Messages.hS(), global::Core.Messages.ErrorRenamingDetail());
            return active;
        }
        /// <summary>
        /// Called from catch blocks and cleanup. A failing logger is swallowed so it cannot replace
        /// the exception being handled or stop Close and Complete halfway.
        /// </summary>
        private void LogError(string message, global::System.Exception exception)
        {
            try
            {
                logger.WriteEntry(message, exception);
            }
            catch (global::System.Exception )
            {
            }
        }
        /// <summary>
        /// Copies a session context onto a tracker and fills in anything still missing. Labels are
        /// only overwritten by non-empty values, and the tertiary label falls back to the store
        /// endpoint. A null policy is read from the JSON file at paths.LogFile. A missing file or
        /// unparsable content raises an error instead of leaving Policy null, which ReserveLease
        /// and the store calls need.
        /// </summary>
        private void ApplyContext(global::Core.ProgressTracker tracker, global::Core.Session contexte)
        {
            if (contexte != null)
            {
                tracker.Owner = contexte.GetOwner();
                tracker.Policy = contexte.GetPolicy();
                tracker.SetClosed(contexte.GetAutoRenew());
                if (!string.IsNullOrEmpty(contexte.GetOwner().Contact().Name))
                    tracker.SetPrimaryLabel(contexte.GetOwner().Contact().Name);
                if (!string.IsNullOrEmpty(contexte.GetOwner().Reference()))
                    tracker.SetSecondaryLabel(contexte.GetOwner().Reference());
                if (contexte.Secret != null)
                {
                    // A key the tracker loaded itself (ready flag set) is disposed before it is
                    // replaced. A key from the context is marked not ready, so Close will not
                    // dispose it.
                    if (tracker.IsReady())
                        tracker.Secret?.Dispose();
                    tracker.Secret = contexte.Secret;
                    tracker.SetReady(false);
                    // Dropping the context forces GetRunContext to rebuild it with the new key.
                    tracker.Context = null;
                }
            }
            // Filled on both paths, with or without a context.
            if (string.IsNullOrEmpty(tracker.GetTertiaryLabel()))
                tracker.SetTertiaryLabel(store.GetEndpoint());
            if (tracker.Policy == null)
            {
                if (!fileSystem.FileExists(paths.LogFile))
                    throw CreateError(global::Resources.Messages.hn(), global::App.Commands.Localizer.Translate(global::Resources.Messages.adP()));
                try
                {
                    tracker.Policy = global::Models.RootSettings.FromBag(global::Core.Json.ParseObject(fileSystem.ReadAllText(paths.LogFile)));
                }
                catch (global::System.Exception ex) when (ex is global::Core.ServiceException || ex is global::System.FormatException || ex is global::System.InvalidCastException)
                {
                    throw CreateError(global::Resources.Messages.kk(), global::App.Commands.Localizer.Format(global::Resources.Messages.adp(), new object[] { paths.LogFile }), 500);
                }
            }
        }
        /// <summary>
        /// Loads the signing key lazily from paths.CacheDirectory when none is set and that path
        /// exists as a file, and marks it ready because the tracker now owns it. Returns null when
        /// neither source yields a key.
        /// </summary>
        private global::App.Commands.SigningKey TryGetSigningKey(global::Core.ProgressTracker tracker)
        {
            if (tracker.Secret == null && fileSystem.FileExists(paths.CacheDirectory))
            {
                tracker.Secret = global::App.Commands.SigningKey.FromStore(fileSystem, paths.CacheDirectory);
                tracker.SetReady(tracker.Secret != null);
            }
            return tracker.Secret;
        }
        private global::App.Commands.SigningKey GetSigningKey(global::Core.ProgressTracker tracker)
        {
            // Unlike TryGetSigningKey, a missing key is an error here. ReserveLease and
            // ReleaseLease need the key to compute the holder fingerprint.
            return TryGetSigningKey(tracker) ?? throw CreateError(global::Resources.Messages.hP(), global::Core.Messages.FileErrorHint());
        }
        private global::Core.RunContext GetRunContext(global::Core.ProgressTracker tracker)
        {
            // The context is built once with the key available at that moment and is reused until
            // Close clears it or a session supplies another key.
            if (tracker.Context == null)
                tracker.Context = new global::Core.RunContext(tracker.Policy, clock, (label, id) => RecordProgress(tracker, label, id), tracker.GetCurrentCode(), tracker.GetSource().Kind(), paths, ficheStore, formatter, persister, TryGetSigningKey(tracker), tracker.Owner, tracker.IsClosed());
            return tracker.Context;
        }
        /// <summary>
        /// Every progress event passes through here, so a tracker without an open Writer is a 500
        /// error. Events keyed by JV(), as Pause, Complete, OpenSessionWithContext and Discard
        /// write them, are not passed to TrackStatus, so they never change a record's status.
        /// </summary>
        private void AppendEvent(global::Core.ProgressTracker tracker, global::Models.Individual entry)
        {
            if (tracker.Writer == null)
                throw CreateError(global::Resources.Messages.adQ(), global::Core.Messages.FileErrorCode(), 500);
            tracker.Writer.Write(entry);
            if (entry.Code != global::Resources.Messages.JV())
                tracker.TrackStatus(entry.Code, entry.Subject());
        }
        /// <summary>
        /// Callback given to RunContext. It is valid only while this tracker is active and
        /// ProcessRecord has set Notes to the record being fetched, so a call after the fetch, or
        /// for a closed tracker, fails with a 500 error. It logs an event of kind a for that record
        /// with the given label and id.
        /// </summary>
        private void RecordProgress(global::Core.ProgressTracker tracker, string label, global::System.Nullable<global::System.Guid> id)
        {
            if (active != tracker || tracker.Notes == null)
                throw CreateError(global::Resources.Messages.im(), global::Core.Messages.ErrorRenamingLabel(), 500);
            AppendEvent(tracker, new global::Models.Individual(clock.CurrentTime(), tracker.Notes, global::Access.EventKind.a, label, id, null, null, null, null));
        }
        /// <summary>
        /// Falls back to a() when the details are absent or lack the Qj() entry.
        /// </summary>
        private static string DescribeResult(Lookup result) => result.Details()?.GetString(global::Resources.Messages.Qj()) ?? global::Resources.Messages.a();
        /// <summary>
        /// Writes one journal row of 18 escaped columns for a record and phase; a tracker without
        /// an open Reader skips it silently. With no result r, the kind, label and reference
        /// columns keep the a() default. ReplayJournal later compares the kind and label columns
        /// with a rebuilt result to find rows that are missing.
        /// </summary>
        private void WriteJournal(global::Core.ProgressTracker tracker, global::App.Accounts.Record record, global::Core.FieldMapping mapping, string phase, Lookup r, string detail)
        {
            if (tracker.Reader == null)
                return;
            string kind = global::Resources.Messages.a();
            string label = global::Resources.Messages.a();
            string reference = global::Resources.Messages.a();
            if (r != null)
            {
                kind = global::Core.Messages.DescribeKind(r.Kind());
                label = r.Label() ?? global::Resources.Messages.a();
                reference = r.Reference() ?? global::Resources.Messages.a();
                // A result of kind A with no reference takes its text from the details instead.
                if (reference.Length == 0 && r.Kind() == global::Access.ResultStatus.A)
                    reference = DescribeResult(r);
            }
            string[] fields = new string[18]
            {
                global::Core.DateTimeFormatting.Format(clock.CurrentTime(), true),
                tracker.GetSourceName(),
                tracker.GetPrimaryLabel(),
                tracker.GetSecondaryLabel(),
                tracker.GetTertiaryLabel(),
                record.Name(),
                mapping.Title(),
                phase,
                mapping.Label(),
                mapping.Comment(),
                mapping.Code(),
                mapping.Status(),
                mapping.Reference(),
                mapping.Detail(),
                detail,
                kind,
                label,
                reference
            };
            // Every column is escaped before the row is built, the timestamp included.
            for (int i = 0; i < fields.Length; i++)
                fields[i] = global::Core.JournalWriter.EscapeValue(fields[i]);
            tracker.Reader.WriteEntry(new ProfileRecord(fields[0], fields[1], fields[2], fields[3], fields[4], fields[5], fields[6], fields[7], fields[8], fields[9], fields[10], fields[11], fields[12], fields[13], fields[14], fields[15], fields[16], fields[17]));
        }
        /// <summary>
        /// Sets the paused flag, keeps the code and message in Job for the next snapshot, and logs
        /// a ScriptStarted event carrying the code. The WaitForSnapshot loop ends when it sees the
        /// flag, and OpenSessionWithContext clears it again.
        /// </summary>
        private void Pause(global::Core.ProgressTracker tracker, string code, string message)
        {
            tracker.SetPaused(true);
            global::Core.DataBag details = new global::Core.DataBag();
            details[global::Resources.Messages.dU()] = code;
            details[global::Resources.Messages.du()] = message;
            tracker.Job = details;
            AppendEvent(tracker, new global::Models.Individual(clock.CurrentTime(), global::Resources.Messages.JV(), global::Access.EventKind.ScriptStarted, null, null, null, null, code, null));
        }
        /// <summary>
        /// Keeps only the last 50 events. With 73 collected, GetRange(23, 50) returns entries 23 to
        /// 72. The list is created fresh in each WaitForSnapshot call, so it holds only that call's
        /// records.
        /// </summary>
        private static global::Reporting2.PauseSnapshot BuildSnapshot(global::Core.ProgressTracker tracker, global::System.Collections.Generic.List<global::Core.DataBag> events, bool completed)
        {
            global::System.Collections.Generic.List<global::Core.DataBag> recent = events.Count > 50 ? events.GetRange(events.Count - 50, 50) : events;
            return new global::Reporting2.PauseSnapshot(tracker.GetSkipped(), tracker.GetFailed(), tracker.GetPending(), tracker.GetRetries(), tracker.GetCompleted(), tracker.GetTotal(), tracker.IsPaused(), tracker.Job, completed, recent.ToArray());
        }
        /// <summary>
        /// Takes the file lock once per tracker, named by the source name under the backup
        /// directory. It is held until Close disposes it.
        /// </summary>
        private void EnsureLock(global::Core.ProgressTracker tracker)
        {
            if (tracker.Cache == null)
                tracker.Cache = global::Core.FileLock.Acquire(fileSystem, paths.BackupDirectory, tracker.GetSourceName(), clock);
        }
        /// <summary>
        /// Writes a fresh lease for this tracker, running from its start time to 30 minutes from
        /// now. A lease held by another party (DiffersFrom on the secondary and primary labels)
        /// raises the conflict error unless it has expired and force is set: an unexpired foreign
        /// lease always conflicts, and an expired one conflicts when force is false. The holder is
        /// the credential's name, or the signing key's fingerprint when there is no credential,
        /// which then requires a key.
        /// </summary>
        private void ReserveLease(global::Core.ProgressTracker tracker, bool force, global::App.Accounts.Credential lu)
        {
            global::App.Accounts.ValidityPeriod lease = lu?.Secret;
            if (lease != null && lease.DiffersFrom(tracker.GetSecondaryLabel(), tracker.GetPrimaryLabel()))
            {
                if (!lease.HasExpired(clock) || !force)
                    throw BuildConflictError(lease);
            }
            global::System.DateTimeOffset now = clock.CurrentTime();
            global::App.Accounts.ValidityPeriod reserved = new global::App.Accounts.ValidityPeriod(tracker.GetSecondaryLabel(), tracker.GetPrimaryLabel(), tracker.GetSourceName(), tracker.GetStartedAt(), now.AddMinutes(30.0));
            string holder = lu?.Name() ?? GetSigningKey(tracker).ComputeDefaultFingerprint();
            store.Write(tracker.Policy, holder, reserved, false, force);
            // LastSeen holds the lease end, and RenewLeaseIfNeeded measures the time left against
            // it.
            tracker.SetLastSeen(now.AddMinutes(30.0));
        }
        /// <summary>
        /// With own set, the holder is this tracker's key fingerprint. Otherwise it is the stored
        /// credential's name, and nothing is written when there is no credential. The lease is
        /// cleared with the true flag when it matches this tracker's labels, or when own is set and
        /// no lease exists. When own is set and the lease belongs to another party, it is cleared
        /// with the false flag instead. A foreign lease with own unset is left alone.
        /// </summary>
        private void ReleaseLease(global::Core.ProgressTracker tracker, bool own)
        {
            global::App.Accounts.Credential credential = store.Read(tracker.Policy);
            string holder = own ? GetSigningKey(tracker).ComputeDefaultFingerprint() : credential?.Name();
            if (holder == null)
                return;
            global::App.Accounts.ValidityPeriod lease = credential?.Secret;
            if (lease != null && !lease.DiffersFrom(tracker.GetSecondaryLabel(), tracker.GetPrimaryLabel()) || lease == null & own)
                store.Write(tracker.Policy, holder, null, true, false);
            else if (own)
                store.Write(tracker.Policy, holder, null, false, false);
        }
        /// <summary>
        /// Renews only when fewer than 20 minutes remain of the 30-minute lease. For a lease
        /// reserved at minute 0 with LastSeen at minute 30, a check at minute 5 sees 25 minutes and
        /// returns true, while one at minute 12 sees 18 and reserves again without force. A
        /// conflict or connection error pauses the tracker and returns false; any other failure is
        /// logged and processing goes on.
        /// </summary>
        private bool RenewLeaseIfNeeded(global::Core.ProgressTracker tracker)
        {
            if ((tracker.GetLastSeen() - clock.CurrentTime()).TotalMinutes >= 20.0)
                return true;
            try
            {
                ReserveLease(tracker, false, store.Read(tracker.Policy));
                return true;
            }
            catch (global::Core.ServiceException ex) when (ex.ErrorCode() == global::Resources.Messages.kb())
            {
                Pause(tracker, global::Resources.Messages.kb(), global::Core.Messages.FormatCodeMessage(ex.Message));
                return false;
            }
            catch (global::Core.ServiceException ex) when (IsConnectionError(ex.ErrorCode()))
            {
                Pause(tracker, global::Resources.Messages.gA(), global::Core.Messages.FormatLabelMessage(tracker.GetTertiaryLabel()));
                return false;
            }
            catch (global::System.Exception ex)
            {
                LogError(global::App.Commands.Localizer.Translate(global::Resources.Messages.adq()), ex);
                return true;
            }
        }
        /// <summary>
        /// Tears down a tracker's resources in a fixed order: an optional lease release (errors are
        /// only logged), the writers and lock, the report directory, the owned key, and the run
        /// context. Failure paths call it on trackers that were only partly built, so null checks
        /// skip pieces that were never created.
        /// </summary>
        private void Close(global::Core.ProgressTracker tracker, bool release)
        {
            if (release && tracker.Policy != null)
            {
                try
                {
                    ReleaseLease(tracker, false);
                }
                catch (global::System.Exception ex)
                {
                    LogError(global::App.Commands.Localizer.Translate(global::Resources.Messages.adR()), ex);
                }
            }
            tracker.Writer?.Dispose();
            tracker.Reader?.Dispose();
            tracker.Cache?.Dispose();
            tracker.Writer = null;
            tracker.Reader = null;
            tracker.Cache = null;
            try
            {
                // The report directory is removed only when it exists and is empty: no files match
                // the JV() pattern and there are no subdirectories. Only the first item of each
                // listing is requested, so large directories are not enumerated in full.
                if (tracker.GetCurrentLabel().Length > 0 && fileSystem.DirectoryExists(tracker.GetCurrentLabel()) && (!fileSystem.GetFiles(tracker.GetCurrentLabel(), global::Resources.Messages.JV()).GetEnumerator().MoveNext() && !fileSystem.GetDirectories(tracker.GetCurrentLabel()).GetEnumerator().MoveNext()))
                    fileSystem.DeleteDirectory(tracker.GetCurrentLabel());
            }
            catch (global::System.IO.IOException ex)
            {
                LogError(global::App.Commands.Localizer.Translate(global::Resources.Messages.adr()), ex);
            }
            // Disposes only a key the tracker loaded itself; a key supplied by a session context
            // is left for its supplier.
            if (tracker.IsReady())
            {
                tracker.Secret?.Dispose();
                tracker.Secret = null;
                tracker.SetReady(false);
            }
            tracker.Context = null;
            // Closing a tracker that is not active leaves active untouched. StartSession and
            // OpenSessionWithContext rely on this when they clean up a tracker that never became
            // active.
            if (active == tracker)
                active = null;
        }
        /// <summary>
        /// Opens the summary event writer on CurrentTitle and the journal on CurrentNote, and keeps
        /// any writer that is already open.
        /// </summary>
        private void EnsureWriters(global::Core.ProgressTracker tracker)
        {
            if (tracker.Writer == null)
                tracker.Writer = new global::Core.BlobWriter(fileSystem, tracker.GetCurrentTitle());
            if (tracker.Reader == null)
                tracker.Reader = new global::Core.JournalWriter(fileSystem, tracker.GetCurrentNote());
        }
        /// <summary>
        /// Stores only the file names of the journal and tag paths. LoadTracker joins them with
        /// paths.ConfigDirectory again when the run is reloaded.
        /// </summary>
        private global::Reporting2.ExecutionRecord BuildExecutionRecord(global::Core.ProgressTracker tracker) => new global::Reporting2.ExecutionRecord(1, new global::System.Nullable<global::System.DateTimeOffset> (tracker.GetStartedAt()), global::System.IO.Path.GetFileName(tracker.GetCurrentNote()), global::System.IO.Path.GetFileName(tracker.GetCurrentTag()), tracker.GetCurrentCode(), tracker.GetCursorState().Entries);
        /// <summary>
        /// Best-effort deletion used during cleanup. Empty paths are skipped and IO errors are only
        /// logged, so a missing or locked file does not stop the remaining deletions.
        /// </summary>
        private void TryDelete(string path)
        {
            if (path.Length == 0)
                return;
            try
            {
                fileSystem.DeleteFile(path);
            }
            catch (global::System.IO.IOException ex)
            {
                LogError(global::App.Commands.Localizer.Translate(global::Resources.Messages.adS()), ex);
            }
        }
        /// <summary>
        /// Starts a new run and makes it active. All checks run before anything is written: a valid
        /// state file name, no active tracker, owner not open and store not connected, matching
        /// kinds, and no existing summary file for the reference. Every file path comes from the
        /// start stamp and the reference. With stamp S and reference R, the run code is S + QF() +
        /// R and the report directory is that code under ReportsDirectory.
        /// </summary>
        public global::Core.UserProfile StartSession(global::App.Accounts.Submission submission, global::Core.Session session, bool force)
        {
            string reference = submission.Reference();
            if (!global::Core.StateFiles.IsStateFileName(reference))
                throw CreateError(global::Resources.Messages.hS(), global::Core.Messages.ErrorRenamingDetail());
            if (active != null)
                throw CreateError(global::Resources.Messages.hN(), global::Core.Messages.ErrorRenamingHint(), 409, null);
            if (session.GetOwner().IsOpen() || store.IsConnected())
                throw CreateError(global::Resources.Messages.ho(), global::Core.Messages.ServerErrorDetail(), 409);
            if (session.GetOwner().Mode != submission.Kind())
                throw CreateError(global::Resources.Messages.iH(), global::Core.Messages.ServerErrorHint(), 409);
            string summaryPath = global::Core.StateFiles.BuildSummaryPath(paths, reference);
            if (fileSystem.FileExists(summaryPath))
                throw CreateError(global::Resources.Messages.ads(), global::Core.Messages.ServerErrorLabel(), 409);
            // The context is remembered even if the start fails later.
            lastSession = session;
            global::Core.ProgressTracker tracker = new global::Core.ProgressTracker(submission);
            ApplyContext(tracker, session);
            global::System.DateTimeOffset now = clock.CurrentTime();
            string stamp = now.ToString(global::Resources.Messages.Qf(), global::System.Globalization.CultureInfo.InvariantCulture);
            tracker.SetStartedAt(now);
            // CurrentName holds the envelope path from BuildJournalPath, CurrentTitle the summary,
            // CurrentNote the journal opened by EnsureWriters, and CurrentTag the exported
            // records. The tag name carries the adT() prefix.
            tracker.SetCurrentName(global::Core.StateFiles.BuildJournalPath(paths, reference));
            tracker.SetCurrentTitle(summaryPath);
            tracker.SetCurrentNote(global::System.IO.Path.Combine(paths.ConfigDirectory, stamp + global::Resources.Messages.QF() + reference + global::Resources.Messages.IX()));
            tracker.SetCurrentTag(global::System.IO.Path.Combine(paths.ConfigDirectory, global::Resources.Messages.adT() + stamp + global::Resources.Messages.QF() + reference + global::Resources.Messages.IX()));
            tracker.SetCurrentCode(stamp + global::Resources.Messages.QF() + reference);
            tracker.SetCurrentLabel(global::System.IO.Path.Combine(paths.ReportsDirectory, tracker.GetCurrentCode()));
            // A lock failure closes without release, because no lease has been written yet.
            try
            {
                EnsureLock(tracker);
            }
            catch (global::System.Exception )
            {
                Close(tracker, false);
                throw;
            }
            // Records whether the lease was written, so a later failure releases it only in that
            // case.
            bool reserved = false;
            try
            {
                ReserveLease(tracker, force, store.Read(tracker.Policy));
                reserved = true;
                // The dossier from the store is written to the tag file and indexed into the
                // cursor state before the envelope is saved to the path that LoadTracker reads
                // back.
                global::Models.Dossier dossier = store.Execute(tracker.Policy, GetSigningKey(tracker));
                global::Core.ExportFormatter.WriteRecords(fileSystem, tracker.GetCurrentTag(), dossier);
                tracker.SetCursorState(global::Core.EntryIndex.FromSource(dossier, submission));
                new global::Reporting2.ExecutionEnvelope(submission, BuildExecutionRecord(tracker)).Save(fileSystem, tracker.GetCurrentName());
                EnsureWriters(tracker);
            }
            catch (global::System.Exception )
            {
                Close(tracker, reserved);
                foreach (string path in new string[4]
                {
                    tracker.GetCurrentName(),
                    tracker.GetCurrentTitle(),
                    tracker.GetCurrentNote(),
                    tracker.GetCurrentTag()
                })
                    TryDelete(path);
                throw;
            }
            // The tracker becomes active only after every step has succeeded.
            active = tracker;
            return new global::Core.UserProfile(reference, tracker.GetTotal(), tracker.GetCurrentNote(), tracker.GetCurrentTag(), tracker.GetCurrentCode());
        }
        /// <summary>
        /// Processes pending records of the active run for about waitMilliseconds (2000 when zero
        /// or negative) and reports progress. The elapsed time is checked after each record, so at
        /// least one record is processed and a slow Fetch can run past the limit. A run that is
        /// already paused, or that a lease renewal pauses, returns at once with no events.
        /// </summary>
        public global::Reporting2.PauseSnapshot WaitForSnapshot(string id, int waitMilliseconds)
        {
            global::Core.ProgressTracker tracker = RequireActive(id);
            if (waitMilliseconds <= 0)
                waitMilliseconds = 2000;
            global::System.Collections.Generic.List<global::Core.DataBag> events = new global::System.Collections.Generic.List<global::Core.DataBag>();
            if (tracker.IsPaused())
                return BuildSnapshot(tracker, events, false);
            global::System.Diagnostics.Stopwatch watch = global::System.Diagnostics.Stopwatch.StartNew();
            if (!RenewLeaseIfNeeded(tracker))
                return BuildSnapshot(tracker, events, false);
            while (!tracker.IsPaused())
            {
                // The pause flag is checked before each record, so Stop and ProcessRecord's pauses
                // end the loop.
                global::App.Accounts.Record record = tracker.FindNextPending();
                if (record == null)
                    break;
                ProcessRecord(tracker, record, events);
                if (watch.ElapsedMilliseconds >= waitMilliseconds)
                    break;
            }
            // With nothing pending and no pause, the run is finished. The snapshot is marked
            // completed and built before Complete closes the tracker and clears active; after
            // that, calls with this id fail in RequireActive.
            if (!tracker.IsPaused() && tracker.FindNextPending() == null)
            {
                global::Reporting2.PauseSnapshot snapshot = BuildSnapshot(tracker, events, true);
                Complete(tracker);
                return snapshot;
            }
            return BuildSnapshot(tracker, events, false);
        }
        /// <summary>
        /// Ping used after a failed fetch; an exception counts as not connected.
        /// </summary>
        private bool IsConnected()
        {
            try
            {
                return store.TryPing();
            }
            catch (global::System.Exception )
            {
                return false;
            }
        }
        /// <summary>
        /// Runs one record through the store and records the outcome. Before the fetch it writes a
        /// Pending event and an eY() journal row, and it sets Notes to the record so RecordProgress
        /// callbacks from the run context are accepted. Afterwards it logs the outcome event and
        /// the GF() journal row, adds a summary entry to events, updates the failure counters, and
        /// may pause the tracker.
        /// </summary>
        private void ProcessRecord(global::Core.ProgressTracker tracker, global::App.Accounts.Record record, global::System.Collections.Generic.List<global::Core.DataBag> events)
        {
            global::Core.FieldMapping mapping = global::Core.FieldMapping.BuildMapping(tracker.GetItemsByKey(), tracker.GetCursorState(), record);
            // A record whose last status is kind a, the kind RecordProgress writes, was in
            // progress when an earlier run stopped.
            bool wasInProgress = tracker.GetStatusByKey().TryGetValue(record.Name(), out global::Access.EventKind previous) && previous == global::Access.EventKind.a;
            AppendEvent(tracker, new global::Models.Individual(clock.CurrentTime(), record.Name(), global::Access.EventKind.Pending, null, null, null, null, null, null));
            WriteJournal(tracker, record, mapping, global::Resources.Messages.eY(), null, global::Resources.Messages.a());
            tracker.Notes = record.Name();
            Lookup result;
            // A ho() error is rethrown and aborts the snapshot. Any other service error becomes a
            // failed lookup carrying its code and message. Other exceptions are logged and turned
            // into a kI() lookup holding the log reference. Notes is cleared in every case.
            try
            {
                result = store.Fetch(record, tracker.GetEncoder(), GetRunContext(tracker));
            }
            catch (global::Core.ServiceException ex) when (ex.ErrorCode() == global::Resources.Messages.ho())
            {
                throw;
            }
            catch (global::Core.ServiceException ex)
            {
                result = Lookup.CreateWithReference(ex.ErrorCode(), ex.Message, record.Key?.Id());
            }
            catch (global::System.Exception ex)
            {
                // The reference returned by the log write goes into the failure message, so the
                // logged exception can be found.
                string logReference = logger.WriteEntry(global::Resources.Messages.adt() + record.Name() + global::Resources.Messages.EB() + global::Access.EnumLabels.GetLabel(record.Domain()) + global::Resources.Messages.adU(), ex);
                result = Lookup.CreateWithReference(global::Resources.Messages.kI(), global::Core.Messages.FormatServerMessage(logReference), null);
            }
            finally
            {
                tracker.Notes = null;
            }
            // A null result from Fetch is treated as a kI() lookup with the timeout label.
            if (result == null)
                result = Lookup.CreateWithReference(global::Resources.Messages.kI(), global::Core.Messages.TimeoutLabel(), null);
            // For a record that was in progress, a result of kind a becomes kind A. It keeps the
            // result's correlation id, or the record key's id when that is absent.
            if (wasInProgress && result.Kind() == global::Access.ResultStatus.a)
                result = new Lookup(global::Access.ResultStatus.A, null, null, result.CorrelationId() ?? record.Key?.Id(), result.Details());
            // The journal's details column takes the adu() value as text, or joins a list of
            // values with PI() using invariant formatting.
            string details = global::Resources.Messages.a();
            object detailValue = result.Details()?.Get(global::Resources.Messages.adu(), null);
            if (detailValue is string text)
            {
                details = text;
            }
            else if (detailValue is global::System.Collections.Generic.IReadOnlyList<object> items)
            {
                global::System.Collections.Generic.List<string> parts = new global::System.Collections.Generic.List<string>();
                foreach (object item in items)
                    parts.Add(global::System.Convert.ToString(item, global::System.Globalization.CultureInfo.InvariantCulture) ?? global::Resources.Messages.a());
                details = string.Join(global::Resources.Messages.PI(), parts);
            }
            global::Core.DataBag entry = new global::Core.DataBag();
            entry[global::Resources.Messages.adV()] = record.Name();
            entry[global::Resources.Messages.dw()] = mapping.Title();
            entry[global::Resources.Messages.dv()] = mapping.Label();
            entry[global::Resources.Messages.dW()] = mapping.Comment();
            entry[global::Resources.Messages.dY()] = mapping.Status();
            entry[global::Resources.Messages.EC()] = global::Core.Messages.DescribeKind(result.Kind());
            string message = result.Reference() ?? global::Resources.Messages.a();
            if (result.Kind() == global::Access.ResultStatus.A && message.Length == 0)
                message = DescribeResult(result);
            entry[global::Resources.Messages.du()] = message;
            // A failure with either connection code, or any failure while the ping fails, pauses
            // the run without appending an outcome event or touching the counters. The journal row
            // and the summary entry are still written.
            if (result.Kind() == global::Access.ResultStatus.Failed && (IsConnectionError(result.Label()) || !IsConnected()))
            {
                WriteJournal(tracker, record, mapping, global::Resources.Messages.GF(), result, global::Resources.Messages.a());
                events.Add(entry);
                Pause(tracker, global::Resources.Messages.gA(), global::Core.Messages.FormatLabelMessage(tracker.GetTertiaryLabel()));
                return;
            }
            // The outcome event is appended before the GF() journal row. If the run stops between
            // the two, ReplayJournal rewrites the missing row from the event on the next open.
            global::System.DateTimeOffset now = clock.CurrentTime();
            switch (result.Kind())
            {
                case global::Access.ResultStatus.A:
                    AppendEvent(tracker, new global::Models.Individual(now, record.Name(), global::Access.EventKind.B, null, result.CorrelationId(), null, null, null, null));
                    break;
                case global::Access.ResultStatus.Failed:
                    AppendEvent(tracker, new global::Models.Individual(now, record.Name(), global::Access.EventKind.Failed, null, null, result.Label() ?? global::Resources.Messages.a(), result.Reference() ?? global::Resources.Messages.a(), null, null));
                    break;
                case global::Access.ResultStatus.B:
                    object errorCode = result.Details()?.Get(global::Resources.Messages.QG(), null);
                    AppendEvent(tracker, new global::Models.Individual(now, record.Name(), global::Access.EventKind.Rejected, null, null, null, null, result.Label() ?? global::Resources.Messages.a(), errorCode != null ? global::System.Convert.ToString(errorCode, global::System.Globalization.CultureInfo.InvariantCulture) : null));
                    break;
                default:
                    AppendEvent(tracker, new global::Models.Individual(now, record.Name(), global::Access.EventKind.b, null, null, null, null, null, null));
                    break;
            }
            WriteJournal(tracker, record, mapping, global::Resources.Messages.GF(), result, details);
            events.Add(entry);
            // Waiting counts attempts, Remaining counts failures, and Processed counts consecutive
            // failures, which any non-failed result resets to 0. OpenSessionWithContext clears all
            // three when a run resumes.
            tracker.SetWaiting(tracker.GetWaiting() + 1);
            if (result.Kind() == global::Access.ResultStatus.Failed)
            {
                tracker.SetProcessed(tracker.GetProcessed() + 1);
                tracker.SetRemaining(tracker.GetRemaining() + 1);
                tracker.SetStatus(result.Reference() ?? global::Resources.Messages.a());
            }
            else
                tracker.SetProcessed(0);
            // Five consecutive failures pause the run. Otherwise the failure rate is checked from
            // 20 attempts on and must exceed 0.1: 2 failures in 20 give 0.1 and continue, 3 in 20
            // give 0.15 and pause, and 10 failures in 19 attempts do not reach the rate check yet.
            if (tracker.GetProcessed() >= 5)
            {
                Pause(tracker, global::Resources.Messages.adv(), global::Core.Messages.FormatIndexedMessage(5, tracker.GetStatus()));
            }
            else
            {
                if (tracker.GetWaiting() < 20 || (double)tracker.GetRemaining() / tracker.GetWaiting() <= 0.1)
                    return;
                Pause(tracker, global::Resources.Messages.adW(), global::Core.Messages.FormatRangeMessage(tracker.GetRemaining(), tracker.GetWaiting()));
            }
        }
        /// <summary>
        /// Finishes a run. It appends a SessionOpened event, releases the lease (as owner only for
        /// a draft source), builds the fiche export, closes without a second release, and deletes
        /// the envelope file at the BuildJournalPath path. Release and export failures are only
        /// logged so they do not stop Close. Once the envelope is gone, LoadTracker refuses the id.
        /// </summary>
        private void Complete(global::Core.ProgressTracker tracker)
        {
            AppendEvent(tracker, new global::Models.Individual(clock.CurrentTime(), global::Resources.Messages.JV(), global::Access.EventKind.SessionOpened, null, null, null, null, null, null));
            try
            {
                ReleaseLease(tracker, tracker.GetSource().IsDraft());
            }
            catch (global::System.Exception ex)
            {
                LogError(global::App.Commands.Localizer.Translate(global::Resources.Messages.adw()), ex);
            }
            try
            {
                // The run's lot of fiches gets its sheets: one per class, and a combined one for
                // several classes.
                new FicheExporter(ficheStore, paths, fileSystem, formatter, global::ComptesAD.Moteur.Donnees.DonneesEmbarquees.LoadText()).BuildFichesWithOptions(tracker.GetCurrentCode(), null, null, FormatSpec.Default);
            }
            catch (global::System.Exception ex)
            {
                LogError(global::App.Commands.Localizer.Translate(global::Resources.Messages.LogFichesExportFailure()), ex);
            }
            Close(tracker, false);
            TryDelete(tracker.GetCurrentName());
        }
        /// <summary>
        /// Requests a pause with code adX(). Calling it on a run that is already paused changes
        /// nothing.
        /// </summary>
        public void Stop(string id)
        {
            global::Core.ProgressTracker tracker = RequireActive(id);
            if (!tracker.IsPaused())
                Pause(tracker, global::Resources.Messages.adX(), global::Core.Messages.ServerErrorCode());
        }
        public global::Reporting2.IntPairSection OpenSession(string id, bool force) => OpenSessionWithContext(id, force, null);
        /// <summary>
        /// Resumes a run, either the active one or one reloaded from disk. An active tracker that
        /// is still running is just returned with its counts. A paused or reloaded tracker must
        /// pass the ResumeState freshness check, a connectivity check, the lock and the lease, and
        /// a reloaded one also has its journal repaired. The pause state and counters are then
        /// reset, and a ScriptEnded event marks the resumption.
        /// </summary>
        public global::Reporting2.IntPairSection OpenSessionWithContext(string id, bool force, global::Core.Session contexte)
        {
            if (!global::Core.StateFiles.IsStateFileName(id))
                throw CreateError(global::Resources.Messages.hS(), global::Core.Messages.ErrorRenamingDetail());
            // Rejected with the same ho() code as StartSession when the store is connected or the
            // supplied owner is open.
            if (store.IsConnected() || contexte?.GetOwner().IsOpen() == true)
                throw CreateError(global::Resources.Messages.ho(), global::Core.Messages.ServerErrorDetail(), 409);
            if (contexte != null)
                lastSession = contexte;
            bool loaded = false;
            global::Core.ProgressTracker tracker;
            if (active != null)
            {
                if (!string.Equals(active.GetSourceName(), id, global::System.StringComparison.Ordinal))
                    throw CreateError(global::Resources.Messages.hN(), global::Core.Messages.ErrorRenamingHint(), 409, null);
                tracker = active;
                if (contexte != null)
                    ApplyContext(tracker, contexte);
            }
            else
            {
                tracker = LoadTracker(id);
                loaded = true;
            }
            // Only an active tracker that is not paused counts as running, and it skips every
            // check below.
            bool running = !loaded && !tracker.IsPaused();
            if (!running)
            {
                global::Core.ReportInfo info = fileSystem.FileExists(tracker.GetCurrentTitle()) ? global::Core.ReportInfo.Parse(fileSystem.ReadAllBytes(tracker.GetCurrentTitle())) : null;
                global::Core.ResumeState state = global::Core.ResumeState.BuildState(paths, fileSystem, clock, id, info, loaded);
                if (!state.IsFresh())
                {
                    if (loaded)
                        Close(tracker, false);
                    global::Core.DataBag stateDetails = new global::Core.DataBag();
                    stateDetails[global::Resources.Messages.GH()] = state.ResumePath();
                    // The error details carry the resume path, and the message depends on whether
                    // that path equals adY().
                    throw CreateError(global::Resources.Messages.adx(), state.ResumePath() == global::Resources.Messages.adY() ? global::Core.Messages.FileErrorDetail() : global::Core.Messages.FileErrorLabel(), 409, stateDetails);
                }
                try
                {
                    // A reloaded tracker takes the given context, or the remembered lastSession
                    // when none is given.
                    if (loaded)
                        ApplyContext(tracker, contexte ?? lastSession);
                    global::App.Accounts.Credential credential;
                    try
                    {
                        // The not-connected error uses code gA(). The catch below therefore turns
                        // it, like a connection failure from Read, into one error that names the
                        // endpoint.
                        if (!IsConnected())
                            throw CreateError(global::Resources.Messages.gA(), global::Resources.Messages.ady());
                        credential = store.Read(tracker.Policy);
                    }
                    catch (global::Core.ServiceException ex) when (IsConnectionError(ex.ErrorCode()))
                    {
                        global::Core.DataBag connectionDetails = new global::Core.DataBag();
                        connectionDetails[global::Resources.Messages.ft()] = tracker.GetTertiaryLabel();
                        throw CreateError(global::Resources.Messages.gA(), global::Core.Messages.FormatHintMessage(tracker.GetTertiaryLabel()), 200, connectionDetails);
                    }
                    // The lock, lease, writers and replay run in this order, because ReplayJournal
                    // needs the writers open.
                    EnsureLock(tracker);
                    ReserveLease(tracker, force, credential);
                    EnsureWriters(tracker);
                    if (loaded)
                        ReplayJournal(tracker);
                }
                catch (global::System.Exception )
                {
                    // Only a reloaded tracker is closed on failure; an active paused one stays
                    // active.
                    if (loaded)
                        Close(tracker, false);
                    throw;
                }
            }
            active = tracker;
            int done = tracker.CountDone();
            // Resuming clears the pause, its Job details and the failure counters, so the
            // 5-failure and rate limits start over.
            if (!running)
            {
                AppendEvent(tracker, new global::Models.Individual(clock.CurrentTime(), global::Resources.Messages.JV(), global::Access.EventKind.ScriptEnded, null, null, null, null, null, null));
                tracker.SetPaused(false);
                tracker.Job = null;
                tracker.SetProcessed(0);
                tracker.SetWaiting(0);
                tracker.SetRemaining(0);
                tracker.SetCursor(0);
            }
            return new global::Reporting2.IntPairSection(tracker.GetCompleted(), done);
        }
        /// <summary>
        /// Repairs the journal after a reload. From the summary events it keeps the latest terminal
        /// event per record, since later events overwrite earlier ones, and rebuilds a Lookup from
        /// it. It writes a GF() row for each terminal record whose journal row lacks that kind and
        /// label.
        /// </summary>
        private void ReplayJournal(global::Core.ProgressTracker tracker)
        {
            if (tracker.Reader == null || !fileSystem.FileExists(tracker.GetCurrentTitle()))
                return;
            global::System.Collections.Generic.Dictionary<string, global::Models.Individual> latest = new global::System.Collections.Generic.Dictionary<string, global::Models.Individual>(global::System.StringComparer.Ordinal);
            foreach (global::Models.Individual saved in global::Core.BlobWriter.LoadRecords(fileSystem, tracker.GetCurrentTitle()))
            {
                // Events keyed by JV() and events that are not terminal are ignored.
                if (saved.Code != global::Resources.Messages.JV() && global::Core.ProgressTracker.IsTerminal(saved.Subject()))
                    latest[saved.Code] = saved;
            }
            global::System.Collections.Generic.IReadOnlyDictionary<string, ProfileRecord> written = global::Core.ArchiveLoader.LoadEntries(fileSystem, tracker.GetCurrentNote());
            foreach (global::App.Accounts.Record record in tracker.GetEntries())
            {
                if (tracker.GetStatusByKey().TryGetValue(record.Name(), out global::Access.EventKind status) && global::Core.ProgressTracker.IsTerminal(status) && latest.TryGetValue(record.Name(), out global::Models.Individual last))
                {
                    Lookup result = last.Subject() switch
                    {
                        global::Access.EventKind.B => Lookup.CreateDetailed(last.ExternalId(), null),
                        global::Access.EventKind.b => Lookup.CreateFromId(last.ExternalId()),
                        global::Access.EventKind.Rejected => Lookup.CreateWithAttribute(last.MotherName() ?? global::Resources.Messages.a(), last.Birthplace()),
                        _ => Lookup.CreateWithReference(last.Suffix() ?? global::Resources.Messages.a(), last.FatherName() ?? global::Resources.Messages.a(), last.ExternalId()),
                    };
                    // Part16 and Part17 hold the kind and label columns that WriteJournal wrote; a
                    // matching row means nothing is missing.
                    if (written.TryGetValue(record.Name(), out ProfileRecord line) && string.Equals(line.Part16, global::Core.Messages.DescribeKind(result.Kind()), global::System.StringComparison.Ordinal) && string.Equals(line.Part17, result.Label() ?? global::Resources.Messages.a(), global::System.StringComparison.Ordinal))
                        continue;
                    WriteJournal(tracker, record, global::Core.FieldMapping.BuildMapping(tracker.GetItemsByKey(), tracker.GetCursorState(), record), global::Resources.Messages.GF(), result, global::Resources.Messages.a());
                }
            }
        }
        /// <summary>
        /// Rebuilds a tracker from the envelope saved at the BuildJournalPath path. That file must
        /// exist, and a summary for which HasAny is true rejects the id. Missing envelope values
        /// fall back: the start time to now, the journal path to the latest state file or a newly
        /// stamped name, and the run code to the journal file's name without extension. The tag
        /// path is set only when the envelope records one. Per-record statuses are restored from
        /// the summary.
        /// </summary>
        private global::Core.ProgressTracker LoadTracker(string id)
        {
            string journalPath = global::Core.StateFiles.BuildJournalPath(paths, id);
            string summaryPath = global::Core.StateFiles.BuildSummaryPath(paths, id);
            if (!fileSystem.FileExists(journalPath))
                throw CreateError(global::Resources.Messages.hS(), global::Core.Messages.ErrorRenamingDetail());
            global::Core.ReportInfo info = fileSystem.FileExists(summaryPath) ? global::Core.ReportInfo.Parse(fileSystem.ReadAllBytes(summaryPath)) : null;
            if (info != null && info.HasAny())
                throw CreateError(global::Resources.Messages.hS(), global::Core.Messages.ErrorRenamingDetail());
            global::Reporting2.ExecutionEnvelope envelope = global::Reporting2.ExecutionEnvelope.Load(fileSystem, journalPath);
            global::Reporting2.ExecutionRecord execution = envelope.Execution;
            global::Core.ProgressTracker tracker = new global::Core.ProgressTracker(envelope.Info());
            tracker.SetCurrentName(journalPath);
            tracker.SetCurrentTitle(summaryPath);
            global::System.Nullable<global::System.DateTimeOffset> started = execution?.Timestamp();
            tracker.SetStartedAt(started.HasValue ? started.GetValueOrDefault() : clock.CurrentTime());
            if (execution != null && execution.Nom().Length > 0)
                tracker.SetCurrentNote(global::System.IO.Path.Combine(paths.ConfigDirectory, execution.Nom()));
            else
            {
                string notePath = global::Core.StateFiles.FindLatestStateFile(paths, fileSystem, id);
                if (notePath == null)
                    notePath = global::System.IO.Path.Combine(paths.ConfigDirectory, clock.CurrentTime().ToString(global::Resources.Messages.Qf(), global::System.Globalization.CultureInfo.InvariantCulture) + global::Resources.Messages.QF() + id + global::Resources.Messages.IX());
                tracker.SetCurrentNote(notePath);
            }
            if (execution != null && execution.Owner().Length > 0)
                tracker.SetCurrentTag(global::System.IO.Path.Combine(paths.ConfigDirectory, execution.Owner()));
            tracker.SetCurrentCode(execution != null && execution.Note().Length > 0 ? execution.Note() : global::System.IO.Path.GetFileNameWithoutExtension(tracker.GetCurrentNote()));
            tracker.SetCurrentLabel(global::System.IO.Path.Combine(paths.ReportsDirectory, tracker.GetCurrentCode()));
            tracker.SetCursorState(global::Core.EntryIndex.FromMeta(execution));
            if (info != null)
            {
                foreach (string key in info.Names())
                    tracker.TrackStatus(key, info.Codes()[key]);
            }
            return tracker;
        }
        /// <summary>
        /// Ends a run without finishing it. For the active run it logs an AccessOpened event,
        /// closes with lease release and returns the skipped count. Otherwise the same checks as
        /// LoadTracker apply, and a single AccessOpened event is written to the summary file. The
        /// returned count is the number of B events in the previous summary, or 0 when there was
        /// none.
        /// </summary>
        public global::Reporting2.FlagCountSection Discard(string id)
        {
            if (!global::Core.StateFiles.IsStateFileName(id))
                throw CreateError(global::Resources.Messages.hS(), global::Core.Messages.ErrorRenamingDetail());
            if (active != null && string.Equals(active.GetSourceName(), id, global::System.StringComparison.Ordinal))
            {
                global::Core.ProgressTracker tracker = active;
                AppendEvent(tracker, new global::Models.Individual(clock.CurrentTime(), global::Resources.Messages.JV(), global::Access.EventKind.AccessOpened, null, null, null, null, null, null));
                int skipped = tracker.GetSkipped();
                Close(tracker, true);
                return new global::Reporting2.FlagCountSection(true, skipped);
            }
            string summaryPath = global::Core.StateFiles.BuildSummaryPath(paths, id);
            if (!fileSystem.FileExists(global::Core.StateFiles.BuildJournalPath(paths, id)))
                throw CreateError(global::Resources.Messages.hS(), global::Core.Messages.ErrorRenamingDetail());
            global::Core.ReportInfo info = fileSystem.FileExists(summaryPath) ? global::Core.ReportInfo.Parse(fileSystem.ReadAllBytes(summaryPath)) : null;
            if (info != null && info.HasAny())
                throw CreateError(global::Resources.Messages.hS(), global::Core.Messages.ErrorRenamingDetail());
            using (global::Core.BlobWriter writer = new global::Core.BlobWriter(fileSystem, summaryPath))
                writer.Write(new global::Models.Individual(clock.CurrentTime(), global::Resources.Messages.JV(), global::Access.EventKind.AccessOpened, null, null, null, null, null, null));
            return new global::Reporting2.FlagCountSection(true, info?.CountOf(global::Access.EventKind.B) ?? 0);
        }
        /// <summary>
        /// Closes the active tracker without releasing its lease.
        /// </summary>
        public void Shutdown()
        {
            if (active != null)
                Close(active, false);
        }
    }
}
