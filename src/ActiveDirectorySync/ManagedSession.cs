/*
 * Adapts an IDirectoryClient to IDirectorySession by holding it behind a ReadOnlyLdapDirectory
 * wrapper. The name, source, query and dispose calls all forward to that one wrapped client.
 */
using System;
using System.Collections.Generic;
using App.Models;
using Core;
using Directory;
using Reporting;

namespace ActiveDirectorySync
{
    public sealed class ManagedSession : IDirectorySession, IDisposable
    {
        private readonly IDirectoryClient inner;

        public ManagedSession(IDirectoryClient client)
        {
            // A client that is already a ReadOnlyLdapDirectory is kept as is, so it is never
            // wrapped twice. Any other client is wrapped.
            this.inner = ((!(client is ReadOnlyLdapDirectory)) ? new ReadOnlyLdapDirectory(client) : client);
        }

        public string GetName()
        {
            // The cast throws InvalidCastException if the inner client does not implement
            // IConnectionInfo.
            return ((IConnectionInfo)inner).ConnectionUri;
        }

        public DirectoryServerInfo GetSource()
        {
            return inner.OpenSession();
        }

        public IReadOnlyList<SearchEntry> Query(ChannelRequest request)
        {
            return inner.SearchEntries(request);
        }

        public void Dispose()
        {
            // Disposing the session disposes the held client, so the session owns it after
            // construction.
            inner.Dispose();
        }
    }
}
