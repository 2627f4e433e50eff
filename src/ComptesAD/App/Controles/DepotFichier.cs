/*
 * Lets a UIElement accept one dropped file and hand its path to a bound command. Setting Commande
 * turns on AllowDrop and hooks the drag handlers. While a drag is over the element, Survol is true
 * only if the payload holds at least one file. On drop, the first path goes to Execute if
 * CanExecute accepts it. Chemin is the one file test used by both hover and drop.
 */
using System.Windows;
using System.Windows.Input;

namespace ComptesAD.App.Controles
{
    /// <summary>Dépôt d'un fichier unique par glisser-déposer : chemin transmis à la commande.</summary>
    public static class DepotFichier
    {
        /// <summary>
        /// A non-null command enables dropping and the handlers; setting it back to null disables
        /// dropping and detaches them.
        /// </summary>
        public static readonly DependencyProperty CommandeProperty =
            DependencyProperty.RegisterAttached("Commande", typeof(ICommand), typeof(DepotFichier),
                new PropertyMetadata(null, QuandCommandeChange));

        public static readonly DependencyProperty SurvolProperty =
            DependencyProperty.RegisterAttached("Survol", typeof(bool), typeof(DepotFichier),
                new PropertyMetadata(false));

        public static ICommand GetCommande(DependencyObject o) => (ICommand)o.GetValue(CommandeProperty);
        public static void SetCommande(DependencyObject o, ICommand v) => o.SetValue(CommandeProperty, v);
        public static bool GetSurvol(DependencyObject o) => (bool)o.GetValue(SurvolProperty);
        public static void SetSurvol(DependencyObject o, bool v) => o.SetValue(SurvolProperty, v);

        private static void QuandCommandeChange(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // Targets that are not UIElements are ignored without error.
            if (!(o is UIElement u)) return;
            u.AllowDrop = e.NewValue != null;
            // Handlers are removed before being added, so replacing one command with another never
            // leaves duplicate subscriptions; removing a handler that was never added does
            // nothing.
            u.DragEnter -= Survoler;
            u.DragOver -= Survoler;
            u.DragLeave -= Quitter;
            u.Drop -= Deposer;
            if (e.NewValue != null)
            {
                u.DragEnter += Survoler;
                u.DragOver += Survoler;
                u.DragLeave += Quitter;
                u.Drop += Deposer;
            }
        }

        /// <summary>Chemin du premier élément déposé (null si autre chose qu'un fichier).</summary>
        private static string Chemin(DragEventArgs e)
        {
            // When several files are dropped, only the first is used: dropping three files yields
            // t[0].
            if (!e.Data.GetDataPresent(DataFormats.FileDrop) ||
                !(e.Data.GetData(DataFormats.FileDrop) is string[] t) || t.Length == 0) return null;
            return t[0];
        }

        private static void Survoler(object emetteur, DragEventArgs e)
        {
            // Runs on every DragOver as well as DragEnter, so the effect and Survol follow the
            // payload for the whole hover.
            bool valide = Chemin(e) != null;
            e.Effects = valide ? DragDropEffects.Copy : DragDropEffects.None;
            SetSurvol((DependencyObject)emetteur, valide);
            e.Handled = true;
        }

        private static void Quitter(object emetteur, DragEventArgs e)
            => SetSurvol((DependencyObject)emetteur, false);

        private static void Deposer(object emetteur, DragEventArgs e)
        {
            var d = (DependencyObject)emetteur;
            // Survol is cleared here because a drop ends the hover.
            SetSurvol(d, false);
            string chemin = Chemin(e);
            ICommand cmd = GetCommande(d);
            e.Handled = true;
            // The event is already marked handled even when nothing runs, for example a non-file
            // payload or a command that refuses the path.
            if (chemin != null && cmd != null && cmd.CanExecute(chemin)) cmd.Execute(chemin);
        }
    }
}
