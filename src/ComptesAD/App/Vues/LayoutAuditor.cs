using System.Diagnostics;
using System.Windows;

namespace ComptesAD.App.Vues;

/// <summary>
/// En débogage, écrit dans la sortie de débogage les liaisons des vues qui échouent ; sans effet
/// dans une version publiée.
/// </summary>
public static class LayoutAuditor
{
    public static void Start(Application application)
    {
#if DEBUG
        PresentationTraceSources.Refresh();
        PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;
        PresentationTraceSources.DataBindingSource.Listeners.Add(new DefaultTraceListener());
#endif
    }
}
