/*
 * Chooses a light, dark or high-contrast theme and keeps it in step with the system settings.
 * DetectTheme picks the theme, and ApplyTheme swaps the matching resource dictionary into the
 * application and sets the title-bar dark mode on each window. Attach must be called first: it
 * applies the detected theme and subscribes to system preference and parameter changes, which
 * queue a new detection on the application's dispatcher. It also registers a class-wide Loaded
 * handler, so every window gets its title bar set when it loads.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace AsyncCommands
{
    /// <summary>Applique le thème clair, sombre ou contrasté selon les réglages du système.</summary>
    public sealed class ThemeManager
    {
        public const string LightTheme = "clair";
        public const string DarkTheme = "sombre";
        public const string ContrastTheme = "contraste";

        private const string PersonalizeKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize";
        private const string DarkThemeUri = "pack://application:,,,/ComptesAD;component/Interface/Themes/Sombre.xaml";
        private const string ContrastThemeUri = "pack://application:,,,/ComptesAD;component/Interface/Themes/ContrasteEleve.xaml";
        private const int DwmUseImmersiveDarkMode = 20;
        private const int DwmUseImmersiveDarkModeLegacy = 19;

        private readonly Application application;
        /// <summary>
        /// Holds only the dictionary this class added, so a theme switch can remove it without
        /// touching the app's other merged dictionaries.
        /// </summary>
        private ResourceDictionary? themeDictionary;
        private Window? trackedWindow;

        public ThemeManager(Application application)
        {
            this.application = application;
        }

        public string CurrentTheme { get; private set; } = LightTheme;

        /// <summary>
        /// Precedence: an environment variable naming one of the three themes exactly, then system
        /// high contrast, then a registry value of integer 0, which gives dark. Anything else,
        /// including a missing key or a registry access error, gives light.
        /// </summary>
        public static string DetectTheme()
        {
            string requested = Environment.GetEnvironmentVariable(Resources.Messages.ThemeVariable);
            if (requested == LightTheme || requested == DarkTheme || requested == ContrastTheme)
                return requested;
            if (SystemParameters.HighContrast)
                return ContrastTheme;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PersonalizeKey, false))
                {
                    if (key?.GetValue(Resources.Messages.ThemeRegistryValue) is int value && value == 0)
                        return DarkTheme;
                }
            }
            catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
            {
            }
            return LightTheme;
        }

        public void Attach()
        {
            ApplyTheme(DetectTheme());
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
            // The class handler applies to every Window loaded in the app, not only to windows
            // passed to RegisterWindow.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
        }

        public void Detach()
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        }

        public void RegisterWindow(Window window)
        {
            trackedWindow = window;
            window.SourceInitialized += (sender, e) => ApplyTitleBar(window);
        }

        private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
        {
            // System events can be raised off the UI thread, so the refresh is queued on the
            // application's dispatcher.
            if (e.Category == UserPreferenceCategory.General || e.Category == UserPreferenceCategory.Color || e.Category == UserPreferenceCategory.Accessibility)
                application.Dispatcher.BeginInvoke(new Action(RefreshFromPreferences));
        }

        public void ApplyTheme(string theme)
        {
            if (themeDictionary != null)
            {
                application.Resources.MergedDictionaries.Remove(themeDictionary);
                themeDictionary = null;
            }
            // The light theme adds no dictionary and relies on the base styles; dark and contrast
            // each add one override dictionary.
            if (theme == DarkTheme || theme == ContrastTheme)
            {
                themeDictionary = new ResourceDictionary { Source = new Uri(theme == DarkTheme ? DarkThemeUri : ContrastThemeUri, UriKind.Absolute) };
                application.Resources.MergedDictionaries.Add(themeDictionary);
            }
            // CurrentTheme is set before the title bars are updated, because ApplyTitleBar reads
            // it to choose dark or light.
            CurrentTheme = theme;
            if (trackedWindow != null)
                ApplyTitleBar(trackedWindow);
            foreach (Window window in application.Windows)
                ApplyTitleBar(window);
        }

        private void ApplyTitleBar(Window window)
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            // A window without a handle yet is skipped; the SourceInitialized and Loaded handlers
            // apply the title bar once it exists.
            if (handle == IntPtr.Zero)
                return;
            // Only the dark theme sets 1, so the contrast theme keeps a light title bar.
            int dark = CurrentTheme == DarkTheme ? 1 : 0;
            // A non-zero result from attribute 20 triggers one retry with attribute 19; the result
            // of that retry is not checked.
            if (ComptesAD.App.Natif.DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref dark, sizeof(int)) != 0)
                ComptesAD.App.Natif.DwmSetWindowAttribute(handle, DwmUseImmersiveDarkModeLegacy, ref dark, sizeof(int));
        }

        private void OnSystemParametersChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Resources.Messages.ThemeParameterName)
                application.Dispatcher.BeginInvoke(new Action(RefreshFromParameters));
        }

        private void RefreshFromParameters()
        {
            ApplyTheme(DetectTheme());
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            ApplyTitleBar((Window)sender);
        }

        private void RefreshFromPreferences()
        {
            ApplyTheme(DetectTheme());
        }
    }
}
