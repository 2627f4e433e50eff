using System;
using System.Collections.Generic;

namespace Reporting
{
    /// <summary>
    /// Opens a directory client on a server: Search on a plain connection, SearchScoped on the
    /// global catalog.
    /// </summary>
    public interface IDirectoryClientFactory
    {
        ActiveDirectorySync.IDirectoryClient Search(string server, bool secure);

        ActiveDirectorySync.IDirectoryClient SearchScoped(string server, bool secure);
    }

    /// <summary>
    /// A read-only directory session.
    /// </summary>
    public interface IDirectorySession : IDisposable
    {
        string GetName();

        Directory.DirectoryServerInfo GetSource();

        IReadOnlyList<Directory.SearchEntry> Query(ChannelRequest request);
    }
}
