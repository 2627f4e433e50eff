using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Annotations;
using ComptesAD.Interface.Ecrans;
using Localizer = global::App.Commands.Localizer;

namespace ComptesAD.App.Vues;

/// <summary>
/// Déverrouille la fenêtre avec le mot de passe Windows de l'usager connecté, demandé dans un
/// dialogue modal et vérifié par une ouverture de session interactive.
/// </summary>
public sealed class CredentialPrompt : IUnlockVerifier
{
    private const int LogonInteractive = 2;
    private const int LogonProviderDefault = 0;

    private readonly Func<Window> _fenetre;

    public CredentialPrompt(Func<Window> fenetre)
    {
        _fenetre = fenetre;
    }

    public string? GetPrompt() => Environment.UserDomainName + "\\" + Environment.UserName;

    public Task<UnlockOutcome> VerifyAsync()
    {
        var champ = new PasswordBox { Width = 280, Margin = new Thickness(0, 0, 0, 16) };
        AutomationProperties.SetName(champ, LabelStrings.LabelText04());
        var dialogue = new Window
        {
            Owner = _fenetre(),
            Title = LabelStrings.LabelText01(),
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        dialogue.SetResourceReference(Window.BackgroundProperty, "Fond");
        var annuler = new Button { Content = Localizer.Translate("commun.annuler"), IsCancel = true };
        annuler.SetResourceReference(FrameworkElement.StyleProperty, "BoutonSecondaire");
        var ok = new Button { Content = Localizer.Translate("verrou.deverrouiller"), IsDefault = true };
        ok.SetResourceReference(FrameworkElement.StyleProperty, "BoutonPrincipal");
        ok.Click += (_, _) => dialogue.DialogResult = true;
        var boutons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        boutons.Children.Add(annuler);
        boutons.Children.Add(ok);
        var pile = new StackPanel { Margin = new Thickness(20) };
        pile.Children.Add(new TextBlock { Text = LabelStrings.FormatLabel(GetPrompt()), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        pile.Children.Add(champ);
        pile.Children.Add(boutons);
        dialogue.Content = pile;
        dialogue.Loaded += (_, _) => champ.Focus();

        if (dialogue.ShowDialog() != true)
        {
            champ.Clear();
            return Task.FromResult(UnlockOutcome.Cancelled);
        }
        // The password is copied to unmanaged memory only for the check, then zeroed.
        IntPtr motDePasse = Marshal.SecureStringToGlobalAllocUnicode(champ.SecurePassword);
        champ.Clear();
        try
        {
            if (!LogonUser(Environment.UserName, Environment.UserDomainName, motDePasse, LogonInteractive, LogonProviderDefault, out IntPtr jeton))
            {
                return Task.FromResult(UnlockOutcome.Failed);
            }
            CloseHandle(jeton);
            return Task.FromResult(UnlockOutcome.Success);
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(motDePasse);
        }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUser(string utilisateur, string domaine, IntPtr motDePasse, int type, int fournisseur, out IntPtr jeton);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
