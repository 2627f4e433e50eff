/*
 * Wraps an asynchronous action as an ICommand that refuses to start again while a previous run is
 * still pending. ExecuteAsync checks CanExecute, sets IsExecuting, awaits the action and clears
 * the flag in finally. The IsExecuting setter raises CanExecuteChanged when SetProperty reports a
 * change, so bound controls can disable and re-enable. Failures go to the shared static
 * ExceptionHandler when one is set, and otherwise propagate.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Annotations;
using Messages = Resources.Messages;

namespace AsyncCommands
{
    /// <summary>Commande asynchrone avec verrou anti-doublon pendant l'exécution.</summary>
    public sealed class AsyncRelayCommand : ObservableObject, ICommand
    {
        private readonly Func<Task> execute;
        private readonly Func<bool> canExecute;
        private bool isExecuting;

        public AsyncRelayCommand(Func<Task> execute, Func<bool> peutExecuter = null) { this.execute = execute; canExecute = peutExecuter; }

        public event EventHandler CanExecuteChanged;

        /// <summary>Reçoit les exceptions des actions ; sans lui, elles sont relancées.</summary>
        public static Action<Exception> ExceptionHandler { get; set; }

        public bool IsExecuting
        {
            get => isExecuting;
            private set { if (SetProperty(ref isExecuting, value, Messages.ProprieteIsExecuting())) RaiseCanExecuteChanged(); }
        }

        public bool CanExecute(object parameter) { return !isExecuting && (canExecute?.Invoke() ?? true); }
        /// <summary>
        /// Because this is async void, an exception rethrown without a handler cannot be awaited by
        /// the caller and surfaces on the captured synchronization context.
        /// </summary>
        public async void Execute(object parameter) { await ExecuteAsync().ConfigureAwait(true); }

        /// <summary>Lance l'action si elle est exécutable, en bloquant les doublons pendant l'exécution.</summary>
        public async Task ExecuteAsync()
        {
            // The check and the flag set run synchronously before the first await, so a second
            // call on the same thread sees IsExecuting true and returns.
            if (!CanExecute(null)) return;
            IsExecuting = true;
            try { await execute().ConfigureAwait(true); }
            catch (Exception ex)
            {
                // The handler is copied into a local so that it cannot change between the null
                // test and the call.
                Action<Exception> handler = ExceptionHandler;
                if (handler == null) throw;
                handler(ex);
            }
            finally { IsExecuting = false; }
        }

        /// <summary>Réévalue l'état d'activation de la commande.</summary>
        public void RaiseCanExecuteChanged() { CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
    }
}
