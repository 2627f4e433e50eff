/*
 * Captures the current Windows session as a ContactInfo: name and user SID, whether a claim of the
 * chosen types matches the domain pattern, membership in the group SID from Messages, a registry
 * value comparison and token elevation. GetCurrentSession supplies the registry-backed resolver,
 * while BuildSession accepts any IKeyResolver so the registry check can run against another
 * source.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Models;
using Resources;

namespace App.Commands
{
    /// <summary>Diagnostic de la session courante : revendications, administration et élévation.</summary>
    public static class CurrentIdentity
    {
        public const string ProductOptionsKey = "HKLM\\SYSTEM\\CurrentControlSet\\Control\\ProductOptions";

        private static readonly Regex s_domainRegex = new Regex(Messages.aHK(), RegexOptions.CultureInvariant);

        /// <summary>Jeton courant, revendications, administration et élévation.</summary>
        public static ContactInfo GetCurrentSession()
        {
            return BuildSession(new global::Reporting2.RegistryKeyResolver());
        }

        /// <summary>Même captation, résolveur de clés injectable.</summary>
        public static ContactInfo BuildSession(IKeyResolver resolveur)
        {
            using (WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent())
            {
                List<KeyValuePair<string, string>> revendications = new List<KeyValuePair<string, string>>();
                foreach (Claim claim in windowsIdentity.Claims)
                {
                    revendications.Add(new KeyValuePair<string, string>(claim.Type, claim.Value));
                }

                bool estAdministrateur = new WindowsPrincipal(windowsIdentity).IsInRole(new SecurityIdentifier(Messages.pq()));
                // All arguments, including the token passed to IsElevated, are evaluated inside
                // the using block before the identity is disposed; a missing user SID falls back
                // to Messages.a().
                return new ContactInfo(windowsIdentity.Name, windowsIdentity.User?.Value ?? Messages.a(), RevendicationsADPresentes(revendications), estAdministrateur, IsProductOptionMatch(resolveur), IsElevated(windowsIdentity.Token));
            }
        }

        /// <summary>
        /// Vrai si une revendication retenue d'après son type a une valeur conforme au motif de domaine.
        /// </summary>
        public static bool RevendicationsADPresentes(IEnumerable<KeyValuePair<string, string>> revendications)
        {
            foreach (KeyValuePair<string, string> revendication in revendications)
            {
                // Only claims whose type ends with one of the two suffixes, ignoring case, are
                // tested; the first matching value returns true and an empty sequence gives false.
                if (!(revendication.Key.EndsWith(Messages.aHH(), StringComparison.OrdinalIgnoreCase) ||
                      revendication.Key.EndsWith(Messages.aHh(), StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // A null claim value is matched as Messages.a() instead of throwing.
                if (s_domainRegex.IsMatch(revendication.Value ?? Messages.a()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Compare la valeur de registre lue à la valeur attendue.</summary>
        public static bool IsProductOptionMatch(IKeyResolver resolveur)
        {
            return string.Equals(resolveur.ResolveKey(Messages.aHI(), Messages.aHi()), Messages.aHJ(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True si le token est élevé (GetTokenInformation).</summary>
        public static bool IsElevated(IntPtr jeton)
        {
            // A zero handle returns false without calling native code.
            if (jeton == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                // Requests information class 20 into a four-byte int; true only if the call
                // succeeds and the value is non-zero. A missing DLL or entry point reads as not
                // elevated, other exceptions propagate.
                return global::ComptesAD.App.Natif.GetTokenInformation(jeton, 20, out int élevé, 4, out _) && élevé != 0;
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
            {
                return false;
            }
        }

        /// <summary>Version de la session bâtie sur le domaine et le nom de l'utilisateur courant.</summary>
        public static ContactInfo CreateDomainSession(ContactInfo session)
        {
            // The name is rebuilt from the environment's domain and user name; the second value
            // keeps session.Email or a Messages value when empty, the flags are fixed as false,
            // true, false, and IsExpired is copied.
            return new ContactInfo(Environment.UserDomainName + Messages.gm() + Environment.UserName, string.IsNullOrEmpty(session.Email) ? Messages.aHj() : session.Email, false, true, false, session.IsExpired);
        }
    }
}
