/*
 * A TextBlock that can take keyboard focus and whose automation peer reports the Header control
 * type, so screen readers treat it as a heading.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace ComptesAD.App.Controles
{
    /// <summary>
    /// Titre d'écran focalisable, exposé aux lecteurs d'écran avec le rôle « En-tête ».
    /// </summary>
    public sealed class TitreEcran : TextBlock
    {
        public TitreEcran() => Focusable = true;

        protected override AutomationPeer OnCreateAutomationPeer() => new PairTitre(this);

        private sealed class PairTitre : TextBlockAutomationPeer
        {
            public PairTitre(TextBlock proprietaire) : base(proprietaire) { }
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Header;
            /// <summary>
            /// Keeps the peer in the control view, where heading navigation looks for it.
            /// </summary>
            protected override bool IsControlElementCore() => true;
        }
    }
}
