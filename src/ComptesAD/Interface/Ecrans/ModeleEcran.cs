using System;
using System.Threading.Tasks;
using Annotations;
using AsyncCommands;
using ComptesAD.Ressources;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Représente le modèle d'un composant d'affichage.
    /// </summary>
    public abstract class ModeleEcran : ObservableObject
    {
        /// <summary>
        /// Titre de l'écran.
        /// </summary>
        private string titre = FIW.FR.FR;

        /// <summary>
        /// Valeur du champ devant recevoir le focus.
        /// </summary>
        private string? focusDemande = null;

        /// <summary>
        /// Valeur de l'attribut Quitte.
        /// </summary>
        private bool quitte = false;

        #region Propriétés

        /// <summary>
        /// Titre de l'écran.
        /// </summary>
        public string Titre
        {
            get { return titre; }
            protected set { SetProperty(ref titre, value, nameof(Titre)); }
        }

        /// <summary>
        /// Valeur du champ devant recevoir le focus.
        /// </summary>
        public string? FocusDemande
        {
            get { return focusDemande; }
            protected set { SetProperty(ref focusDemande, value, nameof(FocusDemande)); }
        }

        /// <summary>
        /// Valeur de cette propriété passant à true si la fenêtre doit se fermer.
        /// Positionnée par la méthode Quit().
        /// </summary>
        public bool Quitte
        {
            get { return quitte; }
            // Only Quit writes this value, and no change notification is raised for it.
            private set { quitte = value; }
        }

        #endregion Propriétés

        #region Méthodes

        /// <summary>
        /// Méthode appelée lors du chargement de la fenêtre. Peut être surchargée.
        /// </summary>
        public virtual Task InitializeAsync()
        {
            // Returns an already completed task, so overrides need not call the base method.
            return Task.FromResult(0);
        }

        /// <summary>
        /// Méthode à appeler lors de la fermeture de la fenêtre.
        /// </summary>
        public void Quit()
        {
            // Set before OnQuit so that overrides already see Quitte as true.
            Quitte = true;
            OnQuit();
        }

        /// <summary>
        /// Méthode appelée lors de la fermeture de l'écran. Peut être surchargée.
        /// </summary>
        protected virtual void OnQuit() { }

        /// <summary>
        /// Méthode pouvant être surchargée par les écrans dérivés.
        /// </summary>
        /// <returns>
        /// Valeur de type bool nullable.
        /// Null : valeur par défaut s'il n'y a pas d'implémentation de cette méthode.
        /// </returns>
        public virtual Task<bool?> CanCloseAsync()
        {
            // Null means the screen gives no answer, which is distinct from false.
            return Task.FromResult<bool?>(null);
        }

        /// <summary>
        /// Méthode asynchrone permettant de lancer une tâche asynchrone sans l'attendre.
        /// Les exceptions levées par la tâche sont transmises au gestionnaire d'exceptions
        /// des commandes asynchrones s'il est défini, sinon elles sont relancées. <br />
        /// Pour l'appeler il faut créer une fonction anonyme asynchrone ne prenant pas de paramètres. <br />
        /// Exemple :<br />
        /// <code>FireAndForget(async () => await ChargerDonnees());</code>
        /// </summary>
        /// <param name="methode">
        /// Méthode anonyme contenant l'appel de méthode retournant une tâche. <br />
        /// Celle-ci ne prenant pas de paramètre.
        /// </param>
        protected static async void FireAndForget(Func<Task> methode)
        {
            try
            {
                // Resuming on the captured context means a failure from a UI-thread call reaches
                // the handler on that same thread.
                await methode().ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                // The handler is read only once a failure occurs, so one assigned after the call
                // still receives it.
                Action<Exception> gestionnaire = AsyncRelayCommand.ExceptionHandler;
                if (gestionnaire == null)
                {
                    // As this method is async void, the rethrow cannot reach the caller; it is
                    // raised on the captured synchronization context instead.
                    throw;
                }
                gestionnaire(exception);
            }
        }

        #endregion Méthodes
    }
}
