/*
 * Fixed values for LDAP searches: control OIDs, the standard LDAP, LDAPS and global catalog ports,
 * page and result size limits, and two timeouts.
 */
using System;

namespace Reporting
{
    public static class LdapConstants
    {
        public const string PagedSearchOid = "1.2.840.113556.1.4.319";
        public const string SecurityFlagsOid = "1.2.840.113556.1.4.801";
        public const string TreeDeleteOid = "1.2.840.113556.1.4.805";
        public const string ExtendedDnOid = "1.2.840.113556.1.4.529";
        public const string ShowDeletedOid = "1.2.840.113556.1.4.417";
        public const string ServerSortOid = "1.2.840.113556.1.4.473";
        /// <summary>
        /// 389 and 3268 are the plain ports; 636 and 3269 are their TLS counterparts.
        /// </summary>
        public const int LdapPort = 389;
        public const int LdapsPort = 636;
        public const int GlobalCatalogPort = 3268;
        public const int GlobalCatalogSslPort = 3269;
        public const int DefaultPageSize = 500;
        public const int MaxSearchResults = 1000;

        public const int SmallPageSize = 50;

        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

        public static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(10);
    }
}
