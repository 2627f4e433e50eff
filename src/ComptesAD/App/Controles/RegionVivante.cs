/*
 * Makes a ContentControl announce its content changes to screen readers. Setting Annonce copies
 * the value to AutomationProperties.LiveSetting. It also watches the Content property through a
 * DependencyPropertyDescriptor. Each change to non-null content raises LiveRegionChanged on the
 * control's automation peer. Loaded and Unloaded turn the watch on and off, so it runs only while
 * the control is in the tree.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace ComptesAD.App.Controles
{
    /// <summary>
    /// Région vivante pour les lecteurs d'écran : pose le réglage d'annonce sur le contrôle et,
    /// à chaque remplacement de son contenu, déclenche <c>AutomationEvents.LiveRegionChanged</c>.
    /// </summary>
    public static class RegionVivante
    {
        /// <summary>
        /// The default is Off, and the callback runs only when the value actually changes.
        /// </summary>
        public static readonly DependencyProperty AnnonceProperty =
            DependencyProperty.RegisterAttached(
                "Annonce", typeof(AutomationLiveSetting), typeof(RegionVivante),
                new PropertyMetadata(AutomationLiveSetting.Off, QuandAnnonceChange));

        public static AutomationLiveSetting GetAnnonce(DependencyObject o)
            => (AutomationLiveSetting)o.GetValue(AnnonceProperty);

        public static void SetAnnonce(DependencyObject o, AutomationLiveSetting v)
            => o.SetValue(AnnonceProperty, v);

        private static void QuandAnnonceChange(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (!(o is ContentControl c)) return;
            AutomationProperties.SetLiveSetting(c, (AutomationLiveSetting)e.NewValue);
            // The watch starts right away as well, because the control may already be loaded and
            // Loaded will not fire for it.
            Surveiller(c, true);
            // The handlers are detached before being attached, so each one stays subscribed once
            // after repeated changes.
            c.Loaded -= QuandCharge;
            c.Unloaded -= QuandDecharge;
            c.Loaded += QuandCharge;
            c.Unloaded += QuandDecharge;
        }

        private static void Surveiller(ContentControl c, bool actif)
        {
            // One descriptor for ContentControl.Content is shared by all controls; handlers are
            // tracked per control instance.
            DependencyPropertyDescriptor d = DependencyPropertyDescriptor.FromProperty(
                ContentControl.ContentProperty, typeof(ContentControl));
            if (d == null) return;
            // Removing before adding makes the call idempotent: calling with true twice leaves a
            // single handler, and false leaves none.
            d.RemoveValueChanged(c, Annoncer);
            if (actif) d.AddValueChanged(c, Annoncer);
        }

        private static void QuandCharge(object emetteur, RoutedEventArgs e)
        {
            if (emetteur is ContentControl c) Surveiller(c, true);
        }

        private static void QuandDecharge(object emetteur, RoutedEventArgs e)
        {
            if (emetteur is ContentControl c) Surveiller(c, false);
        }

        private static void Annoncer(object emetteur, EventArgs e)
        {
            // Clearing the content to null is not announced.
            if (!(emetteur is ContentControl c) || c.Content == null) return;
            // An existing peer is reused; if none has been created yet, one is created so the
            // event can still be raised.
            AutomationPeer par = UIElementAutomationPeer.FromElement(c)
                ?? UIElementAutomationPeer.CreatePeerForElement(c);
            par?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }
}
