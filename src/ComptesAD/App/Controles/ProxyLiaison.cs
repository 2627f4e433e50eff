using System.Windows;

namespace ComptesAD.App.Controles
{
    /// <summary>
    /// Élément permettant de faire passer un paramètre xaml en cas d'utilisation de templates
    /// </summary>
    public sealed class ProxyLiaison : Freezable
    {
        public static readonly DependencyProperty DonneesProperty =
            DependencyProperty.Register("Donnees", typeof(object), typeof(ProxyLiaison),
                new UIPropertyMetadata(null));

        public object Donnees
        {
            get => GetValue(DonneesProperty);
            set => SetValue(DonneesProperty, value);
        }

        /// <summary>
        /// Freezable subclasses must supply this factory. Deriving from Freezable lets a proxy held
        /// in resources receive the inherited data context.
        /// </summary>
        protected override Freezable CreateInstanceCore() => new ProxyLiaison();
    }
}
