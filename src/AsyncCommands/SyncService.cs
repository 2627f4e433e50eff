/*
 * Implements the record source on top of a SessionManager, file paths and a progress reporter that
 * are set at construction and never replaced. Calls that need the manager go through Manager,
 * which throws a ServiceException when none was supplied, while Flush and Load accept a null
 * manager. ResolveContext merges an explicit period and settings with those of the mutable Context
 * and feeds OpenRecord and Query. Archive loading, listing and the latest lookup are delegated to
 * static helpers that read from paths and fileSystem.
 */
using System.Collections.Generic;
using App.Columns;
using App.Commands;
using Core;
using Directory;
using Models;
using Reporting2;

namespace AsyncCommands
{
    public sealed class SyncService : IRecordSource
    {
        private readonly SessionManager application;

        private readonly AppPaths paths;

        private readonly FileSystem fileSystem;

        private readonly ProgressReporter progress;

        /// <summary>
        /// Current participant session; may be null, is set from outside through Context and is
        /// read on each ResolveContext call.
        /// </summary>
        private ParticipantSession context;

        public SyncService(SessionManager application, AppPaths paths, FileSystem fileSystem, ProgressReporter progress)
        {
            this.application = application;
            this.paths = paths;
            this.fileSystem = fileSystem;
            this.progress = progress;
        }

        private SessionManager Manager
        {
            get
            {
                // Callers get a domain error with status 200 instead of a NullReferenceException
                // when no manager exists.
                return application ?? throw new ServiceException(Resources.Messages.gA(), Localizer.Translate(Resources.Messages.aln()), 200, null);
            }
        }

        public ParticipantSession Context
        {
            get
            {
                return context;
            }
            set
            {
                context = value;
            }
        }

        public Session ResolveContext(Document period = null, RootSettings settings = null)
        {
            ParticipantSession session = Context;
            Document resolvedPeriod = period ?? session?.Context;
            RootSettings resolvedSettings = settings ?? session?.Certificate;
            // Returns null rather than a partial session when either part is still missing after
            // the fallback; OpenRecord passes that null on to StartSession.
            if (resolvedPeriod == null || resolvedSettings == null)
            {
                return null;
            }
            // Keystore and lock flag come only from the stored session, never from arguments;
            // without a stored session the lock flag is false.
            return new Session(resolvedPeriod, resolvedSettings, session?.Keystore, session?.GetEnvironment().Locked() ?? false);
        }

        public UserProfile OpenRecord(App.Accounts.Submission plan, Document period, RootSettings settings, bool force)
        {
            return Manager.StartSession(plan, ResolveContext(period, settings), force);
        }

        public PauseSnapshot GetItem(string id, int count)
        {
            return Manager.WaitForSnapshot(id, count);
        }

        public void Delete(string id)
        {
            Manager.Stop(id);
        }

        public IntPairSection Query(string id, bool flag)
        {
            // Only the stored Context is used here, since no period or settings are passed.
            return Manager.OpenSessionWithContext(id, flag, ResolveContext());
        }

        public void Flush()
        {
            // With no manager this does nothing instead of throwing like the other manager calls.
            application?.Shutdown();
        }

        public FlagCountSection Fetch(string id)
        {
            return Manager.Discard(id);
        }

        public DataBag Load(string id)
        {
            // The options argument is null when there is no manager.
            return ArchiveLoader.BuildReport(id, paths, fileSystem, application?.GetOptions());
        }

        public IReadOnlyList<PauseRecord> GetPage(int count)
        {
            return ArchiveLoader.ListRecent(paths, fileSystem, count);
        }

        public ActivityRecord GetSummary()
        {
            return LatestFinder.FindLatest(paths, fileSystem, progress);
        }
    }
}
