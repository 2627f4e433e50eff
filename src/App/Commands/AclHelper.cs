using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Core;
using Resources;
using Messages = Resources.Messages;
using DirectoryListing = global::Directory.DirectoryListing;

namespace App.Commands
{
    /// <summary>Lecture des ACL locales, résolution des SID et verrouillage des dossiers.</summary>
    public static class AclHelper
    {
        /// <summary>
        /// The pattern is built once and shared by every validation. It is matched with
        /// culture-invariant rules.
        /// </summary>
        private static readonly Regex s_sidRegex = new Regex(Messages.aeK(), RegexOptions.CultureInvariant);

        /// <summary>Format strict d'un SID, réutilisé par les validations de chemins et de destinations.</summary>
        public static bool IsValidAccountName(string sid)
        {
            // Null or empty never reaches the pattern and always counts as invalid.
            return !string.IsNullOrEmpty(sid) && s_sidRegex.IsMatch(sid);
        }

        /// <summary>Résout un SID, ou le retourne inchangé s'il n'est pas résolvable.</summary>
        public static string ResolveAccountName(string sid)
        {
            // Any SID that cannot be parsed or mapped falls back to its raw text, so callers
            // always get a displayable string.
            try
            {
                return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IdentityNotMappedException || ex is SystemException)
            {
                return sid;
            }
        }

        /// <summary>Lit les ACL d'un dossier ou d'un fichier, et le propriétaire.</summary>
        public static IReadOnlyList<EntreeACLPersistee> ReadAccessEntries(string chemin, out string proprietaire)
        {
            // Anything that is not an existing folder is read as a file, so a missing path fails
            // in the file branch.
            FileSystemSecurity fs = System.IO.Directory.Exists(chemin)
                ? (FileSystemSecurity)new DirectoryInfo(chemin).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
                : new FileInfo(chemin).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);

            List<EntreeACLPersistee> entrees = new List<EntreeACLPersistee>();
            foreach (FileSystemAccessRule acl in fs.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                string sid = acl.IdentityReference.Value;
                // Going through uint stops the high bit from sign-extending. A rule with bit 31
                // set reads as 2147483648, not as a negative number.
                long mask = (long)(uint)acl.FileSystemRights;
                // The last flag records only the inherit-only propagation flag. Rules inherited
                // from the parent are part of this list too.
                entrees.Add(new EntreeACLPersistee(sid, ResolveAccountName(sid), mask,
                    acl.AccessControlType == AccessControlType.Allow,
                    (acl.PropagationFlags & PropagationFlags.InheritOnly) != 0));
            }

            // The owner stays null when the descriptor holds none.
            proprietaire = fs.GetOwner(typeof(SecurityIdentifier))?.Value;
            return entrees;
        }

        /// <summary>Lit le propriétaire seul, sans lire les ACL.</summary>
        public static string GetOwnerName(string chemin)
        {
            try
            {
                ObjectSecurity os = System.IO.Directory.Exists(chemin)
                    ? (ObjectSecurity)new DirectoryInfo(chemin).GetAccessControl(AccessControlSections.Owner)
                    : new FileInfo(chemin).GetAccessControl(AccessControlSections.Owner);
                return os.GetOwner(typeof(SecurityIdentifier))?.Value;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is SystemException)
            {
                return null;
            }
        }

        /// <summary>Lit la liste d'accès d'un chemin et, sur demande, celle des fichiers associés.</summary>
        public static DirectoryListing CollectAccessReport(string chemin, string operateurSid, bool inclureFichiers, string exe = null)
        {
            // Index 0 is always the requested path itself. The loop below relies on this to take
            // the owner and to decide which failures abort.
            IReadOnlyList<string> cibles = inclureFichiers
                ? AccessReport.ExpandExecutablePaths(chemin, exe, File.Exists, System.IO.Directory.Exists, ListMatchingFiles)
                : new string[] { chemin };

            List<EntreeACLPersistee> entrees = new List<EntreeACLPersistee>();
            string proprietaire = null;
            for (int i = 0; i < cibles.Count; i++)
            {
                IReadOnlyList<EntreeACLPersistee> brut;
                string proprio;
                try
                {
                    // Other errors on the root, such as an I/O error, are not caught here and
                    // reach the caller.
                    brut = ReadAccessEntries(cibles[i], out proprio);
                }
                catch (UnauthorizedAccessException) when (i == 0)
                {
                    // Racine illisible : repli sur le seul propriétaire.
                    return AccessReport.EmptySummary(GetOwnerName(chemin));
                }
                catch (Exception ex) when (i > 0 && (ex is UnauthorizedAccessException || ex is IOException || ex is SystemException))
                {
                    // Un fichier verrouillé ou vidé entre l'énumération et la lecture est ignoré,
                    // pour ne pas faire refuser toute la lecture de la cible.
                    continue;
                }
                // L'ACL de la racine est lue en premier ; les fichiers lui sont ajoutés.
                entrees.AddRange(brut);
                if (i == 0)
                {
                    // The owner comes from the root only. Owners of the added files are ignored.
                    proprietaire = proprio;
                }
            }

            return AccessReport.BuildSummary(entrees, proprietaire, operateurSid);
        }

        /// <summary>Fichiers du dossier qui suivent le motif attendu, ou aucun si le dossier est illisible.</summary>
        private static IEnumerable<string> ListMatchingFiles(string dossier)
        {
            try
            {
                // Only the top level is read; nested subfolders are not.
                return System.IO.Directory.GetFiles(dossier, Messages.JV(), SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
            {
                // An unreadable folder yields no files, so the report then covers the folder entry
                // but none of its files.
                return Array.Empty<string>();
            }
        }

        /// <summary>Construit une règle d'autorisation pour un SID.</summary>
        private static FileSystemAccessRule Ace(string sid, FileSystemRights droits, bool herite)
        {
            // Inheriting to both containers and objects makes the rule reach every subfolder and
            // file below. Files pass false because they have no children.
            InheritanceFlags flags = herite ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
            return new FileSystemAccessRule(new SecurityIdentifier(sid), droits, flags, PropagationFlags.None, AccessControlType.Allow);
        }

        /// <summary>Crée le dossier s'il manque et lui attribue des ACL protégées, contrôle total compris pour l'opérateur.</summary>
        public static void CreateSecureDirectory(string racine, string operateurSid)
        {
            if (string.IsNullOrEmpty(racine))
            {
                throw new ServiceException(Messages.agz(), Localizer.Translate(Messages.aHA()), 500, null);
            }
            if (!IsValidAccountName(operateurSid))
            {
                throw new ServiceException(Messages.agz(), Localizer.Translate(Messages.aHa()), 500, null);
            }

            // Both checks run before the try, so their own messages are not replaced by the
            // wrapped error below.
            try
            {
                DirectorySecurity acl = new DirectorySecurity();
                // Protection is on and inherited rules are dropped, so the folder ends up with
                // exactly the three rules added here.
                acl.SetAccessRuleProtection(true, false);
                foreach (string sid in new[] { Messages.agG(), Messages.pq(), operateurSid })
                {
                    acl.AddAccessRule(Ace(sid, FileSystemRights.FullControl, true));
                }
                DirectoryInfo info = new DirectoryInfo(racine);
                if (!info.Exists)
                {
                    // Creating the folder with the descriptor means the new folder never carries
                    // the parent's rules, even briefly.
                    info.Create(acl);
                }
                // This also runs on a folder that already existed, replacing its whole rule list.
                info.SetAccessControl(acl);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is InvalidOperationException || ex is PrivilegeNotHeldException || ex is SystemException)
            {
                // Every failure surfaces as a ServiceException with code 500, carrying the path,
                // the system message and the operator SID.
                throw new ServiceException(Messages.agz(), LogMessages.BuildTrimmedMessage(racine, ex.Message, operateurSid).GetText(), 500, null);
            }
        }

        /// <summary>Protège un dossier existant : contrôle total aux comptes intégrés, lecture et exécution à l'opérateur.</summary>
        public static void RestrictDirectory(string destination, string operateurSid)
        {
            if (!IsValidAccountName(operateurSid))
            {
                throw new ArgumentException(Localizer.Translate(Messages.aHa()));
            }

            // Unlike CreateSecureDirectory, this never creates the folder.
            DirectorySecurity acl = new DirectorySecurity();
            acl.SetAccessRuleProtection(true, false);   // isole de l'héritage du parent
            foreach (string sid in new[] { Messages.agG(), Messages.pq() })
            {
                acl.AddAccessRule(Ace(sid, FileSystemRights.FullControl, true));
            }
            // Lecture et exécution seulement pour l'opérateur.
            acl.AddAccessRule(Ace(operateurSid, FileSystemRights.ReadAndExecute, true));

            // There is no catch here, so a missing folder or a refused write reaches the caller.
            new DirectoryInfo(destination).SetAccessControl(acl);
        }

        /// <summary>
        /// Attribue au seul opérateur le contrôle total d'un dossier, créé s'il manque.
        /// False si l'attribution échoue.
        /// </summary>
        public static bool TrySecureDirectory(string chemin, string operateurSid)
        {
            // The SID is not checked first. An unparsable one throws ArgumentException inside the
            // try and yields false.
            try
            {
                DirectorySecurity acl = new DirectorySecurity();
                acl.SetAccessRuleProtection(true, false);   // isole de l'héritage du parent
                // Only the operator remains, so the built-in accounts lose access to this folder.
                acl.AddAccessRule(Ace(operateurSid, FileSystemRights.FullControl, true));

                DirectoryInfo info = new DirectoryInfo(chemin);
                if (!info.Exists)
                {
                    info.Create(acl);
                }
                info.SetAccessControl(acl);
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is ArgumentException || ex is SystemException)
            {
                return false;
            }
        }

        /// <summary>
        /// Verrouille un fichier existant : contrôle total au seul opérateur, sans héritage.
        /// False si le fichier manque ou si l'attribution échoue.
        /// </summary>
        public static bool TrySecureFile(string chemin, string operateurSid)
        {
            try
            {
                // A missing file is never created; it just yields false.
                if (!File.Exists(chemin))
                {
                    return false;
                }

                FileSecurity acl = new FileSecurity();
                acl.SetAccessRuleProtection(true, false);   // isole de l'héritage du parent
                acl.AddAccessRule(Ace(operateurSid, FileSystemRights.FullControl, false));
                new FileInfo(chemin).SetAccessControl(acl);
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException || ex is ArgumentException || ex is SystemException)
            {
                return false;
            }
        }
    }
}
