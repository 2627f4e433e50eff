using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using AsyncCommands;
using ComptesAD.Interface.Ecrans;
using Microsoft.Win32;
using Localizer = global::App.Commands.Localizer;
using Messages = global::Resources.Messages;

namespace ComptesAD.App.Vues;

/// <summary>
/// Les services de la fenêtre pour les écrans : dialogues modaux, fichiers, presse-papiers,
/// langue, commandes du système et fermeture.
/// </summary>
public sealed class DialogService : IAppHost
{
    private readonly string _dossierBase;
    private readonly Action<string> _alerte;
    private FenetrePrincipale? _fenetre;

    /// <param name="dossierBase">Le dossier de l'outil, qui contient l'aide.</param>
    /// <param name="alerte">Affiche un avis quand une ouverture échoue.</param>
    public DialogService(string dossierBase, Action<string> alerte)
    {
        _dossierBase = dossierBase;
        _alerte = alerte;
    }

    /// <summary>La fenêtre propriétaire des dialogues, que Quit ferme.</summary>
    public void SetMainWindow(FenetrePrincipale fenetre) => _fenetre = fenetre;

    /// <summary>Ouvre le document d'aide du dossier de l'outil (touche F1).</summary>
    public void OpenHelpDocument() => Ouvrir(Path.Combine(_dossierBase, Messages.FichierAide()));

    public Task<bool> ConfirmAsync(string titre, string texte, string libelleOk, bool danger, string? libelleAnnuler)
        => Task.FromResult(new FenetreDialogue(_fenetre, titre, texte, libelleOk, danger, libelleAnnuler).ShowDialog() == true);

    public string? OpenFile(string titre, string filtre)
    {
        var dialogue = new OpenFileDialog { Title = titre, Filter = filtre, CheckFileExists = true };
        return Montrer(dialogue) ? dialogue.FileName : null;
    }

    /// <summary>Le fichier choisi reçoit le contenu en UTF-8 ; les erreurs d'écriture remontent à l'appelant.</summary>
    public string? SaveFile(string titre, string nomFichier, string filtre, string contenu)
    {
        var dialogue = new SaveFileDialog { Title = titre, FileName = nomFichier, Filter = filtre, OverwritePrompt = true };
        if (!Montrer(dialogue))
        {
            return null;
        }
        File.WriteAllText(dialogue.FileName, contenu, Core.Encodings.Utf8);
        return dialogue.FileName;
    }

    public Task<string?> ChooseOptionAsync(string titre, string texte, List<(string, string)> options, string valeurParDefaut, string libelleOk, string note)
    {
        var dialogue = new Window
        {
            Owner = _fenetre,
            Title = titre,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = _fenetre is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            MaxWidth = 640,
        };
        dialogue.SetResourceReference(Window.BackgroundProperty, "Fond");
        AutomationProperties.SetAutomationId(dialogue, "dialogue");
        var pile = new StackPanel { Margin = new Thickness(20) };
        pile.Children.Add(new TextBlock { Text = texte, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        var choix = new List<(RadioButton, string)>();
        foreach ((string valeur, string libelle) in options)
        {
            var bouton = new RadioButton { Content = libelle, IsChecked = valeur == valeurParDefaut, Margin = new Thickness(0, 2, 0, 2) };
            AutomationProperties.SetAutomationId(bouton, valeur);
            choix.Add((bouton, valeur));
            pile.Children.Add(bouton);
        }
        pile.Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 16) });
        var annuler = new Button { Content = Localizer.Translate("commun.annuler"), IsCancel = true };
        annuler.SetResourceReference(FrameworkElement.StyleProperty, "BoutonSecondaire");
        var ok = new Button { Content = libelleOk, IsDefault = true };
        ok.SetResourceReference(FrameworkElement.StyleProperty, "BoutonPrincipal");
        ok.Click += (_, _) => dialogue.DialogResult = true;
        var boutons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        boutons.Children.Add(annuler);
        boutons.Children.Add(ok);
        pile.Children.Add(boutons);
        dialogue.Content = pile;

        string? retenue = null;
        if (dialogue.ShowDialog() == true)
        {
            foreach ((RadioButton bouton, string valeur) in choix)
            {
                if (bouton.IsChecked == true) retenue = valeur;
            }
        }
        return Task.FromResult(retenue);
    }

    public void CopyToClipboard(string texte) => Clipboard.SetText(texte);

    public void Quit() => _fenetre?.FermerSansDemander();

    /// <summary>Ouvre une console qui exécute la commande et reste ouverte.</summary>
    public void RunCommand(string commande) => Lancer(new ProcessStartInfo("cmd.exe", "/k " + commande) { UseShellExecute = true });

    public void OuvrirContribuer() => Ouvrir(Messages.AdresseContribuer());

    public string? LangueChoisie => LanguagePreference.GetSavedLanguage();

    public string LangueWindows() => LanguagePreference.GetCurrentLanguage();

    /// <summary>Null suit la langue de Windows ; faux quand la langue n'est pas prise en charge.</summary>
    public bool ChangerLangue(string? langue)
    {
        string code = langue ?? LanguagePreference.GetCurrentLanguage();
        if (!Localizer.IsSupportedLanguage(code))
        {
            return false;
        }
        Localizer.SetLanguage(code);
        LanguagePreference.SetSavedLanguage(langue);
        return true;
    }

    private bool Montrer(CommonDialog dialogue) => (_fenetre is null ? dialogue.ShowDialog() : dialogue.ShowDialog(_fenetre)) == true;

    /// <summary>Ouvre un fichier ou une adresse avec le programme associé par le système.</summary>
    private void Ouvrir(string cible) => Lancer(new ProcessStartInfo(cible) { UseShellExecute = true });

    private void Lancer(ProcessStartInfo demarrage)
    {
        try
        {
            Process.Start(demarrage)?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception || ex is FileNotFoundException || ex is InvalidOperationException)
        {
            _alerte(Localizer.Format(Messages.OuvertureImpossible(), ex.Message));
        }
    }
}
