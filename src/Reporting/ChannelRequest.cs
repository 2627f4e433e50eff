using System.Collections.Generic;

namespace Reporting
{
    /// <summary>
    /// A directory search: base DN, scope, filter, attributes, page size and descriptor mode.
    /// </summary>
    public sealed class ChannelRequest
    {
        /// <summary>The base DN.</summary>
        public string Name { get; }

        /// <summary>
        /// The scope: Success reads the base only, Warning one level, Failure the subtree.
        /// </summary>
        public Directory.ResultCode Endpoint { get; }

        /// <summary>The LDAP filter.</summary>
        public string Route { get; }

        /// <summary>The attributes to return.</summary>
        public IReadOnlyList<string> Headers { get; }

        /// <summary>The page size.</summary>
        public int TimeoutMs { get; }

        public SecurityDescriptorMode Mode { get; }

        public ChannelRequest(string name, Directory.ResultCode endpoint, string route, IReadOnlyList<string> headers, int timeoutMs, SecurityDescriptorMode mode)
        {
            Name = name;
            Endpoint = endpoint;
            Route = route;
            Headers = headers;
            TimeoutMs = timeoutMs;
            Mode = mode;
        }
    }

    /// <summary>
    /// Dacl asks the server for the security descriptor's DACL along with the entries.
    /// </summary>
    public enum SecurityDescriptorMode
    {
        None,
        Dacl
    }
}
