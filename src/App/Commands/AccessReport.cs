/*
 * Turns the access rules read for a path into a summary. RightsToText renders a rights mask as
 * text. SummarizePrincipals keeps the explicitly allowed accounts other than the reference
 * accounts and the operator, and merges their rights per SID. IsTrustedPrincipal checks the owner,
 * and BuildSummary joins both results into a DirectoryListing, while EmptySummary carries only the
 * owner. ExpandExecutablePaths lists the paths to read with the given path always first, which
 * AclHelper.CollectAccessReport relies on to treat index 0 as the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Resources;
using DirectoryEntry = global::Directory.DirectoryEntry;
using DirectoryListing = global::Directory.DirectoryListing;

namespace App.Commands
{
    /// <summary>
    /// Rapport des accès d'un chemin : droits en texte, comptes surnuméraires et conformité du propriétaire.
    /// </summary>
    public static class AccessReport
    {
        public const string LocalSystemSid = "S-1-5-18";
        public const string AdministratorsSid = "S-1-5-32-544";
        public const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
        public const long FullControlMask = 1343029318L;

        /// <summary>Droits en entier → chaîne affichable.</summary>
        public static string RightsToText(long mask)
        {
            // Checks run from broadest to narrowest and the first hit returns a single label, so a
            // mask that passes here is never split into the per-bit list below.
            if ((mask & 268435456L) != 0L || (mask & 2032127L) == 2032127L)
            {
                return Messages.aHB();
            }
            // Every bit of the 197055 pattern must be present; a mask missing any one of them
            // falls through to the per-bit list.
            if ((mask & 197055L) == 197055L)
            {
                return Localizer.Translate(Messages.aHb());
            }
            // Each tested bit adds one label in this fixed order. Example: mask 6 fails both tests
            // above (6 & 197055 is 6), so bits 2 and 4 add two labels joined by the separator; a
            // mask with none of the tested bits gives an empty string.
            List<string> liste = new List<string>();
            if ((mask & 1073741824L) != 0L)
            {
                liste.Add(Localizer.Translate(Messages.aHC()));
            }
            if ((mask & 2L) != 0L)
            {
                liste.Add(Messages.aHc());
            }
            if ((mask & 4L) != 0L)
            {
                liste.Add(Messages.aHD());
            }
            if ((mask & 64L) != 0L)
            {
                liste.Add(Messages.aHd());
            }
            if ((mask & 65536L) != 0L)
            {
                liste.Add(Localizer.Translate(Messages.aHE()));
            }
            if ((mask & 262144L) != 0L)
            {
                liste.Add(Messages.aHe());
            }
            if ((mask & 524288L) != 0L)
            {
                liste.Add(Messages.aHF());
            }
            return string.Join(Messages.fL(), liste);
        }

        /// <summary>
        /// Comptes autorisés explicitement, hors comptes de référence et hors opérateur, avec leurs droits cumulés.
        /// </summary>
        public static IReadOnlyList<DirectoryEntry> SummarizePrincipals(IEnumerable<EntreeACLPersistee> entrees, string operateurSid)
        {
            // The three reference SIDs come from Messages and are matched case-insensitively; a
            // null or empty operator SID adds nothing.
            HashSet<string> sidsHorsRapport = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Messages.agG(), Messages.pq(), Messages.aHf() };
            if (!string.IsNullOrEmpty(operateurSid))
            {
                sidsHorsRapport.Add(operateurSid);
            }

            List<string> ordre = new List<string>();
            Dictionary<string, string> noms = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<string, long> cumuls = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (EntreeACLPersistee entree in entrees)
            {
                // An entry is kept only if it allows, is not marked inherited, shares at least one
                // bit with FullControlMask and is not excluded; its whole mask is merged, not just
                // the shared bits.
                if (!entree.Autorise || entree.Herite || (entree.DroitsFichier & FullControlMask) == 0 || sidsHorsRapport.Contains(entree.Sid))
                {
                    continue;
                }

                // The first entry for a SID fixes its list position and display name, falling back
                // to the SID when the account name is empty. These dictionaries compare ordinally,
                // unlike the case-insensitive exclusion set.
                if (!cumuls.ContainsKey(entree.Sid))
                {
                    ordre.Add(entree.Sid);
                    noms[entree.Sid] = string.IsNullOrEmpty(entree.Compte) ? entree.Sid : entree.Compte;
                    cumuls[entree.Sid] = 0L;
                }
                // Example: two entries for one SID with masks 2 and 4 merge to 6 and are reported
                // once as RightsToText(6).
                cumuls[entree.Sid] |= entree.DroitsFichier;
            }

            List<DirectoryEntry> surnuméraires = new List<DirectoryEntry>();
            foreach (string sid in ordre)
            {
                surnuméraires.Add(new DirectoryEntry(sid, noms[sid], RightsToText(cumuls[sid])));
            }
            return surnuméraires;
        }

        /// <summary>Le propriétaire est un compte de référence ou l'opérateur.</summary>
        public static bool IsTrustedPrincipal(string proprietaire, string operateurSid)
        {
            return string.Equals(proprietaire, Messages.agG(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(proprietaire, Messages.pq(), StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(operateurSid) && string.Equals(proprietaire, operateurSid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>État d'accès construit à partir des entrées lues et du propriétaire.</summary>
        public static DirectoryListing BuildSummary(IEnumerable<EntreeACLPersistee> entrees, string proprietaire, string operateurSid)
        {
            IReadOnlyList<DirectoryEntry> surnuméraires = SummarizePrincipals(entrees, operateurSid);
            // The first flag is true only when no extra account was found; the owner check does
            // not depend on the entries.
            return new DirectoryListing(surnuméraires.Count == 0, surnuméraires, proprietaire, IsTrustedPrincipal(proprietaire, operateurSid), Messages.aHG(), false);
        }

        /// <summary>État d'accès réduit au propriétaire, quand les ACL sont illisibles.</summary>
        public static DirectoryListing EmptySummary(string proprietaire)
        {
            // Unlike BuildSummary, no accounts are listed, the first flag and owner check are
            // false and the last flag is true.
            return new DirectoryListing(false, Array.Empty<DirectoryEntry>(), proprietaire, false, Messages.aHG(), true);
        }

        /// <summary>
        /// Cibles de lecture d'un dossier : la racine, l'exécutable et son fichier associé s'ils existent,
        /// puis le sous-dossier attendu et ses fichiers, triés en ordre ordinal.
        /// </summary>
        public static IReadOnlyList<string> ExpandExecutablePaths(string chemin, string exe, Func<string, bool> fichierExiste, Func<string, bool> dossierExiste, Func<string, IEnumerable<string>> énumérerFichiers)
        {
            List<string> cibles = new List<string> { chemin };
            // A null, empty or missing folder still yields a one-item list holding the path
            // itself.
            if (string.IsNullOrEmpty(chemin) || !dossierExiste(chemin))
            {
                return cibles;
            }

            // The executable and its suffixed companion are checked as given, not combined with
            // the folder, and each is added only if it exists.
            if (!string.IsNullOrEmpty(exe))
            {
                if (fichierExiste(exe))
                {
                    cibles.Add(exe);
                }
                if (fichierExiste(exe + Messages.aHg()))
                {
                    cibles.Add(exe + Messages.aHg());
                }
            }

            string racine = Path.Combine(chemin, Messages.Hm());
            if (dossierExiste(racine))
            {
                cibles.Add(racine);

                List<string> fichiers = new List<string>(énumérerFichiers(racine));
                // Ordinal sorting keeps the output stable whatever order the enumerator returns
                // files in.
                fichiers.Sort(StringComparer.Ordinal);
                cibles.AddRange(fichiers);
            }
            return cibles;
        }
    }
}
