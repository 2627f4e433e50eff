/*
 * Opens bound LDAP directory clients and picks the standard port from the SSL flag: 389 or 636 for
 * domain LDAP, 3268 or 3269 for the global catalog. Every public method goes through Open, which
 * binds before returning.
 */
using System.Net;
using ActiveDirectorySync;
using Directory2;

namespace Advisor
{
    public sealed class LdapConnector
    {
        public IDirectoryClient Connect(string server, bool useSsl)
        {
            return Open(new LdapDirectory(server, useSsl ? 636 : 389, useSsl, null));
        }

        public IDirectoryClient ConnectWithCredential(string server, bool useSsl, NetworkCredential identifiant)
        {
            return Open(new LdapDirectory(server, useSsl ? 636 : 389, useSsl, identifiant));
        }

        public IDirectoryClient ConnectPlain(string server)
        {
            return ConnectGlobalCatalog(server, useSsl: false);
        }

        public IDirectoryClient ConnectGlobalCatalog(string server, bool useSsl)
        {
            return Open(new LdapDirectory(server, useSsl ? 3269 : 3268, useSsl, null));
        }

        /// <summary>
        /// If Bind throws, the directory is disposed and the exception is rethrown, so callers get
        /// either a bound client or an exception.
        /// </summary>
        private static IDirectoryClient Open(LdapDirectory directory)
        {
            try
            {
                directory.Bind();
                return directory;
            }
            catch (System.Exception)
            {
                directory.Dispose();
                throw;
            }
        }
    }
}
