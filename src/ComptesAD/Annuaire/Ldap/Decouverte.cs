/*
 * Finds the local machine's DNS domain and host name, and on Windows builds an ordered,
 * duplicate-free list of domain controller hosts for a domain. GetGroups first asks netapi32's
 * DsGetDcNameW for one writable directory server. For dotted domain names it then walks a
 * DnsQuery_W SRV answer, orders it with SortAndDeduplicateHosts and appends hosts not yet seen.
 * Hosts from both sources pass through NormalizeDomainName, so the seen-set compares like with
 * like. Native buffers are released in finally blocks, and a missing DLL or entry point yields
 * null or an empty list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Advisor;
using App.Commands;
using Reporting;

namespace ComptesAD.Annuaire.Ldap;

public sealed class Decouverte : IProfileSource
{
    /// <summary>
    /// DsGetDcNameW flags combined in FindDomainController: ask for a directory server that is
    /// writable and reachable by IP, and for its name in DNS form.
    /// </summary>
    private const uint DsDirectoryServiceRequired = 0x00000010;
    private const uint DsIpRequired = 0x00000200;
    private const uint DsWritableRequired = 0x00001000;
    private const uint DsReturnDnsName = 0x40000000;

    /// <summary>
    /// Standard DNS record type number for SRV, also used to skip other record types found in the
    /// returned chain.
    /// </summary>
    private const ushort DnsTypeSrv = 33;
    /// <summary>
    /// Free type for DnsRecordListFree, so the whole chained list from DnsQuery_W is released and
    /// not just one record.
    /// </summary>
    private const int DnsFreeRecordList = 1;

    /// <summary>
    /// Returns 0 on success and writes a buffer owned by netapi32 that must be released with
    /// NetApiBufferFree.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "DsGetDcNameW", ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    private static extern int DsGetDcNameW(
        [MarshalAs(UnmanagedType.LPWStr)] string? computerName,
        [MarshalAs(UnmanagedType.LPWStr)] string? domainName,
        IntPtr domainGuid,
        [MarshalAs(UnmanagedType.LPWStr)] string? siteName,
        uint flags,
        out IntPtr info);

    [DllImport("netapi32.dll", ExactSpelling = true)]
    private static extern int NetApiBufferFree(IntPtr buffer);

    /// <summary>
    /// Returns 0 on success and hands back the head of a linked record list that must be released
    /// with DnsRecordListFree.
    /// </summary>
    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode, EntryPoint = "DnsQuery_W", ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    private static extern int DnsQuery_W(
        [MarshalAs(UnmanagedType.LPWStr)] string name,
        ushort type,
        uint options,
        IntPtr extra,
        out IntPtr results,
        IntPtr reserved);

    [DllImport("dnsapi.dll", ExactSpelling = true)]
    private static extern void DnsRecordListFree(IntPtr records, int freeType);

    /// <summary>
    /// Prefers the DNS suffix from the IP configuration; if reading it fails, ResolveDomainName
    /// falls back to the user's domain, which for a local account equals the machine name and so
    /// gives null.
    /// </summary>
    public string? GetDisplayName()
    {
        string? domaineIp;
        try
        {
            domaineIp = IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }
        catch (NetworkInformationException)
        {
            domaineIp = null;
        }

        return ResolveDomainName(domaineIp, Environment.UserDomainName, Environment.MachineName);
    }

    /// <summary>
    /// Returns a lowercase host name: the resolved host entry when it is dotted, otherwise machine
    /// name, separator text and IP-configuration suffix, otherwise the bare machine name. A
    /// SocketException from the resolver only moves on to the next step.
    /// </summary>
    public string GetEmail()
    {
        string machine = Environment.MachineName.ToLowerInvariant();
        string? hote;
        try
        {
            hote = Dns.GetHostEntry(Resources.Messages.a()).HostName;
        }
        catch (SocketException)
        {
            hote = null;
        }

        // IndexOf('.') > 0 rejects single-label names and names starting with a dot; 'pc01' falls
        // through, while 'pc01.corp.example.' becomes 'pc01.corp.example'.
        if (!string.IsNullOrEmpty(hote) && hote.IndexOf('.') > 0)
        {
            return hote.TrimEnd('.').ToLowerInvariant();
        }

        string? domaineIp;
        try
        {
            domaineIp = IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }
        catch (NetworkInformationException)
        {
            domaineIp = null;
        }

        // An empty suffix leaves the lowercase machine name alone, with no separator appended.
        return !string.IsNullOrEmpty(domaineIp)
            ? machine + Resources.Messages.jW() + domaineIp.Trim().TrimEnd('.').ToLowerInvariant()
            : machine;
    }

    /// <summary>
    /// Canonical form for comparing hosts: outer whitespace, leading backslashes (DsGetDcNameW
    /// returns controller names with a \\ prefix) and trailing dots are removed, then the text is
    /// lowercased. '  \\DC1.Corp.Example. ' becomes 'dc1.corp.example'; null, empty or input that
    /// reduces to nothing gives null.
    /// </summary>
    public static string? NormalizeDomainName(string? hote)
    {
        if (string.IsNullOrEmpty(hote))
        {
            return null;
        }

        string nettoye = hote.Trim().TrimStart('\\').Trim().TrimEnd('.');
        return nettoye.Length == 0
            ? null
            : nettoye.ToLowerInvariant();
    }

    /// <summary>
    /// Copies the input into a new list, then sorts by GetCode ascending, GetCategory descending
    /// and lowercased message compared ordinally. The result depends on input order only where all
    /// three keys tie. Messages are then normalized and kept in sorted order; the first occurrence
    /// wins and null or blank entries are dropped.
    /// </summary>
    public static IReadOnlyList<string> SortAndDeduplicateHosts(IEnumerable<ErrorDetails> enregistrements)
    {
        List<ErrorDetails> bruts = [.. enregistrements];
        bruts.Sort(static (x, y) =>
        {
            int compareTo = x.GetCode().CompareTo(y.GetCode());
            if (compareTo != 0)
            {
                return compareTo;
            }

            // Arguments are swapped here, so the larger GetCategory sorts first: two entries with
            // equal GetCode and categories 100 and 50 come out 100, then 50.
            compareTo = y.GetCategory().CompareTo(x.GetCategory());
            return compareTo != 0
                ? compareTo
                : string.CompareOrdinal(x.GetMessage().ToLowerInvariant(), y.GetMessage().ToLowerInvariant());
        });

        List<string> hotes = [];
        HashSet<string> vus = new(StringComparer.OrdinalIgnoreCase);
        foreach (ErrorDetails bru in bruts)
        {
            string? hote = NormalizeDomainName(bru.GetMessage());
            if (hote is not null && vus.Add(hote))
            {
                hotes.Add(hote);
            }
        }

        return hotes;
    }

    /// <summary>
    /// Picks the DNS suffix when non-empty (trimmed, trailing dot removed, lowercased). Otherwise
    /// it takes the directory domain, unless that equals the machine name ignoring case. (null,
    /// 'PC01', 'pc01') gives null; (null, 'CORP', 'pc01') gives 'corp'. Whitespace-only suffix text
    /// counts as present and yields an empty string.
    /// </summary>
    public static string? ResolveDomainName(string? hoteDns, string? domaineAnnuaire, string? nomMachine)
    {
        if (!string.IsNullOrEmpty(hoteDns))
        {
            return hoteDns.Trim().TrimEnd('.').ToLowerInvariant();
        }

        if (string.IsNullOrEmpty(domaineAnnuaire))
        {
            return null;
        }

        return string.Equals(domaineAnnuaire, nomMachine, StringComparison.OrdinalIgnoreCase)
            ? null
            : domaineAnnuaire.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The DsGetDcNameW controller comes first, then SRV hosts in sorted order. vus spans both
    /// steps, so a host found by both appears once. An empty domain or a non-Windows platform
    /// returns an empty list.
    /// </summary>
    public IReadOnlyList<string> GetGroups(string domaine)
    {
        List<string> ordre = [];
        HashSet<string> vus = new(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(domaine) || !PlatformInfo.IsWindows())
        {
            return ordre;
        }

        string? controleur = FindDomainController(domaine);
        if (controleur is not null && vus.Add(controleur))
        {
            ordre.Add(controleur);
        }

        // The SRV lookup runs only for names with a dot after the first character, so a
        // single-label name such as 'CORP' relies on the DsGetDcNameW result alone.
        if (domaine.IndexOf('.') > 0)
        {
            IReadOnlyList<ErrorDetails> bruts = QuerySrvRecords(domaine);
            foreach (string hote in SortAndDeduplicateHosts(bruts))
            {
                if (vus.Add(hote))
                {
                    ordre.Add(hote);
                }
            }
        }

        return ordre;
    }

    /// <summary>
    /// Returns the normalized DNS name of one controller, or null on a non-Windows platform, a
    /// non-zero status, an empty buffer or a missing native library.
    /// </summary>
    public static string? FindDomainController(string domaine)
    {
        if (!PlatformInfo.IsWindows())
        {
            return null;
        }

        IntPtr buffer = IntPtr.Zero;
        try
        {
            // Combined value is 0x40001210.
            uint indicateurs = DsDirectoryServiceRequired | DsIpRequired | DsWritableRequired | DsReturnDnsName;
            int code = DsGetDcNameW(computerName: null, domaine, IntPtr.Zero, siteName: null, indicateurs, out buffer);
            if (code != 0 || buffer == IntPtr.Zero)
            {
                return null;
            }

            // Only DomainControllerName is read. It points into the native buffer, so
            // PtrToStringUni must copy the string out before finally frees that buffer.
            DomainControllerInfo informations = Marshal.PtrToStructure<DomainControllerInfo>(buffer);
            return NormalizeDomainName(Marshal.PtrToStringUni(informations.DomainControllerName));
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        finally
        {
            // Runs on every return path, including the early error return, so a buffer written
            // alongside a failure status is still freed.
            if (buffer != IntPtr.Zero)
            {
                _ = NetApiBufferFree(buffer);
            }
        }
    }

    /// <summary>
    /// Queries SRV records for a name made of a resource prefix plus the domain. Returns one
    /// ErrorDetails per SRV record, built from target name, priority, weight and port. A
    /// non-Windows platform, empty domain, non-zero DNS status or missing native library gives an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<ErrorDetails> QuerySrvRecords(string domaine)
    {
        List<ErrorDetails> enregistrements = [];
        if (!PlatformInfo.IsWindows() || string.IsNullOrEmpty(domaine))
        {
            return enregistrements;
        }

        IntPtr resultats = IntPtr.Zero;
        try
        {
            // Options 0 request standard query behaviour.
            int code = DnsQuery_W(
                Resources.Messages.alY() + domaine,
                DnsTypeSrv,
                0U,
                IntPtr.Zero,
                out resultats,
                IntPtr.Zero);
            if (code != 0 || resultats == IntPtr.Zero)
            {
                return enregistrements;
            }

            IntPtr courant = resultats;
            int nombre = 0;
            // Follows Suivant through the chain; the post-increment check lets nombre run from 0
            // to 999, so at most 1000 records are visited even if the chain is very long.
            while (courant != IntPtr.Zero && nombre++ < 1000)
            {
                DnsRecordSrv enregistrement = Marshal.PtrToStructure<DnsRecordSrv>(courant);
                // The chain can hold non-SRV records; only type 33 entries are read through the
                // SRV layout, and blank targets are skipped.
                if (enregistrement.Type == DnsTypeSrv)
                {
                    string? hote = Marshal.PtrToStringUni(enregistrement.NomCible);
                    if (!string.IsNullOrEmpty(hote))
                    {
                        enregistrements.Add(new ErrorDetails(hote, enregistrement.Priorite, enregistrement.Poids, enregistrement.Port));
                    }
                }

                courant = enregistrement.Suivant;
            }

            return enregistrements;
        }
        catch (DllNotFoundException)
        {
            return enregistrements;
        }
        catch (EntryPointNotFoundException)
        {
            return enregistrements;
        }
        finally
        {
            // Frees the whole list on every path, after all target strings have been copied into
            // managed memory.
            if (resultats != IntPtr.Zero)
            {
                DnsRecordListFree(resultats, DnsFreeRecordList);
            }
        }
    }

    /// <summary>
    /// Mirrors the native DNS_RECORD header followed by its SRV data. Field order and sizes must
    /// stay as they are: PtrToStructure reads by sequential layout, so any change shifts Suivant,
    /// NomCible and the SRV numbers to wrong offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DnsRecordSrv
    {
        public IntPtr Suivant;
        public IntPtr Name;
        public ushort Type;
        public ushort LongueurDonnees;
        public uint Drapeaux;
        public uint Ttl;
        public uint Reserve;
        public IntPtr NomCible;
        public ushort Priorite;
        public ushort Poids;
        public ushort Port;
        public ushort Remplissage;
    }

    /// <summary>
    /// Mirrors DOMAIN_CONTROLLER_INFOW field for field; only the first pointer is used, but the
    /// rest keep the layout matching the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DomainControllerInfo
    {
        public IntPtr DomainControllerName;
        public IntPtr DomainControllerAddress;
        public uint DomainControllerAddressType;
        public Guid DomainGuid;
        public IntPtr DomainName;
        public IntPtr DnsForestName;
        public uint Flags;
        public IntPtr DcSiteName;
        public IntPtr ClientSiteName;
    }
}
