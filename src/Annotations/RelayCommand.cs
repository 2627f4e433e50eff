using System;
using System.Windows.Input;

namespace Annotations
{
    /// <summary>Commande simple appelant une action synchrone ; sans peutExecuter, elle est toujours exécutable.</summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;
        /// <summary>
        /// Without peutExecuter, CanExecute always returns true.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> peutExecuter = null) { this.execute = execute; canExecute = peutExecuter; }

        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) { return canExecute?.Invoke() ?? true; }
        /// <summary>
        /// Checks again so that direct calls also respect the predicate.
        /// </summary>
        public void Execute(object parameter) { if (CanExecute(parameter)) execute(); }

        /// <summary>Réévalue l'état d'activation de la commande.</summary>
        public void RaiseCanExecuteChanged() { CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
    }
}
