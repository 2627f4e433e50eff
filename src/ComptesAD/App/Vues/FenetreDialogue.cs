/*
 * Builds a modal confirmation window entirely in code, with a wrapped title, a message and a
 * right-aligned row of Cancel and OK buttons. Brushes and button styles come from resource keys,
 * and every part carries an automation id. The danger flag switches three things together: the OK
 * style, which button Enter triggers, and which button gets focus on load. Clicking OK sets
 * DialogResult to true. Escape or Cancel closes the window through IsCancel.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using App.Commands;

namespace ComptesAD.App.Vues;

/// <summary>
/// Dialogue modal de confirmation, identifié pour l'automatisation, dont le bouton de validation
/// peut être marqué comme dangereux.
/// </summary>
public sealed class FenetreDialogue : Window
{
    public FenetreDialogue(Window proprietaire, string titre, string texte, string libelleOk, bool danger,
        string libelleAnnuler = null)
    {
        Owner = proprietaire;
        Title = titre;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        // A null owner leaves CenterOwner nothing to center on, so the window is centered on the
        // screen instead.
        WindowStartupLocation = proprietaire is null
            ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // With SizeToContent and wrapping text blocks, this cap makes long messages wrap instead
        // of widening the window past 640.
        MaxWidth = 640;
        SetResourceReference(BackgroundProperty, "Fond");
        AutomationProperties.SetAutomationId(this, "dialogue");

        var titreBloc = new TextBlock { Text = titre, FontSize = 18, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
        var texteBloc = new TextBlock { Text = texte, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16) };
        AutomationProperties.SetAutomationId(texteBloc, "dialogue-texte");

        // A null label falls back to the localized "commun.annuler" text.
        var cancel = new Button { Content = libelleAnnuler ?? Localizer.Translate("commun.annuler"),
            IsCancel = true, IsDefault = danger };
        cancel.SetResourceReference(StyleProperty, "BoutonSecondaire");
        AutomationProperties.SetAutomationId(cancel, "dialogue-annuler");
        var ok = new Button { Content = libelleOk, IsDefault = !danger };
        // Resource references resolve when applied, so the window picks up theme changes to these
        // styles.
        ok.SetResourceReference(StyleProperty, danger ? "BoutonDanger" : "BoutonPrincipal");
        AutomationProperties.SetAutomationId(ok, "dialogue-ok");
        // Seul IsCancel ferme le dialogue de lui-même : la validation pose le résultat.
        ok.Click += (_, _) => DialogResult = true;

        var boutons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right };
        boutons.Children.Add(cancel);
        boutons.Children.Add(ok);

        var pile = new StackPanel { Margin = new Thickness(20) };
        pile.Children.Add(titreBloc);
        pile.Children.Add(texteBloc);
        pile.Children.Add(boutons);
        Content = pile;

        // A focused button takes Enter itself, so the risky action keeps the focus off it.
        Loaded += (_, _) => (danger ? cancel : ok).Focus();
    }
}
