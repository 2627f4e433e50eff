using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Annotations;
using ComptesAD.Interface.Ecrans;
using Core;
using Messages = Resources.Messages;

namespace Directory
{
    /// <summary>
    /// The in-process request server the screens talk to. Requests are queued and handled one at a
    /// time on the engine's thread, in Run (the start's RuntimeRunner), since the session is not
    /// thread-safe. The quit request is answered here.
    /// </summary>
    public sealed class RequestServer : IDialogService
    {
        private sealed class Request
        {
            public string Route;
            public DataBag Body;
            public TaskCompletionSource<ServiceResponse> Reply = new TaskCompletionSource<ServiceResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private readonly object gate = new object();
        private BlockingCollection<Request> requests;

        /// <summary>True while Run takes requests.</summary>
        public bool IsRunning
        {
            get
            {
                lock (gate)
                    return requests != null;
            }
        }

        /// <summary>The session Run serves (the print launcher reads the fiche store through it); null
        /// when Run is not running.</summary>
        public ParticipantSession Session
        {
            get
            {
                lock (gate)
                    return requests != null ? session : null;
            }
        }

        private ParticipantSession session;

        public Task<ServiceResponse> SendRequest(string route, DataBag body)
        {
            Request request = new Request { Route = route, Body = body };
            lock (gate)
            {
                if (requests == null)
                    return Task.FromResult(NotRunning());
                requests.Add(request);
            }
            return request.Reply.Task;
        }

        public Task<T> RunInBackground<T>(Func<T> work) => Task.Run(work);

        public int Run(ParticipantSession session, ActionDispatcher dispatcher, CancellationToken token)
        {
            BlockingCollection<Request> queue = new BlockingCollection<Request>();
            lock (gate)
            {
                requests = queue;
                this.session = session;
            }
            try
            {
                bool quit = false;
                while (!quit)
                {
                    Request request = queue.Take(token);
                    ServiceResponse reply;
                    if (request.Route == Messages.RequeteQuitter())
                        reply = Quit(session, request.Body, out quit);
                    else
                        reply = dispatcher.Dispatch(request.Route, request.Body);
                    request.Reply.SetResult(reply);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                lock (gate)
                {
                    requests = null;
                    this.session = null;
                }
                queue.CompleteAdding();
                foreach (Request left in queue)
                    left.Reply.TrySetResult(NotRunning());
            }
            return 0;
        }

        /// <summary>
        /// While a run is going, quitting needs the forced flag (the window asks the user first);
        /// the run's files are then closed and its lease kept, so it can be resumed.
        /// </summary>
        private static ServiceResponse Quit(ParticipantSession session, DataBag body, out bool quit)
        {
            quit = false;
            if (!(body?.GetBool(Messages.CleForcer(), false) ?? false) && session.IsTokenActive())
                return ServiceResponse.FromResponse(409, ActionDispatcher.Failure(Messages.CodeConfirmationRequise(), App.Commands.Localizer.Translate(Messages.RunActiveOnQuit()), null));
            session.GetProviders().Writer().Flush();
            quit = true;
            return ServiceResponse.FromResponse(200, ActionDispatcher.Success(null));
        }

        private static ServiceResponse NotRunning() => ServiceResponse.Failure(Messages.CodeServerStopped(), App.Commands.Localizer.Translate(Messages.ServerStopped()), null, 503);
    }
}
