/*
 * Supplies host names for a client that the factory builds anew on each call. It returns the
 * machine name as the display name. It lists the lower-cased host names of non-excluded host
 * nodes, but only when the requested domain matches the machine name or the alternate host name.
 * It also joins the lower-cased name to the machine name. Only the factory and the name given at
 * construction are kept between calls.
 */
using System;
using System.Collections.Generic;
using Advisor;
using Core;
using Reporting;
using Messages = Resources.Messages;

namespace ActiveDirectorySync
{
    /// <summary>
    /// Fournit les noms de la machine et des contrôleurs connus du client.
    /// </summary>
    public sealed class ConnectionProvider : IProfileSource
    {
        /// <summary>
        /// The factory is invoked on every call, so each method reads the client's values as they
        /// are at that moment.
        /// </summary>
        private readonly Func<Client> _client;
        private readonly string _nom;

        public ConnectionProvider(Func<Client> client, string nom)
        {
            _client = client ?? throw new ArgumentNullException(Messages.ParamClientFactory());
            // A null name becomes Messages.Empty(), so GetEmail never lower-cases null.
            _nom = nom ?? Messages.Empty();
        }

        public string GetDisplayName()
        {
            string machine = _client().GetMachineName();
            if (machine.Length != 0)
            {
                return machine;
            }

            // An empty machine name yields null rather than an empty string, and
            // ConnectionResolver tests the result with IsNullOrEmpty.
            return null;
        }

        public IReadOnlyList<string> GetGroups(string domaine)
        {
            List<string> hotes = new List<string>();
            Client client = _client();
            // The domain is compared case-insensitively against both names. Any other domain,
            // including null, returns an empty list, never null.
            if (!string.Equals(domaine, client.GetMachineName(), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(domaine, client.GetAltHostName(), StringComparison.OrdinalIgnoreCase))
            {
                return hotes;
            }

            foreach (DataBag noeud in client.GetHostNodes())
            {
                // Nodes without the excluded key count as not excluded because of the false
                // default.
                if (!noeud.GetBool(Messages.ExcludedKey(), false))
                {
                    string hote = noeud.GetString(Messages.HostKey()) ?? Messages.Empty();
                    if (hote.Length > 0)
                    {
                        hotes.Add(hote.ToLowerInvariant());
                    }
                }
            }

            return hotes;
        }

        public string GetEmail()
        {
            string machine = _client().GetMachineName();
            // Only the name is lower-cased. Example: name "Admin" and machine "srv" give "admin" +
            // NameSeparator + "srv", and an empty machine name gives just "admin".
            string nom = _nom.ToLowerInvariant();
            if (machine.Length != 0)
            {
                return nom + Messages.NameSeparator() + machine;
            }

            return nom;
        }
    }
}
