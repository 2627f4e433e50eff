/*
 * Implements IDocumentStore against the local machine. It checks administrator membership, reads
 * drive kind and file-system format, lists system folders, tests and creates directories, reads
 * and writes directory ACLs as Record lists, converts between account names and SIDs, and creates
 * or updates network shares through NatifPartage. Record.Kind carries the inheritance scope:
 * GetAccessScope turns flags into a Priority on read, and Store turns a Priority back into flags
 * on write. Native buffers are freed in finally blocks. A non-zero native return code becomes a
 * DecodeException via FabriquerErreur, except the not-found code in Resolve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Access;
using App.Commands;
using ComptesAD.App;
using Resources;

namespace Reporting2
{
    /// <summary>
    /// Contrôles système du partage de dossiers : droits, format de disque,
    /// ACL des dossiers et partages réseau.
    /// </summary>
    public sealed class SharedFolderService : IDocumentStore
    {
        private readonly IKeyResolver _client;
        /// <summary>
        /// The parameterless constructor uses a RegistryKeyResolver as the key resolver passed to
        /// IsDirty.
        /// </summary>
        public SharedFolderService() : this(new RegistryKeyResolver())
        {
        }

        public SharedFolderService(IKeyResolver client)
        {
            _client = client;
        }

        /// <summary>
        /// True when the current Windows token is in the role of the Messages.SidAdmins() SID. The
        /// identity is disposed after the check.
        /// </summary>
        public bool IsOpen()
        {
            using (WindowsIdentity identite = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(identite).IsInRole(
                    new SecurityIdentifier(Messages.SidAdmins()));
        }

        public bool IsDirty()
        {
            return CurrentIdentity.IsProductOptionMatch(_client);
        }

        public TypeSupport ReadStatus(string chemin)
        {
            return DriveClassifier.GetDriveKind(chemin);
        }

        /// <summary>
        /// Returns the file-system format name of the path's drive root. Returns null when the path
        /// has no root, or when DriveInfo throws because the drive is missing, not ready or not
        /// accessible.
        /// </summary>
        public string ReadContent(string chemin)
        {
            try
            {
                string racine = Path.GetPathRoot(chemin);
                return string.IsNullOrEmpty(racine) ? null : new DriveInfo(racine).DriveFormat;
            }
            catch (Exception ex) when (ex is IOException
                || ex is ArgumentException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Collects the Windows, Program Files and Program Files (x86) folders, skipping any that
        /// resolve to an empty string. The result has the shape ResolvePath takes as its
        /// system-folder list.
        /// </summary>
        public IReadOnlyList<string> ListNames()
        {
            var dossiers = new List<string>();
            foreach (Environment.SpecialFolder special in new[]
            {
                Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86
            })
            {
                string dossier = Environment.GetFolderPath(special);
                if (!string.IsNullOrEmpty(dossier)) dossiers.Add(dossier);
            }
            return dossiers;
        }

        public bool Exists(string chemin)
        {
            return System.IO.Directory.Exists(chemin);
        }
        /// <summary>
        /// True only when a file, not a directory, exists at the path.
        /// </summary>
        public bool IsLocked(string chemin)
        {
            return File.Exists(chemin);
        }

        public void Create(string chemin)
        {
            System.IO.Directory.CreateDirectory(chemin);
        }

        /// <summary>
        /// Reads only the access section, including both explicit and inherited rules, with
        /// identities as SID strings. Each rule becomes a Record holding the SID, the rights as an
        /// int, the scope from GetAccessScope, the allow flag and the inherited flag. The folder's
        /// protection flag is returned alongside the list.
        /// </summary>
        public DescripteurDossier Lookup(string chemin)
        {
            var info = new DirectoryInfo(chemin);
            DirectorySecurity securite = info.GetAccessControl(AccessControlSections.Access);

            var entrees = new List<Record>();
            foreach (FileSystemAccessRule regle in securite.GetAccessRules(
                true, true, typeof(SecurityIdentifier)))
            {
                entrees.Add(new Record(regle.IdentityReference.Value,
                    (int)regle.FileSystemRights,
                    GetAccessScope(regle.InheritanceFlags, regle.PropagationFlags),
                    regle.AccessControlType == AccessControlType.Allow, regle.IsInherited));
            }
            return new DescripteurDossier(securite.AreAccessRulesProtected, entrees);
        }

        /// <summary>
        /// Builds a new descriptor from scratch with protection on and inherited entries not
        /// preserved, so the folder ends up with exactly the given entries and nothing from its
        /// parent. Normal inherits to subfolders and files, High does the same with InheritOnly,
        /// and Low or Critical gets no inheritance. Visible selects Allow, otherwise Deny. Each
        /// Name must be a SID string, or the SecurityIdentifier constructor throws.
        /// </summary>
        public void Store(string chemin, IReadOnlyList<Record> entrees)
        {
            var securite = new DirectorySecurity();
            securite.SetAccessRuleProtection(true, false);

            foreach (Record entree in entrees)
            {
                InheritanceFlags heritage = InheritanceFlags.None;
                PropagationFlags propagation = PropagationFlags.None;
                if (entree.Kind == Priority.Normal)
                {
                    heritage = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                }
                else if (entree.Kind == Priority.High)
                {
                    heritage = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                    propagation = PropagationFlags.InheritOnly;
                }
                securite.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(entree.Name), (FileSystemRights)entree.Id,
                    heritage, propagation,
                    entree.Visible ? AccessControlType.Allow : AccessControlType.Deny));
            }

            new DirectoryInfo(chemin).SetAccessControl(securite);
        }

        /// <summary>
        /// None gives Low whatever the propagation. Container plus object inheritance gives Normal
        /// with no propagation and High with InheritOnly. Every other mix, for example
        /// ContainerInherit alone, gives Critical.
        /// </summary>
        public static Priority GetAccessScope(InheritanceFlags heritage, PropagationFlags propagation)
        {
            bool conteneurEtObjets = heritage == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
            if (heritage == InheritanceFlags.None) return Priority.Low;
            if (conteneurEtObjets && propagation == PropagationFlags.None) return Priority.Normal;
            if (conteneurEtObjets && propagation == PropagationFlags.InheritOnly) return Priority.High;
            return Priority.Critical;
        }

        /// <summary>
        /// Trimmed, uppercased text that AclHelper.IsValidAccountName accepts is treated as a SID
        /// string. Translate is called only so that it throws when the SID maps to no account, and
        /// its result is discarded. Any other text is treated as an account name and translated to
        /// a SID. Every caught failure returns null.
        /// </summary>
        public string LoadText(string sid)
        {
            string texte = sid.Trim();
            try
            {
                if (AclHelper.IsValidAccountName(texte.ToUpperInvariant()))
                {
                    var s = new SecurityIdentifier(texte.ToUpperInvariant());
                    s.Translate(typeof(NTAccount));
                    return s.Value;
                }
                var compte = (SecurityIdentifier)new NTAccount(texte).Translate(typeof(SecurityIdentifier));
                return compte.Value;
            }
            // IdentityNotMapped est un SystemException, pas une ArgumentException.
            catch (Exception ex) when (ex is IdentityNotMappedException
                || ex is ArgumentException || ex is SystemException)
            {
                return null;
            }
        }

        public string ReadName(string sid)
        {
            return AclHelper.ResolveAccountName(sid);
        }

        /// <summary>
        /// The first call at level 502 yields the name, path, type, remark and security-descriptor
        /// pointer. A second call at level 1005 yields a single Int32 that is kept as cache.
        /// </summary>
        public EntryInfo Resolve(string nom)
        {
            int retour = NatifPartage.NetShareGetInfo(null, nom, 502, out IntPtr tampon);
            // 2310 is the code that GetErrorDescription maps to share-not-found. Returning null
            // lets callers tell an absent share apart from a failure, while any other non-zero
            // code throws.
            if (retour == 2310) return null;
            if (retour != 0) throw FabriquerErreur(Messages.EtapeLire(), retour, nom);

            NatifPartage.InfoPartage502 info;
            byte[] descripteur = null;
            try
            {
                info = Marshal.PtrToStructure<NatifPartage.InfoPartage502>(tampon);
                // The descriptor points into the native buffer, so it is copied into a managed
                // array of its reported length before the buffer is freed. A null or invalid
                // descriptor leaves the array null.
                if (info.Descripteur != IntPtr.Zero && NatifPartage.IsValidSecurityDescriptor(info.Descripteur))
                {
                    int taille = NatifPartage.GetSecurityDescriptorLength(info.Descripteur);
                    descripteur = new byte[taille];
                    Marshal.Copy(info.Descripteur, descripteur, 0, taille);
                }
            }
            finally
            {
                NatifPartage.NetApiBufferFree(tampon);
            }

            int cache = 0;
            retour = NatifPartage.NetShareGetInfo(null, nom, 1005, out IntPtr tampon1005);
            if (retour != 0) throw FabriquerErreur(Messages.EtapeCache(), retour, nom);
            try { cache = Marshal.ReadInt32(tampon1005); }
            finally { NatifPartage.NetApiBufferFree(tampon1005); }

            // A null name or path from the native structure falls back to the requested name or to
            // Messages.Vide().
            return new EntryInfo(info.Nom ?? nom, info.Chemin ?? Messages.Vide(),
                info.Type, info.Remarque, descripteur, cache);
        }

        /// <summary>
        /// InfoPartage502 holds only a pointer, so the descriptor bytes are copied into unmanaged
        /// memory. That memory is freed in finally whether or not NetShareAdd succeeds.
        /// </summary>
        public void SaveRecord(string nom, string chemin, string remarque, byte[] descripteur)
        {
            IntPtr gardeDescripteur = Marshal.AllocHGlobal(descripteur.Length);
            try
            {
                Marshal.Copy(descripteur, 0, gardeDescripteur, descripteur.Length);

                var info = new NatifPartage.InfoPartage502
                {
                    Nom = nom,
                    Type = 0,
                    Remarque = remarque,
                    Permissions = 0,
                    UtilisationsMax = -1,
                    UtilisationsCourantes = 0,
                    Chemin = chemin,
                    MotDePasse = null,
                    Reserve = 0,
                    Descripteur = gardeDescripteur
                };
                int retour = NatifPartage.NetShareAdd(null, 502, ref info, out int erreurs);
                // The erreurs value from the native call is passed on, and FabriquerErreur
                // mentions it only when it is above zero.
                if (retour != 0) throw FabriquerErreur(Messages.EtapeCreer(), retour, nom, erreurs);
            }
            finally
            {
                Marshal.FreeHGlobal(gardeDescripteur);
            }
        }

        /// <summary>
        /// Replaces only the security descriptor of an existing share at level 1501, using the same
        /// allocate, copy and free pattern as SaveRecord.
        /// </summary>
        public void SaveBytes(string nom, byte[] descripteur)
        {
            IntPtr gardeDescripteur = Marshal.AllocHGlobal(descripteur.Length);
            try
            {
                Marshal.Copy(descripteur, 0, gardeDescripteur, descripteur.Length);

                var info = new NatifPartage.InfoPartage1501 { Reserve = 0, Descripteur = gardeDescripteur };
                int retour = NatifPartage.NetShareSetInfo(null, nom, 1501, ref info, out int erreurs);
                if (retour != 0) throw FabriquerErreur(Messages.EtapeEcrireDescripteur(), retour, nom, erreurs);
            }
            finally
            {
                Marshal.FreeHGlobal(gardeDescripteur);
            }
        }

        /// <summary>
        /// Writes the level-1005 value read by Resolve as cache.
        /// </summary>
        public void SaveVersion(string nom, int cache)
        {
            int valeur = cache;
            int retour = NatifPartage.NetShareSetInfo(null, nom, 1005, ref valeur, out int erreurs);
            if (retour != 0) throw FabriquerErreur(Messages.EtapeEcrireCache(), retour, nom, erreurs);
        }

        /// <summary>Nom DNS complet du poste ; <see cref="Environment.MachineName"/> en repli.</summary>
        public string GetPath()
        {
            try
            {
                // The first call with a null buffer only learns the required size, and its return
                // value is ignored. The size is accepted only between 1 and 1023. The buffer gets
                // one extra char, and the second call must report a length between 1 and the
                // buffer size minus one.
                int taille = 0;
                NatifPartage.GetComputerNameExW(3, null, ref taille);
                if (taille > 0 && taille < 1024)
                {
                    var tampon = new char[taille + 1];
                    int longueur = tampon.Length;
                    if (NatifPartage.GetComputerNameExW(3, tampon, ref longueur)
                        && longueur > 0 && longueur < tampon.Length)
                        return new string(tampon, 0, longueur);
                }
            }
            // kernel32 absent (portabilité, bac à sable) : valeur d'environnement.
            catch (Exception ex) when (ex is EntryPointNotFoundException
                || ex is DllNotFoundException)
            {
            }
            // Also used when the size is out of range or the second call fails.
            return Environment.MachineName;
        }

        /// <summary>
        /// Returns the raw native code without throwing, where zero means success.
        /// GetErrorDescription can turn any other code into text.
        /// </summary>
        public static int DeleteShare(string nom)
        {
            return NatifPartage.NetShareDel(null, nom, 0);
        }

        public static string GetErrorDescription(int code)
        {
            // Any code not listed falls back to ErCodeInconnu.
            switch (code)
            {
                case 5: return Localizer.Translate(Messages.ErAccesRefuse());
                case 87: return Localizer.Translate(Messages.ErParametre());
                case 123: return Localizer.Translate(Messages.ErNomInvalide());
                case 2114: return Localizer.Translate(Messages.ErServeurArrete());
                case 2116: return Localizer.Translate(Messages.ErCheminIntrouvable());
                case 2118: return Localizer.Translate(Messages.ErNomPris());
                case 2310: return Localizer.Translate(Messages.ErPartageIntrouvable());
                default: return Localizer.Translate(Messages.ErCodeInconnu());
            }
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write "throw
        /// FabriquerErreur(...)". The message combines the description, step, share name, invariant
        /// code and optional detail, and the code is stored on the exception.
        /// </summary>
        private static DecodeException FabriquerErreur(string etape, int code, string nom, int erreurs = 0)
        {
            string detail = erreurs > 0 ? Localizer.Format(Messages.FormatErreursPropriete(), new object[]
                { erreurs.ToString(CultureInfo.InvariantCulture) }) : Messages.Vide();
            return new DecodeException(Localizer.Format(Messages.FormatErreurPartage(), new object[]
                { GetErrorDescription(code), etape, nom, code.ToString(CultureInfo.InvariantCulture), detail }), code);
        }

    }
}
