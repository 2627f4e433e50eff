using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Annotations;
using ComptesAD.Interface.Ecrans;

namespace ComptesAD.App.Vues;

/// <summary>Fenêtre hôte unique : affiche l'écran courant, suit le verrouillage et l'activité de l'utilisateur.</summary>
public partial class FenetrePrincipale : Window
{
    private readonly ModeleFenetre _modele;
    private bool _fermetureAutorisee;
    private bool _fermetureEnCours;
    private ModeleEcran _ecranSuivi;

    public FenetrePrincipale(ModeleFenetre modele, Action ouvrirAide)
    {
        _modele = modele;
        Aide = new RelayCommand(ouvrirAide, null);
        InitializeComponent();
        // Pinning the screen area to the viewport width makes content fit the visible width
        // instead of scrolling sideways.
        Defilement.ScrollChanged += (_, e) =>
        {
            if (e.ViewportWidthChange != 0) ZoneEcran.Width = Defilement.ViewportWidth;
        };
        // Sur un petit écran, la fenêtre ne dépasse pas la zone de travail.
        var tiers = SystemParameters.WorkArea;
        // A 1400-wide minimum on a 1280-wide work area becomes 1280.
        MinWidth = Math.Min(MinWidth, tiers.Width);
        MinHeight = Math.Min(MinHeight, tiers.Height);
        Width = Math.Min(Width, tiers.Width);
        Height = Math.Min(Height, tiers.Height);
        DataContext = modele;
        modele.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ModeleFenetre.Mode)) PoserCouleurMode();
            // Une fois les liaisons montées : le focus va au champ de déverrouillage, ou revient à l'écran.
            if (e.PropertyName == nameof(ModeleFenetre.Verrouille))
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    if (modele.Verrouille) Chercher(this, "deverrouiller")?.Focus();
                    else FocaliserEcran();
                });
        };
        // Toute saisie ou mouvement, capté dans le tunnel avant les champs, compte comme activité.
        PreviewKeyDown += (_, e) => modele.MarkActivity();
        PreviewMouseDown += (_, e) => modele.MarkActivity();
        PreviewMouseMove += (_, e) => modele.MarkActivity();
        PreviewMouseWheel += (_, e) => modele.MarkActivity();
        // Unsubscribing keeps a screen that is no longer shown from moving focus.
        modele.Navigation.AddScreenChanged(delegate
        {
            // L'écran quitté n'est plus suivi.
            if (_ecranSuivi is not null) _ecranSuivi.PropertyChanged -= QuandEcranChange;

            _ecranSuivi = modele.Navigation.EcranCourant;
            if (_ecranSuivi is not null) _ecranSuivi.PropertyChanged += QuandEcranChange;

            // Après le rangement des vues, le focus va à l'écran courant.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FocaliserEcran);
        });
        // Une seconde instance demande par message à celle-ci de se montrer.
        SourceInitialized += (_, _) =>
        {
            // Both copies register the same name and get the same message number; zero means
            // registration failed, and the hook then ignores everything.
            _messageMontrer = Natif.RegisterWindowMessage("ComptesAD-Montrer");
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(Ecouter);
        };
    }

    /// <summary>
    /// Only a message whose w carries this process id is handled, so a request meant for another
    /// copy is ignored.
    /// </summary>
    private static readonly int Pid = Process.GetCurrentProcess().Id;
    private uint _messageMontrer;

    private IntPtr Ecouter(IntPtr fenetre, int message, IntPtr w, IntPtr l, ref bool traite)
    {
        if (_messageMontrer != 0 && message == _messageMontrer && w.ToInt64() == Pid)
        {
            Montrer();
            traite = true;
        }
        // Marking the message handled stops it there; other messages pass on untouched.
        return IntPtr.Zero;
    }

    /// <summary>Ramène la fenêtre au premier plan, restaurée si elle était réduite.</summary>
    public void Montrer()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // Setting and clearing Topmost lifts the window above the others without leaving it always
        // on top.
        Topmost = true;
        Topmost = false;
        Natif.SetForegroundWindow(new WindowInteropHelper(this).Handle);
    }

    private void QuandEcranChange(object emetteur, PropertyChangedEventArgs e)
    {
        // A cleared focus request leaves the focus where it is.
        if (e.PropertyName != nameof(ModeleEcran.FocusDemande)) return;
        if (_ecranSuivi?.FocusDemande is not null)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FocaliserEcran);
    }

    public ICommand Aide { get; }

    /// <summary>Ferme la fenêtre sans demander de confirmation.</summary>
    public void FermerSansDemander()
    {
        _fermetureAutorisee = true;
        Close();
    }

    // Toute fermeture passe par la confirmation du modèle, une seule à la fois.
    protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_fermetureAutorisee) return;
        // Closing is cancelled at once because the event cannot wait for the await; a confirmed
        // answer closes again through FermerSansDemander.
        e.Cancel = true;
        // Close requests that arrive while a confirmation is pending are dropped rather than
        // opening more prompts.
        if (_fermetureEnCours) return;
        _fermetureEnCours = true;
        // The continuation must resume on the UI thread, because it closes the window.
        try { if (await _modele.ConfirmQuitAsync().ConfigureAwait(true)) FermerSansDemander(); }
        finally { _fermetureEnCours = false; }
    }

    // Le bandeau prend les couleurs du mode courant.
    private void PoserCouleurMode()
    {
        // Any other mode gets the default colours.
        var paire = _modele.Mode switch
        {
            GenreMode.Essai => ("FondEssai", "BordEssai"),
            GenreMode.LectureSeule => ("FondLecture", "BordLecture"),
            _ => ("FondReel", "Bordure"),
        };
        BandeauMode.SetResourceReference(BackgroundProperty, paire.Item1);
        BandeauMode.SetResourceReference(BorderBrushProperty, paire.Item2);
    }

    /// <summary>Pose le focus sur l'élément demandé par l'écran courant, ou à défaut sur son titre.</summary>
    private void FocaliserEcran()
    {
        ModeleEcran ecran = _modele.Navigation.EcranCourant;
        if (ecran is null) return;
        // A requested id with no focusable match falls back to the screen title.
        UIElement cible = Chercher(ZoneEcran, ecran.FocusDemande ?? "titre-ecran") ?? Chercher(ZoneEcran, "titre-ecran");
        if (cible is null) return;
        cible.Focus();
        // Focus() sets logical focus; Keyboard.Focus also sends keyboard input to the target.
        Keyboard.Focus(cible);
        (cible as FrameworkElement)?.BringIntoView();
    }

    /// <summary>
    /// Depth-first, the first focusable element wins; a non-focusable match is skipped, but its
    /// children are still searched.
    /// </summary>
    private static UIElement Chercher(DependencyObject racine, string id)
    {
        // Parcours en profondeur de l'arbre visuel, d'après l'identifiant d'automatisation.
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(racine); i < n; i++)
        {
            DependencyObject enfant = VisualTreeHelper.GetChild(racine, i);
            if (enfant is UIElement element
                && string.Equals(AutomationProperties.GetAutomationId(element), id, StringComparison.Ordinal)
                && element.Focusable)
                return element;
            UIElement imbrique = Chercher(enfant, id);
            if (imbrique is not null) return imbrique;
        }
        return null;
    }
}
