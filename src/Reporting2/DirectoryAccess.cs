/*
 * Reads the accounts named in a folder's ACL and adds allow rules to it, converting a CopyOptions
 * value into file-system rights. GrantAccess reads the current ACL, adds one inheritable rule and
 * writes it back, so existing rules stay in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using App.Commands;
using Resources;
using CopyOptions = global::Access.CopyOptions;

namespace Reporting2
{
    /// <summary>Lecture des comptes présents dans l'ACL d'un dossier et attribution d'accès.</summary>
    public sealed class DirectoryAccess : global::Core.IResoluteurGroupes
    {
        public IReadOnlyList<string> ListAccountIdentities(string chemin)
        {
            DirectorySecurity acl = new DirectoryInfo(chemin).GetAccessControl(AccessControlSections.Access);
            List<string> sids = new List<string>();
            HashSet<string> recensés = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only explicit rules are read, inherited ones excluded; allow and deny rules both
            // count, and each SID appears once in first-seen order, compared case-insensitively.
            foreach (FileSystemAccessRule regle in acl.GetAccessRules(true, false, typeof(SecurityIdentifier)))
            {
                string sid = regle.IdentityReference.Value;
                if (recensés.Add(sid))
                {
                    sids.Add(sid);
                }
            }
            return sids;
        }

        /// <summary>Contrôle total pour l'option complète, sinon lecture, écriture et suppression.</summary>
        public static FileSystemRights ToFileSystemRights(CopyOptions options)
        {
            // Any option other than Full gets this set, which lacks ChangePermissions,
            // TakeOwnership and DeleteSubdirectoriesAndFiles.
            if (options != CopyOptions.Full)
            {
                return FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;
            }
            return FileSystemRights.FullControl;
        }

        /// <summary>Ajoute une règle héritée pour un SID à l'ACL d'un dossier.</summary>
        public void GrantAccess(string chemin, string sid, CopyOptions options)
        {
            // The SID is validated before the ACL is read, so a malformed value throws without
            // touching the folder.
            if (!AclHelper.IsValidAccountName(sid))
            {
                throw new ArgumentException(Messages.lY() + sid, Messages.Nu());
            }

            DirectoryInfo info = new DirectoryInfo(chemin);
            DirectorySecurity acl = info.GetAccessControl(AccessControlSections.Access);
            // The rule is inherited by subfolders and files.
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), ToFileSystemRights(options), InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
    }
}
