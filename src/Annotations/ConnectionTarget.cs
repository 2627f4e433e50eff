/*
 * Holds a server, a login and a search base read from one row of a server result. FromRecord is
 * the only way to build one, and the values cannot change after that.
 */
using System.Text;
using Core;
using Messages = global::Resources.Messages;

namespace Annotations
{
    /// <summary>
    /// Cible de connexion lue dans un résultat du serveur.
    /// </summary>
    public sealed class ConnectionTarget
    {
        private readonly string serveur;
        private readonly string login;
        private readonly string baseRecherche;

        public string GetServer()
        {
            return serveur;
        }

        public string GetLogin()
        {
            return login;
        }

        public string GetBase()
        {
            return baseRecherche;
        }

        private ConnectionTarget(string serveur, string login, string baseRecherche)
        {
            this.serveur = serveur;
            this.login = login;
            this.baseRecherche = baseRecherche;
        }

        /// <param name="record">
        /// Ligne de la table d'un résultat de serveur.
        /// </param>
        public static ConnectionTarget FromRecord(DataBag record)
        {
            // Each value is read under its own key. When GetString gives null, the server and the
            // base fall back to one shared value and the login falls back to a different one, so
            // nothing is null unless those fallbacks are.
            return new ConnectionTarget(record.GetString(Messages.dU()) ?? Messages.a(), record.GetString(Messages.fq()) ?? Messages.eg(), record.GetString(Messages.du()) ?? Messages.a());
        }
    }
}
