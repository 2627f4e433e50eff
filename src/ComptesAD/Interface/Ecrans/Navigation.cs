using System;
using System.Threading.Tasks;
using Annotations;
using Messages = global::Resources.Messages;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Navigation entre les modèles des écrans.
    /// </summary>
    public sealed class Navigation : ObservableObject
    {
        private ModeleEcran ecranCourant;

        private event EventHandler EcranChange;

        /// <summary>
        /// Modèle de l'écran courant.
        /// </summary>
        public ModeleEcran EcranCourant
        {
            get { return ecranCourant; }
            private set { SetProperty(ref ecranCourant, value, Messages.aLb()); }
        }

        /// <summary>
        /// Abonne un gestionnaire au changement d'écran.
        /// </summary>
        public void AddScreenChanged(EventHandler handler)
        {
            EcranChange += handler;
        }

        /// <summary>
        /// Désabonne un gestionnaire du changement d'écran.
        /// </summary>
        public void RemoveScreenChanged(EventHandler handler)
        {
            EcranChange -= handler;
        }

        /// <summary>
        /// Affiche un écran, un seul écran est visible à la fois.
        /// </summary>
        /// <param name="ecran">
        /// Modèle de l'écran à afficher.
        /// </param>
        public async Task NavigateAsync(ModeleEcran ecran)
        {
            // The previous screen is quit before the new one becomes current and before listeners
            // are notified.
            ecranCourant?.Quit();
            EcranCourant = ecran;
            EcranChange?.Invoke(this, EventArgs.Empty);
            // ecran must not be null: it is already current and notified before this call
            // dereferences it. Initialization runs after the change event.
            await ecran.InitializeAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Quitte l'écran courant.
        /// </summary>
        public void ReleaseCurrentScreen()
        {
            // EcranCourant stays set; only Quit is called.
            ecranCourant?.Quit();
        }
    }
}
