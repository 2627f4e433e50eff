/*
 * Decides whether a profile may act on a directory entry, and from that which object classes it
 * may create or manage. IsAllowed grants everything when the profile's group list holds RID 512 or
 * 519. Otherwise it looks for a delegation whose scope covers the entry's normalized DN and whose
 * flag for the requested permission is set. The other methods call IsAllowed with fixed permission
 * keys.
 */
using System;
using System.Collections.Generic;
using Core;
using Messages = Resources.Messages;

namespace Reporting
{
    public static class AccessRules
    {
        public const string CreateUser = "creerUser";
        public const string CreateGroup = "creerGroupe";
        public const string CreateOu = "creerOu";
        public const string Write = "ecrire";
        public const string Reset = "reinitialiser";
        public const string Delete = "supprimer";
        public const string DeleteTree = "supprimerArbre";
        public const string WriteDac = "writeDac";

        public static bool IsAllowed(DataBag profile, string distinguishedName, string permission)
        {
            foreach (object groupValue in profile.GetList(Messages.mV()))
            {
                // A long is truncated to int, and any other value type becomes -1, which never
                // matches.
                int rid = ((!(groupValue is int intValue)) ? ((groupValue is long longValue) ? ((int)longValue) : (-1)) : intValue);
                if (rid == 512 || rid == 519)
                {
                    return true;
                }
            }
            string normalizedDn = NameNormalizer.Normalize(distinguishedName);
            foreach (object entry in profile.GetList(Messages.mv()))
            {
                // Entries that are not a DataBag are skipped rather than rejected.
                if (!(entry is DataBag delegation))
                {
                    continue;
                }
                string scope = NameNormalizer.Normalize(delegation.GetString(Messages.mP()));
                // An empty scope never matches. Otherwise the DN must equal the scope or end with
                // Messages.n() followed by it. The flag must also be present and true, because a
                // missing flag reads as false.
                if (scope.Length != 0 && (string.Equals(normalizedDn, scope, StringComparison.Ordinal) || normalizedDn.EndsWith(Messages.n() + scope, StringComparison.Ordinal)) && delegation.GetBool(permission, false))
                {
                    return true;
                }
            }
            return false;
        }

        public static IReadOnlyList<string> GetCreatableClasses(DataBag profile, string distinguishedName)
        {
            List<string> classes = new List<string>();
            // The checks are independent, so a profile may get any mix of classes; the first
            // permission adds two classes at once.
            if (IsAllowed(profile, distinguishedName, Messages.mW()))
            {
                classes.Add(Messages.MK());
                classes.Add(Messages.Ml());
            }
            if (IsAllowed(profile, distinguishedName, Messages.mw()))
            {
                classes.Add(Messages.MJ());
            }
            if (IsAllowed(profile, distinguishedName, Messages.mX()))
            {
                classes.Add(Messages.MH());
            }
            return classes;
        }

        public static IReadOnlyList<string> GetManagedClasses(DataBag profile, string distinguishedName)
        {
            if (!IsAllowed(profile, distinguishedName, Messages.mx()))
            {
                return Array.Empty<string>();
            }
            // One permission unlocks every name in ItemClassifier.KnownNames at once; that list is
            // returned directly.
            return ItemClassifier.KnownNames;
        }

        /// <summary>
        /// Mirrors GetCreatableClasses: MJ and MH, compared case-insensitively, map to the
        /// permission that adds them there. Every other class, null included, falls back to mW.
        /// </summary>
        public static string GetCreatePermission(string objectClass)
        {
            if (string.Equals(objectClass, Messages.MJ(), StringComparison.OrdinalIgnoreCase))
            {
                return Messages.mw();
            }
            if (string.Equals(objectClass, Messages.MH(), StringComparison.OrdinalIgnoreCase))
            {
                return Messages.mX();
            }
            return Messages.mW();
        }
    }
}
