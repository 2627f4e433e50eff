/*
 * Pure string checks and builders used when sharing a folder: normalizing and validating a local
 * folder path, validating a share name, classifying account SIDs by text, and producing fixed
 * lists of access entries as Record. ResolvePath expects a path that has already gone through
 * NormalizePath, and its system-folder check and AreSamePaths also normalize through it. The
 * validators return null when the input passes, and otherwise return the MessageText string for
 * the first check that failed. Every SID comparison is a case-insensitive text comparison, with no
 * lookup by Windows.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Commands
{
    /// <summary>
    /// Valide un nom et un chemin de dossier de partage. Fonctions pures.
    /// </summary>
    public static class SecurityHelpers
    {
        public const string LocalSystemSid = "S-1-5-18";
        public const string AdministratorsSid = "S-1-5-32-544";
        public const string AuthenticatedUsersSid = "S-1-5-11";
        public const string CreatorOwnerSid = "S-1-3-0";
        public const string EveryoneSid = "S-1-1-0";
        public const string UsersSid = "S-1-5-32-545";

        /// <summary>
        /// ValidateName rejects names of 81 characters or more with MessageText.EntryText.
        /// </summary>
        public const int MaxNameLength = 80;

        // Refusé par Windows dans un nom de partage.
        private const string CaracteresInterdits = "\"/\\[]:|<>+=;,?*%{}";

        /// <summary>
        /// Both patterns come from resources. ResolvePath requires a match of CheminForme before it
        /// checks segments, and IsWellKnownAccount also accepts any SID that LectUsage matches.
        /// </summary>
        private static readonly Regex CheminForme =
            new Regex(Messages.MotifChemin(), RegexOptions.CultureInvariant);
        private static readonly Regex LectUsage =
            new Regex(Messages.MotifCompteReserve(), RegexOptions.CultureInvariant);

        // Noms que Windows refuse comme nom de partage, en plus des réservés.
        private static readonly string[] NomsRefuses =
        {
            Messages.NomPartageRefuse1(), Messages.NomPartageRefuse2(), Messages.NomPartageRefuse3(),
            Messages.NomPartageRefuse4(), Messages.NomPartageRefuse5(), Messages.NomPartageRefuse6()
        };

        // Comptes intégrés reconnus par simple comparaison de texte.
        private static readonly string[] ComptesReserves =
        {
            Messages.SidToutLeMonde(), Messages.SidUtilisateurs(), Messages.SidUtilisateursAuthentifies(),
            Messages.CompteReserve1(), Messages.CompteReserve2(), Messages.CompteReserve3(),
            Messages.CompteReserve4(), Messages.CompteReserve5(), Messages.CompteReserve6()
        };

        public static string GetDefaultFolder()
        {
            return Localizer.Translate(Messages.DossierParDefaut());
        }

        public static string NormalizePath(string dossier)
        {
            // Trims whitespace, then surrounding quotes, then whitespace again, and turns forward
            // slashes into backslashes. A null input becomes Messages.Vide().
            string saisi = (dossier ?? Messages.Vide()).Trim().Trim('"').Trim().Replace('/', '\\');

            // Chemin UNC : on ne le touche pas.
            if (saisi.StartsWith(Messages.PrefixeUnc(), StringComparison.Ordinal))
                return saisi;

            // "C:/Partage" et "C://Partage" deviennent "C:\Partage".
            var nettoye = new System.Text.StringBuilder(saisi.Length);
            // Collapses every run of backslashes into a single one. Paths starting with
            // Messages.PrefixeUnc() have already returned above and are not collapsed.
            foreach (char c in saisi)
            {
                if (c == '\\' && nettoye.Length > 0 && nettoye[nettoye.Length - 1] == '\\') continue;
                nettoye.Append(c);
            }
            saisi = nettoye.ToString();

            // Retire le dernier antislash, sauf s'il nomme la racine (C:\).
            while (saisi.Length > 3 && saisi.EndsWith(Messages.SepRep(), StringComparison.Ordinal))
                saisi = saisi.Substring(0, saisi.Length - 1);

            // "C:" devient "C:\". Windows lit "C:" comme le dossier de travail du
            // lecteur, rarement le dossier souhaité.
            if (saisi.Length == 2 && saisi[1] == ':') saisi += Messages.SepRep();

            // Lettre de lecteur en majuscule pour l'affichage et la comparaison.
            if (saisi.Length >= 2 && saisi[1] == ':' && saisi[0] >= 'a' && saisi[0] <= 'z')
                saisi = char.ToUpperInvariant(saisi[0]) + saisi.Substring(1);

            // Example: " c:/Data//Sub " is trimmed, gets backslashes, has the double separator
            // collapsed and the drive letter raised, giving "C:\Data\Sub".
            return saisi;
        }

        /// <summary>
        /// Valide le chemin d'un dossier à partager. Le chemin doit déjà être normalisé.
        /// <paramref name="dossiersSysteme"/> liste les dossiers du système d'exploitation
        /// (Windows, Program Files…).
        /// </summary>
        public static string ResolvePath(string dossier,
            IReadOnlyList<string> dossiersSysteme)
        {
            // Checks run in order and the first failure wins: blank, UNC prefix,
            // PathHelper.IsInvalidPath, pattern mismatch, a colon at index 2 or later, bad
            // segments, bare drive root, then system folders. A null result means the path is
            // accepted.
            if (string.IsNullOrWhiteSpace(dossier)) return MessageText.TitleText;

            string chemin = dossier;

            if (chemin.StartsWith(Messages.PrefixeUnc(), StringComparison.Ordinal))
                return MessageText.NameText(chemin);

            if (PathHelper.IsInvalidPath(chemin))
                return MessageText.NameNotice(chemin);

            if (!CheminForme.IsMatch(chemin)) return MessageText.NameWarning(chemin);

            // Un second deux-points est un flux NTFS (C:\dossier:flux), pas un
            // chemin de fichier sous Windows.
            if (chemin.IndexOf(':', 2) >= 0) return MessageText.NameError(chemin);

            // Substring(3) skips the drive prefix and needs at least three characters. Empty
            // segments, for example from a trailing separator, are skipped. Any segment equal to
            // Point or PointPoint, ending in Point or Espace, or starting with Espace is refused
            // with NameError.
            foreach (string segment in chemin.Substring(3).Split('\\'))
            {
                if (segment.Length == 0) continue;
                if (segment == Messages.Point() || segment == Messages.PointPoint() ||
                    segment.EndsWith(Messages.Point(),  StringComparison.Ordinal) ||
                    segment.EndsWith(Messages.Espace(),  StringComparison.Ordinal) ||
                    segment.StartsWith(Messages.Espace(), StringComparison.Ordinal))
                    return MessageText.NameError(chemin);
            }

            // A bare drive root such as "C:\" has no segments to check above, so it is refused
            // here with FolderText.
            if (chemin.Length <= 3) return MessageText.FolderText(chemin);

            // Each non-blank system folder is normalized and then refused when it equals the path
            // or is an ancestor of it, ignoring case. Adding the separator after TrimEnd means
            // "C:\Windows" matches "C:\Windows\Temp" but not "C:\WindowsApps".
            foreach (string dossierSysteme in dossiersSysteme)
            {
                if (string.IsNullOrWhiteSpace(dossierSysteme)) continue;
                string refuse = NormalizePath(dossierSysteme);
                if (string.Equals(chemin, refuse, StringComparison.OrdinalIgnoreCase) ||
                    chemin.StartsWith(refuse.TrimEnd('\\') + Messages.SepRep(), StringComparison.OrdinalIgnoreCase))
                    return MessageText.PairText(chemin, refuse);
            }

            return null;
        }

        /// <summary>
        /// Valide un nom de partage.
        /// </summary>
        public static string ValidateName(string nom)
        {
            // Checks in order: blank gives SubtitleText, leading or trailing whitespace gives
            // ItemError, length over 80 gives EntryText, a control character or listed character
            // gives EntryNotice, dots only gives EntryNotice, and a refused name gives
            // EntryWarning. Null means the name is valid.
            if (string.IsNullOrWhiteSpace(nom)) return MessageText.SubtitleText;
            if (!string.Equals(nom, nom.Trim(), StringComparison.Ordinal)) return MessageText.ItemError(nom);
            if (nom.Length > MaxNameLength) return MessageText.EntryText(nom);

            // Characters below 0x20 are control characters.
            foreach (char c in nom)
                if (c < 0x20 || CaracteresInterdits.IndexOf(c) >= 0)
                    return MessageText.EntryNotice(nom);

            // Un nom formé seulement de points a le même sort que le chemin sous lequel il s'affiche.
            if (nom.Trim('.').Length == 0)
                return MessageText.EntryNotice(nom);

            // Also refuses any two-character name made of a letter followed by '$', such as "D$".
            // Names like "AB$" or "1$" pass this check.
            if (Array.Exists(NomsRefuses, n => string.Equals(n, nom, StringComparison.OrdinalIgnoreCase)) ||
                (nom.Length == 2 && nom[1] == '$' && char.IsLetter(nom[0])))
                return MessageText.EntryWarning(nom);

            return null;
        }

        /// <summary>
        /// Ordinal comparison against the Dollar resource, so only an exact trailing match counts.
        /// </summary>
        public static bool IsHiddenShare(string nom)
        {
            return nom.EndsWith(Messages.Dollar(), StringComparison.Ordinal);
        }

        /// <summary>
        /// True when the text equals an entry of ComptesReserves ignoring case, or when it matches
        /// the LectUsage pattern.
        /// </summary>
        public static bool IsWellKnownAccount(string sid)
        {
            return Array.Exists(ComptesReserves, a => string.Equals(a, sid, StringComparison.OrdinalIgnoreCase)) ||
                   LectUsage.IsMatch(sid);
        }

        /// <summary>
        /// Precedence: if sid is the system or administrators SID, returns EntryError(nom). If sid
        /// is a well-known account, returns PathText(nom). If sidAutre is system or administrators,
        /// returns PathNotice(nomAutre). If both SIDs are equal, returns PathWarning(nom).
        /// Otherwise returns null.
        /// </summary>
        public static string BuildConflictMessage(string sid, string sidAutre, string nom, string nomAutre)
        {
            if (MemeTexte(sid, Messages.SidSysteme()) || MemeTexte(sid, Messages.SidAdmins()))
                return MessageText.EntryError(nom);
            if (IsWellKnownAccount(sid)) return MessageText.PathText(nom);
            if (MemeTexte(sidAutre, Messages.SidSysteme()) || MemeTexte(sidAutre, Messages.SidAdmins()))
                return MessageText.PathNotice(nomAutre);
            if (MemeTexte(sidAutre, sid)) return MessageText.PathWarning(nom);
            return null;
        }

        /// <summary>
        /// Returns four allow entries, none inherited, in a fixed order: system, administrators,
        /// the modify SID and the read SID. When written by SharedFolderService.Store,
        /// Priority.Normal inherits to subfolders and files, while Priority.Low leaves the read
        /// entry on the folder itself.
        /// </summary>
        public static IReadOnlyList<Record> BuildAccessRules(string sidModification, string sidLecture)
        {
            return new[]
            {
                new Record(Messages.SidSysteme(),  2032127, Priority.Normal, true, false),
                new Record(Messages.SidAdmins(),   2032127, Priority.Normal, true, false),
                new Record(sidModification,        1245631, Priority.Normal, true, false),
                new Record(sidLecture,             1048609, Priority.Low, true, false)
            };
        }

        /// <summary>
        /// Returns two allow entries with Priority.Low, for administrators and the Utilisateurs
        /// SID. Under Store's mapping, both apply only to the folder itself.
        /// </summary>
        public static IReadOnlyList<Record> GetBaseAccessRules()
        {
            return new[]
            {
                new Record(Messages.SidAdmins(), 2032127, Priority.Low, true, false),
                new Record(Messages.SidUtilisateurs(), 1245631, Priority.Low, true, false)
            };
        }

        /// <summary>
        /// Both sides are normalized before the case-insensitive comparison, so "c:/data" and
        /// "C:\Data" count as the same path.
        /// </summary>
        public static bool AreSamePaths(string a, string b)
        {
            return string.Equals(NormalizePath(a), NormalizePath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The path is trimmed, stripped of trailing dots and lowercased, while the name is kept as
        /// given. The prefix, separator and extension all come from resources.
        /// </summary>
        public static string BuildUncPath(string chemin, string nom)
        {
            return Messages.PrefixeUnc() + chemin.Trim().TrimEnd('.').ToLowerInvariant()
                           + Messages.SepRep() + nom + Messages.ExtRap();
        }

        /// <summary>
        /// Maps six SIDs to display names. Only the system name is returned without going through
        /// Localizer. Any other SID gives null.
        /// </summary>
        public static string GetLocalizedAccountName(string sid)
        {
            if (MemeTexte(sid, Messages.SidSysteme())) return Messages.NomSysteme();
            if (MemeTexte(sid, Messages.SidAdmins())) return Localizer.Translate(Messages.NomAdministrateurs());
            if (MemeTexte(sid, Messages.SidUtilisateurs())) return Localizer.Translate(Messages.NomUtilisateurs());
            if (MemeTexte(sid, Messages.SidCreateurProprietaire())) return Localizer.Translate(Messages.NomCreateurProprietaire());
            if (MemeTexte(sid, Messages.SidToutLeMonde())) return Localizer.Translate(Messages.NomToutLeMonde());
            if (MemeTexte(sid, Messages.SidUtilisateursAuthentifies())) return Localizer.Translate(Messages.NomUtilisateursAuthentifies());
            return null;
        }

        // Comparaison volontairement en texte, sans résolution de SID par Windows.
        private static bool MemeTexte(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
