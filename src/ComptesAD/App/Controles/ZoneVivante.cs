using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace ComptesAD.App.Controles
{
    /// <summary>
    /// Zone de contenu non focalisable, exposée aux lecteurs d'écran comme un groupe
    /// de classe « ZoneVivante ».
    /// </summary>
    public sealed class ZoneVivante : ContentControl
    {
        /// <summary>
        /// Tab passes over the zone itself. Focusable elements inside its content are not affected.
        /// </summary>
        public ZoneVivante() => Focusable = false;

        protected override AutomationPeer OnCreateAutomationPeer() => new PairZone(this);

        private sealed class PairZone : FrameworkElementAutomationPeer
        {
            public PairZone(ContentControl proprietaire) : base(proprietaire) { }
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
            /// <summary>
            /// UI Automation clients see this class name, which lets them tell this zone apart from
            /// other groups.
            /// </summary>
            protected override string GetClassNameCore() => "ZoneVivante";
            /// <summary>
            /// Keeps the zone in the control view that screen readers browse.
            /// </summary>
            protected override bool IsControlElementCore() => true;
        }
    }
}
