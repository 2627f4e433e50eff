/*
 * Builds application paths from stored settings. GetDataDirectory finds a base folder through a
 * chain of stored values, falls back to the system temp folder, and then appends two fixed
 * segments.
 */
#nullable enable
using System.IO;
using Access;
using Core;

namespace Directory;

public static class DirectoryResolver
{
    public static AppPaths Create(InstallMode mode, string? dossierDonnees, string? dossierFiches, IAttributeStore store)
    {
        return AppPaths.Create(mode, dossierDonnees, dossierFiches, store.ReadValue(Resources.Messages.gP()), store.ReadValue(Resources.Messages.gp()));
    }

    public static string GetDataDirectory(IAttributeStore store)
    {
        var path = store.ReadValue(Resources.Messages.gp());
        // Preference order is the first stored value, then the second, then two segments under a
        // stored root, then the temp folder; an empty string counts as missing at each step.
        path = string.IsNullOrEmpty(path) ? store.ReadValue(Resources.Messages.gQ()) : path;
        if (string.IsNullOrEmpty(path))
        {
            var root = store.ReadValue(Resources.Messages.gq());
            if (string.IsNullOrEmpty(root))
            {
                path = Path.GetTempPath();
            }
            else
            {
                path = Path.Combine(root, Resources.Messages.gR(), Resources.Messages.gr());
            }
        }

        return Path.Combine(path, Resources.Messages.gS(), Resources.Messages.Gb());
    }
}
