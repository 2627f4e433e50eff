/*
 * Makes a ListBox follow new entries like a log. Turning Actif on subscribes to the item
 * collection. After each Add, the list scrolls to its last item only if the view was already at
 * the bottom, or if no ScrollViewer was found. Defilement finds that ScrollViewer by a depth-first
 * search of the visual tree.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ComptesAD.App.Controles
{
    /// <summary>
    /// ListBox auto-défilante : à chaque élément ajouté, la vue descend jusqu'au dernier élément
    /// si elle était déjà en fond de liste.
    /// </summary>
    public static class JournalDefilant
    {
        /// <summary>
        /// Only a change to true attaches the collection handler; false is ignored by the callback.
        /// </summary>
        public static readonly DependencyProperty ActifProperty =
            DependencyProperty.RegisterAttached("Actif", typeof(bool), typeof(JournalDefilant),
                new PropertyMetadata(false, QuandActifChange));

        public static bool GetActif(DependencyObject o) => (bool)o.GetValue(ActifProperty);
        public static void SetActif(DependencyObject o, bool v) => o.SetValue(ActifProperty, v);

        private static void QuandActifChange(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (!(o is ListBox liste) || !(bool)e.NewValue) return;
            ((INotifyCollectionChanged)liste.Items).CollectionChanged += (s, a) =>
            {
                // Removals, moves, replacements and resets never scroll the list.
                if (a.Action != NotifyCollectionChangedAction.Add) return;
                // The ScrollViewer is searched again on each add. A 1-pixel tolerance counts
                // near-bottom as bottom: offset 300 plus viewport 200 gives 500, which is at least
                // extent 500.5 minus 1, so the list scrolls.
                ScrollViewer visionneur = Defilement(liste);
                // En fond de liste uniquement (ou sans zone de défilement trouvée).
                if ((visionneur == null ||
                    visionneur.VerticalOffset + visionneur.ViewportHeight >= visionneur.ExtentHeight - 1) &&
                    liste.Items.Count > 0)
                {
                    // The scroll is queued at Background priority. The count is checked again
                    // because items may have been removed before the queued action runs.
                    liste.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        if (liste.Items.Count > 0) liste.ScrollIntoView(liste.Items[liste.Items.Count - 1]);
                    }));
                }
            };
        }

        /// <summary>
        /// Returns o itself if it is a ScrollViewer, otherwise the first one found depth-first. It
        /// returns null when there are no visual children yet, for example before the template is
        /// applied.
        /// </summary>
        private static ScrollViewer Defilement(DependencyObject o)
        {
            if (o is ScrollViewer sv) return sv;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            {
                ScrollViewer trouve = Defilement(VisualTreeHelper.GetChild(o, i));
                if (trouve != null) return trouve;
            }
            return null;
        }
    }
}
