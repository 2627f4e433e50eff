/*
 * Maps a path to a TypeSupport value: paths with either network prefix are UNC, others are
 * resolved to their root and classified through DriveInfo, and empty or unresolvable paths are
 * Inconnu.
 */
using System;
using System.IO;
using Resources;
using TypeSupport = global::Access.TypeSupport;

namespace App.Commands
{
    /// <summary>Type de support d'un chemin.</summary>
    public static class DriveClassifier
    {
        public static bool IsNetworkPath(string chemin)
        {
            // Prefix matching is ordinal, so case matters.
            return !string.IsNullOrEmpty(chemin) && (chemin.StartsWith(Messages.gN(), StringComparison.Ordinal) || chemin.StartsWith(Messages.aeo(), StringComparison.Ordinal));
        }

        public static TypeSupport ToDriveKind(DriveType type)
        {
            switch (type)
            {
                case DriveType.Fixed:
                    return TypeSupport.Fixe;
                case DriveType.Network:
                    return TypeSupport.Reseau;
                case DriveType.Removable:
                    return TypeSupport.Amovible;
                case DriveType.CDRom:
                    return TypeSupport.Optique;
                default:
                    // Other drive types, such as Ram or NoRootDirectory, land here; a Network
                    // drive letter gives Reseau, distinct from UNC.
                    return TypeSupport.Inconnu;
            }
        }

        /// <summary>Type de support d'un chemin, d'après sa racine.</summary>
        public static TypeSupport GetDriveKind(string chemin)
        {
            if (string.IsNullOrEmpty(chemin))
            {
                return TypeSupport.Inconnu;
            }
            if (IsNetworkPath(chemin))
            {
                return TypeSupport.UNC;
            }
            try
            {
                string racine = Path.GetPathRoot(Path.GetFullPath(chemin));
                if (string.IsNullOrEmpty(racine))
                {
                    return TypeSupport.Inconnu;
                }
                // Checked again because a network prefix can appear only after GetFullPath
                // resolves a relative path, for instance against a network current directory.
                if (IsNetworkPath(racine))
                {
                    return TypeSupport.UNC;
                }
                return ToDriveKind(new DriveInfo(racine).DriveType);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
            {
                // Malformed paths, unready drives and similar failures map to Inconnu instead of
                // propagating.
                return TypeSupport.Inconnu;
            }
        }
    }
}
