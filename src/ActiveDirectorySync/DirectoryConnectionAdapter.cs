/*
 * Implements the directory client factory over an LdapConnector: Search calls the connector's
 * Connect and SearchScoped its ConnectGlobalCatalog, both passing server and the secure flag
 * unchanged; a null connector is rejected at construction.
 */
using System;

namespace ActiveDirectorySync
{
    public sealed class DirectoryConnectionAdapter : global::Reporting.IDirectoryClientFactory
    {
        public DirectoryConnectionAdapter(global::Advisor.LdapConnector connector) { this.connector = connector ?? throw new ArgumentNullException(global::Resources.Messages.alP()); }
        public IDirectoryClient Search(string server, bool secure) { return connector.Connect(server, secure); }
        public IDirectoryClient SearchScoped(string server, bool secure) { return connector.ConnectGlobalCatalog(server, secure); }
        private readonly global::Advisor.LdapConnector connector;
    }
}
