using System;
using System.Threading;
using Core;
using Directory;

namespace App.Commands
{
    /// <summary>
    /// The engine's thread: checks the tool folder (DossierChecker), then runs the start
    /// (SetupRunner.RunSetup) until the request server's loop ends or the start fails.
    /// </summary>
    public sealed class BackgroundRunner
    {
        private readonly CommandLineOptions options;
        private readonly IAttributeStore store;
        private readonly Func<RunOptions> runOptions;
        private readonly Func<string, string> accountName;
        private readonly bool folderCreated;
        private readonly FileSystem files;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly ManualResetEventSlim finished = new ManualResetEventSlim(false);
        private readonly Thread thread;
        private volatile ParticipantSession session;
        private DossierChecker.OpenedDossier result;
        private int exitCode;

        /// <summary>The last four arguments are DossierChecker.CheckDossierOpen's.</summary>
        public BackgroundRunner(CommandLineOptions options, IAttributeStore store, Func<RunOptions> runOptions, Func<string, string> accountName, bool folderCreated, FileSystem files)
        {
            this.options = options;
            this.store = store;
            this.runOptions = runOptions;
            this.accountName = accountName;
            this.folderCreated = folderCreated;
            this.files = files;
            thread = new Thread(Run);
        }

        public void SetStarted(bool background) => thread.IsBackground = background;

        public void Start2() => thread.Start();

        public bool IsFinished => finished.IsSet;

        public int GetExitCode() => Volatile.Read(ref exitCode);

        public void RequestCancel() => cancel.Cancel();

        public bool WaitForFinish(TimeSpan timeout) => finished.Wait(timeout);

        /// <summary>The session the start built; it stays once the engine has stopped.</summary>
        public ParticipantSession GetSession() => session;

        /// <summary>The tool folder that passed the check only because it had just been created.</summary>
        public DossierChecker.OpenedDossier GetResult() => result;

        /// <summary>At exit or crash: closes the run's files (the lease stays), then the start's session and lock.</summary>
        public void CloseConnection()
        {
            session?.GetProviders().Writer().Flush();
            SetupRunner.Shutdown();
        }

        private void Run()
        {
            int code = 1;
            try
            {
                if (DossierChecker.CheckDossierOpen(options, store, folderCreated, out result, files, accountName))
                {
                    RunOptions start = runOptions();
                    Action<ParticipantSession> created = start.RuntimeCreated;
                    start.RuntimeCreated = s =>
                    {
                        session = s;
                        created?.Invoke(s);
                    };
                    code = SetupRunner.RunSetup(options, store, cancel.Token, start);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    session?.GetPolicy().WriteEntry(Resources.Messages.LogEngineFailure(), ex);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                Volatile.Write(ref exitCode, code);
                finished.Set();
            }
        }
    }
}
