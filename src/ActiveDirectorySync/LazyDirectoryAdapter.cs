using System;

namespace ActiveDirectorySync
{
    public sealed class LazyDirectoryAdapter : global::Reporting.IDirectoryClientFactory
    {
        /// <summary>
        /// The factory runs on every call, so each Search or SearchScoped gets a client from a
        /// newly created Client.
        /// </summary>
        public LazyDirectoryAdapter(Func<global::Reporting.Client> clientFactory) { this.clientFactory = clientFactory ?? throw new ArgumentNullException(global::Resources.Messages.Gd()); }
        public IDirectoryClient Search(string server, bool secure) { return clientFactory().CreateBuilder(server); }
        public IDirectoryClient SearchScoped(string server, bool secure) { return clientFactory().CreateBuilder(global::Resources.Messages.nH() + server); }

        private readonly Func<global::Reporting.Client> clientFactory;
    }
}
