/*
 * Holds read-only connection settings: server, address, user name, password, enabled and secure
 * flags, and proxy. ToCredential turns the user name and password into a NetworkCredential,
 * splitting out a domain written before a backslash.
 */
using System.Net;

namespace Reporting
{
    public sealed class CredentialSettings
    {
        private readonly string server;

        private readonly string address;

        private readonly string userName;

        private readonly string password;

        private readonly bool enabled;

        private readonly ProxySettings proxy;

        private readonly bool secure;

        public CredentialSettings(string server, string address, string userName, string password, bool enabled, ProxySettings proxy, bool secure)
        {
            this.server = server;
            this.address = address;
            this.userName = userName;
            this.password = password;
            this.enabled = enabled;
            this.proxy = proxy;
            this.secure = secure;
        }

        public string GetServer()
        {
            return this.server;
        }

        public string GetAddress()
        {
            return this.address;
        }

        public string GetUserName()
        {
            return this.userName;
        }

        public string GetPassword()
        {
            return this.password;
        }

        public bool IsEnabled()
        {
            return this.enabled;
        }

        public ProxySettings GetProxy()
        {
            return this.proxy;
        }

        public bool IsSecure()
        {
            return this.secure;
        }

        /// <summary>
        /// A user name that is empty after trimming yields null. Otherwise the trimmed name is
        /// split at its first backslash when that backslash is not at position 0. For example,
        /// CORP\svc gives user svc in domain CORP, while \svc or svc keeps the whole text as the
        /// user. The password is used as stored, without trimming.
        /// </summary>
        public NetworkCredential ToCredential()
        {
            if (this.GetUserName().Trim().Length == 0)
            {
                return null;
            }
            string text = this.GetUserName().Trim();
            int num = text.IndexOf('\\');
            if (num <= 0)
            {
                return new NetworkCredential(text, this.GetPassword());
            }
            return new NetworkCredential(text.Substring(num + 1), this.GetPassword(), text.Substring(0, num));
        }
    }
}
