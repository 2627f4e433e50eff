/*
 * Resolves the directory server to report on and builds the Document that describes it. Resolve
 * takes a starting point from the argument, the configuration or the profile source's host list.
 * It reads the domain topology with ReadDomainInfo and picks the final host with ChoisirServeur.
 * If that host differs from the discovery connection, it reconnects, then opens a session and,
 * when there are several ServiceNames, a scoped catalog connection. It then reads the password
 * layout, a policy header and the feature and capability flags. Connections belong to Resolve
 * until they are passed to the Document, and the finally block disposes any that were not.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Access;
using ActiveDirectorySync;
using Advisor;
using Core;
using Directory;
using Models;
using Messages = Resources.Messages;

namespace Reporting
{
    /// <summary>
    /// Résout le serveur Active Directory et construit le document du rapport des comptes.
    /// </summary>
    public sealed class ConnectionResolver
    {
        /// <summary>
        /// This number is appended after PortSeparator to the catalog host to form the address
        /// stored in the Document. SearchScoped itself receives only the bare host.
        /// </summary>
        private const int PortCatalogueGlobal = 3268;

        private readonly IDirectoryClientFactory _annuaire;
        private readonly IProfileSource _profils;
        private readonly ProgressReporter _options;
        /// <summary>
        /// It is invoked once per successful Resolve, so the contact data reflects resolution time,
        /// not construction time.
        /// </summary>
        private readonly Func<ContactInfo> _informationsExecution;
        private readonly string _machine;

        /// <summary>
        /// Both properties are localized message texts used as ServiceException messages in
        /// Resolve, and they are translated again on each access.
        /// </summary>
        public static string DefaultSearchRoot => App.Commands.Localizer.Translate(Messages.DomainNotFoundMessage());

        public static string RootSearchBase => App.Commands.Localizer.Translate(Messages.ServerRejectedMessage());

        /// <summary>
        /// This convenience constructor wraps the connector in DirectoryConnectionAdapter. It
        /// builds the contact from the process's user domain, DomainUserSeparator and user name,
        /// and uses the process machine name.
        /// </summary>
        public ConnectionResolver(
            LdapConnector connecteur,
            IProfileSource profils,
            ProgressReporter options)
            : this(
                new DirectoryConnectionAdapter(connecteur),
                profils,
                options,
                () => new ContactInfo(Environment.UserDomainName + Messages.DomainUserSeparator() + Environment.UserName, Messages.Empty(), false, false, false, false),
                Environment.MachineName)
        {
        }

        public ConnectionResolver(
            IDirectoryClientFactory annuaire,
            IProfileSource profils,
            ProgressReporter options,
            Func<ContactInfo> informationsExecution,
            string machine)
        {
            _annuaire = annuaire ?? throw new ArgumentNullException(Messages.ParamConnector());
            _profils = profils ?? throw new ArgumentNullException(Messages.ParamProfileSource());
            _options = options ?? throw new ArgumentNullException(Messages.ParamOptions());
            _informationsExecution = informationsExecution ?? throw new ArgumentNullException(Messages.ParamContactFactory());
            // A null machine name becomes Messages.Empty().
            _machine = machine ?? Messages.Empty();
        }

        public ProgressReporter Options => _options;

        public Document Resolve(InstallMode mode, RootSettings configuration, string serveur, bool lectureSeule)
        {
            // A blank argument counts as absent, and the configured server is consulted only then.
            // Both values are trimmed.
            string serveurSaisi = string.IsNullOrWhiteSpace(serveur) ? null : serveur.Trim();
            if (serveurSaisi == null && configuration != null && !string.IsNullOrWhiteSpace(configuration.Connection.Server))
            {
                serveurSaisi = configuration.Connection.Server.Trim();
            }

            // TLS comes only from the configuration, so a null configuration means no TLS.
            bool tls = configuration?.Connection.UseTls ?? false;

            // Both connections are tracked outside the try so the finally block can dispose
            // whichever was opened but not handed to the Document.
            IDirectoryClient entree = null;
            IDirectoryClient catalogue = null;
            try
            {
                DomainInfo domaine;
                string serveurResolu;
                if (serveurSaisi != null)
                {
                    try
                    {
                        entree = _annuaire.Search(serveurSaisi, tls);
                        domaine = ReadDomainInfo(entree);
                    }
                    catch (DirectoryException failure)
                    {
                        // Connection or read failures for an explicitly given server are rethrown
                        // naming the server as entered.
                        throw DirectoryHelper2.ToDirectoryException(failure, serveurSaisi, false);
                    }

                    // An entered host is accepted as is if it is a known controller, local or
                    // excluded. An excluded one is rejected later, once its session is open.
                    if (ContainsHost(serveurSaisi, domaine.LocalNames) || ContainsHost(serveurSaisi, domaine.ExcludedNames))
                    {
                        serveurResolu = serveurSaisi;
                    }
                    else if (string.Equals(serveurSaisi, domaine.SiteName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(serveurSaisi, domaine.SiteDn, StringComparison.OrdinalIgnoreCase))
                    {
                        // The entered value matched the domain's SiteName or SiteDn. The first
                        // profile host that is also in LocalNames becomes the candidate handed to
                        // ChoisirServeur. If none matches, the candidate stays null.
                        string controleurDepart = null;
                        foreach (string candidate in _profils.GetGroups(domaine.SiteName))
                        {
                            if (ContainsHost(candidate, domaine.LocalNames))
                            {
                                controleurDepart = candidate;
                                break;
                            }
                        }

                        serveurResolu = ChoisirServeur(domaine, controleurDepart);
                    }
                    else
                    {
                        DataBag contexte = new DataBag();
                        contexte[Messages.ServerKey()] = serveurSaisi;
                        // Any other value does not belong to this domain. The format receives
                        // SiteName twice.
                        throw new ServiceException(Messages.ServerNotFoundCode(), App.Commands.Localizer.Format(Messages.ServerNotInForestMessage(), new object[] { serveurSaisi, domaine.SiteName, domaine.SiteName }), 200, contexte);
                    }
                }
                else
                {
                    // With no server entered, discovery starts from the profile's display name and
                    // the host list returned for it. Either one being empty fails with
                    // DomainNotFoundCode.
                    string controleurDepart = _profils.GetDisplayName();
                    if (string.IsNullOrEmpty(controleurDepart))
                    {
                        throw new ServiceException(Messages.DomainNotFoundCode(), DefaultSearchRoot, 200, null);
                    }

                    IReadOnlyList<string> tentatives = _profils.GetGroups(controleurDepart);
                    if (tentatives.Count == 0)
                    {
                        throw new ServiceException(Messages.DomainNotFoundCode(), DefaultSearchRoot, 200, null);
                    }

                    string depart = null;
                    domaine = new DomainInfo();
                    // Hosts are tried in order, and the first that connects and yields domain info
                    // wins. Only retryable or transient failures move on to the next host. Any
                    // other DirectoryException leaves Resolve unwrapped, because the outer try has
                    // no catch.
                    foreach (string tentative in tentatives)
                    {
                        try
                        {
                            entree = _annuaire.Search(tentative, tls);
                            domaine = ReadDomainInfo(entree);
                            depart = tentative;
                            break;
                        }
                        catch (DirectoryException failure) when (failure.IsRetryable() || AdErrorMessages.IsTransientCode(failure.SubCode()))
                        {
                            // Search may have succeeded before ReadDomainInfo failed, so the
                            // connection is disposed before the next attempt to avoid leaking it.
                            if (entree != null) entree.Dispose();
                            entree = null;
                        }
                    }

                    // This is reached when every attempt failed transiently. depart and entree are
                    // set together, so both are null here.
                    if (entree == null || depart == null)
                    {
                        throw new ServiceException(Messages.UnreachableCode(), DirectoryHelper2.GetDefaultMessage(), 200, ServerContext(Messages.Empty()));
                    }

                    serveurResolu = ChoisirServeur(domaine, depart);
                }

                // ChoisirServeur can fall back to ServerName, which stays empty when the role
                // owner could not be matched to a known server.
                if (string.IsNullOrEmpty(serveurResolu))
                {
                    throw new ServiceException(Messages.UnreachableCode(), DirectoryHelper2.GetDefaultMessage(), 200, ServerContext(Messages.Empty()));
                }

                // If the chosen host is not, case-insensitively, the ConnectionUri of the
                // discovery connection, that connection is closed and a new one is opened to the
                // chosen host.
                if (!string.Equals(serveurResolu, ((IConnectionInfo)entree).ConnectionUri, StringComparison.OrdinalIgnoreCase))
                {
                    entree.Dispose();
                    entree = null;
                    try
                    {
                        entree = _annuaire.Search(serveurResolu, tls);
                    }
                    catch (DirectoryException failure)
                    {
                        throw DirectoryHelper2.ToDirectoryException(failure, serveurResolu, false);
                    }
                }

                DirectoryServerInfo serveurInfo;
                try
                {
                    serveurInfo = entree.OpenSession();
                }
                catch (DirectoryException failure)
                {
                    throw DirectoryHelper2.ToDirectoryException(failure, serveurResolu, false);
                }

                // The resolved host is refused when its session reports HasPagingControl or when
                // it is listed in ExcludedNames. An excluded host accepted earlier is stopped
                // here.
                if (serveurInfo.HasPagingControl() || ContainsHost(serveurResolu, domaine.ExcludedNames))
                {
                    throw new ServiceException(Messages.ServerRejectedCode(), RootSearchBase, 200, ServerContext(serveurResolu));
                }

                string catalogueGlobal = null;
                // A catalog connection is opened only when more than one ServiceNames entry was
                // found. It uses the resolved server, unless that server is not preferred and
                // preferred names exist. Example: resolved "dc2" with PreferredNames ["dc1.corp"]
                // gives host "dc1.corp" and address "dc1.corp" + PortSeparator + "3268".
                if (domaine.ServiceNames.Count > 1)
                {
                    string hoteCatalogue = serveurResolu;
                    if (!ContainsHost(serveurResolu, domaine.PreferredNames) && domaine.PreferredNames.Count > 0)
                    {
                        hoteCatalogue = domaine.PreferredNames[0];
                    }

                    catalogueGlobal = string.Concat(hoteCatalogue, Messages.PortSeparator(), PortCatalogueGlobal.ToString(CultureInfo.InvariantCulture));
                    try
                    {
                        catalogue = _annuaire.SearchScoped(hoteCatalogue, tls);
                    }
                    catch (DirectoryException failure)
                    {
                        throw DirectoryHelper2.ToDirectoryException(failure, catalogueGlobal, false);
                    }
                }

                List<DocumentHeader> entetes = new List<DocumentHeader>();
                PageLayout strategie;
                bool fonctionnalites;
                bool capacites;
                try
                {
                    // ReadPolicyHeader, HasFeature and HasCapability return defaults on
                    // non-retryable, non-transient errors. Failures from them that reach this
                    // catch are therefore retryable or transient, and they are rewrapped with the
                    // resolved server.
                    strategie = ReadPasswordLayout(domaine.domainEntry);
                    DocumentHeader entete = ReadPolicyHeader(entree, domaine, configuration);
                    if (entete != null)
                    {
                        entetes.Add(entete);
                    }

                    fonctionnalites = HasFeature(entree, domaine);
                    capacites = HasCapability(entree, domaine);
                }
                catch (DirectoryException failure)
                {
                    throw DirectoryHelper2.ToDirectoryException(failure, serveurResolu, false);
                }

                // The value starts from strategie.Height and is replaced by the Priority of a
                // header whose IsLocked is set. entetes holds at most one header.
                int longueurMinimale = strategie.Height;
                foreach (DocumentHeader entete in entetes)
                {
                    if (entete.IsLocked)
                    {
                        longueurMinimale = entete.Priority;
                    }
                }

                ContactInfo execution = _informationsExecution();
                // In read-only mode the Document receives the connection wrapped in
                // ReadOnlyLdapDirectory. The catalog connection is passed unwrapped.
                IDirectoryClient client = lectureSeule ? new App.Models.ReadOnlyLdapDirectory(entree) : entree;
                Document document = new Document(
                    mode,
                    lectureSeule,
                    serveurResolu,
                    catalogueGlobal,
                    new ProfileInfo(domaine.SiteName, domaine.SiteDn, domaine.HostName, domaine.HostDn, domaine.ServerName),
                    new GroupSettings(domaine.ServerDn, domaine.ServiceNames, domaine.PreferredNames),
                    domaine.AliasNames,
                    strategie,
                    entetes,
                    longueurMinimale,
                    fonctionnalites,
                    capacites,
                    execution,
                    _machine,
                    null,
                    client,
                    catalogue);
                // Clearing both locals hands ownership to the Document, so the finally block does
                // not dispose connections the Document now uses.
                entree = null;
                catalogue = null;
                return document;
            }
            finally
            {
                // This runs on every exception path and disposes whatever connection is still
                // held.
                if (entree != null) entree.Dispose();
                if (catalogue != null) catalogue.Dispose();
            }
        }

        /// <summary>
        /// Builds the error context with one entry under ServerKey, which can be an empty string.
        /// </summary>
        private static DataBag ServerContext(string serveur)
        {
            DataBag contexte = new DataBag();
            contexte[Messages.ServerKey()] = serveur;
            return contexte;
        }

        /// <summary>
        /// Order of preference: first the profile's GetEmail value, then the candidate, each
        /// accepted only if it is in LocalNames and not in ExcludedNames. Otherwise the role
        /// owner's ServerName is returned, which may be empty. A null candidate skips the second
        /// test.
        /// </summary>
        private string ChoisirServeur(DomainInfo domaine, string candidat)
        {
            string local = _profils.GetEmail();
            if (ContainsHost(local, domaine.LocalNames) && !ContainsHost(local, domaine.ExcludedNames))
            {
                return local;
            }

            if (candidat != null && ContainsHost(candidat, domaine.LocalNames) && !ContainsHost(candidat, domaine.ExcludedNames))
            {
                return candidat;
            }

            return domaine.ServerName;
        }

        /// <summary>
        /// An exact case-insensitive match always counts. When nom has no dot, the first label of
        /// each candidate is also compared. Example: "dc1" matches "DC1.corp.local", but "dc1.corp"
        /// does not match "dc1.other". Null or empty nom never matches.
        /// </summary>
        internal static bool ContainsHost(string nom, IEnumerable<string> noms)
        {
            if (string.IsNullOrEmpty(nom))
            {
                return false;
            }

            string court = nom.Split('.')[0];
            bool sansDomaine = nom.IndexOf('.') < 0;
            foreach (string candidat in noms)
            {
                if (string.Equals(candidat, nom, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (sansDomaine && string.Equals(candidat.Split('.')[0], court, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills DomainInfo from one session with three searches and two lookups by DN.
        /// Cross-reference entries come from the partitions container, alias suffixes from the
        /// partitions entry, and server and settings entries from the sites container. The role
        /// owner host is read last, from the domain entry.
        /// </summary>
        private static DomainInfo ReadDomainInfo(IDirectoryClient client)
        {
            DomainInfo info = new DomainInfo();
            DirectoryServerInfo serveur = client.OpenSession();
            // HostName holds the default naming context and DomainName the configuration naming
            // context, whatever the field names suggest.
            info.HostName = serveur.DefaultNamingContext();
            info.DomainName = serveur.ConfigurationNamingContext();
            info.domainEntry = client.FindByDn(info.HostName, AdAttributeHelpers.PersonPropertyNames);
            // HostDn is the domain entry's SID string, or empty when the domain entry or attribute
            // is missing.
            info.HostDn = info.domainEntry?.GetSidString(Messages.ObjectSidAttribute()) ?? Messages.Empty();

            string partitions = Messages.PartitionsPrefix() + info.DomainName;
            foreach (SearchEntry reference in client.SearchEntries(new ChannelRequest(partitions, ResultCode.Warning, Messages.CrossRefFilter(), AdAttributeHelpers.GroupPropertyNames, 500, SecurityDescriptorMode.None)))
            {
                string contexte = reference.GetFirstString(Messages.NamingContextAttribute()) ?? Messages.Empty();
                string racine = reference.GetFirstString(Messages.DnsRootAttribute()) ?? Messages.Empty();
                // The cross-reference whose naming context equals the default naming context
                // supplies SiteName (its DNS root) and SiteDn (the NetBios attribute).
                if (StringEscaper.AreEqualIgnoreCase(contexte, info.HostName))
                {
                    info.SiteName = racine;
                    info.SiteDn = reference.GetFirstString(Messages.NetBiosNameAttribute()) ?? Messages.Empty();
                }

                if (StringEscaper.AreEqualIgnoreCase(contexte, serveur.SchemaNamingContext()))
                {
                    info.ServerDn = racine;
                }

                // Entries with flag value 2 set in SystemFlagsAttribute and a non-empty root are
                // added to ServiceNames. A missing attribute reads as 0 and is skipped.
                if ((reference.GetInt32(Messages.SystemFlagsAttribute()).GetValueOrDefault() & 2) != 0 && racine.Length > 0)
                {
                    info.ServiceNames.Add(racine);
                }
            }

            // When no cross-reference matched the schema naming context, ServerDn falls back to
            // SiteName.
            if (info.ServerDn.Length == 0)
            {
                info.ServerDn = info.SiteName;
            }

            // vus removes duplicate aliases case-insensitively, so SiteName comes first and each
            // suffix appears once.
            HashSet<string> vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (info.SiteName.Length > 0 && vus.Add(info.SiteName))
            {
                info.AliasNames.Add(info.SiteName);
            }

            SearchEntry partitionsEntree = client.FindByDn(partitions, AdAttributeHelpers.ComputerPropertyNames);
            if (partitionsEntree != null)
            {
                foreach (string suffixe in partitionsEntree.GetStringValues(Messages.UpnSuffixesAttribute()))
                {
                    if (suffixe.Length > 0 && vus.Add(suffixe))
                    {
                        info.AliasNames.Add(suffixe);
                    }
                }
            }

            string sites = Messages.SitesPrefix() + info.DomainName;
            // Maps each server object's DN to its lower-cased host name. Settings entries and the
            // role owner are resolved through this map by their parent DN.
            Dictionary<string, string> hotes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (SearchEntry serveurEntree in client.SearchEntries(new ChannelRequest(sites, ResultCode.Failure, Messages.ServerFilter(), AdAttributeHelpers.ContainerPropertyNames, 500, SecurityDescriptorMode.None)))
            {
                string hote = serveurEntree.GetFirstString(Messages.DnsHostNameAttribute());
                if (!string.IsNullOrEmpty(hote))
                {
                    hotes[serveurEntree.DistinguishedName()] = hote.ToLowerInvariant();
                }
            }

            foreach (SearchEntry parametres in client.SearchEntries(new ChannelRequest(sites, ResultCode.Failure, Messages.NtdsSettingsFilter(), NtdsSettingsAttributes, 500, SecurityDescriptorMode.None)))
            {
                string hote;
                // The settings entry's DN without its first component is looked up in the server
                // map. Entries for unmapped servers, or for servers that do not host the default
                // naming context, are skipped.
                if (hotes.TryGetValue(StringEscaper.RemainingAfterComma(parametres.DistinguishedName()), out hote) && HostsNamingContext(parametres, info.HostName))
                {
                    // Each matching server goes into exactly one of ExcludedNames or LocalNames,
                    // chosen by whether its object classes include ReadOnlyServerClass. It is also
                    // added to PreferredNames when OptionsAttribute has flag 1.
                    if (DirectoryHelper2.ContainsIgnoreCase(parametres.GetStringValues(Messages.ObjectClassAttribute()), Messages.ReadOnlyServerClass()))
                    {
                        info.ExcludedNames.Add(hote);
                    }
                    else
                    {
                        info.LocalNames.Add(hote);
                    }

                    if ((parametres.GetInt32(Messages.OptionsAttribute()).GetValueOrDefault() & 1) != 0)
                    {
                        info.PreferredNames.Add(hote);
                    }
                }
            }

            // The role owner value's parent DN is looked up in the server map. When the value is
            // absent or unmatched, ServerName stays empty.
            string proprietaire = info.domainEntry?.GetFirstString(Messages.RoleOwnerAttribute());
            string hoteProprietaire;
            if (!string.IsNullOrEmpty(proprietaire) && hotes.TryGetValue(StringEscaper.RemainingAfterComma(proprietaire), out hoteProprietaire))
            {
                info.ServerName = hoteProprietaire;
            }

            return info;
        }

        /// <summary>
        /// Returns true as soon as one of the three context attributes lists the given context. If
        /// all three are empty it also returns true, so servers without these values are kept. If
        /// one is filled but lacks the context, it returns false.
        /// </summary>
        private static bool HostsNamingContext(SearchEntry parametres, string contexte)
        {
            bool renseigne = false;
            foreach (string attribut in new[] { Messages.MasterContextsAttribute(), Messages.LegacyMasterContextsAttribute(), Messages.PartialReplicaAttribute() })
            {
                IReadOnlyList<string> valeurs = parametres.GetStringValues(attribut);
                if (valeurs.Count != 0)
                {
                    renseigne = true;
                    foreach (string valeur in valeurs)
                    {
                        if (StringEscaper.AreEqualIgnoreCase(valeur, contexte))
                        {
                            return true;
                        }
                    }
                }
            }

            return !renseigne;
        }

        /// <summary>
        /// With no domain entry, or no MinPasswordLengthAttribute, a zero layout is built with
        /// false as its fourth argument. Otherwise missing numbers read as 0, and complexity is
        /// flag 1 of PasswordPropertiesAttribute.
        /// </summary>
        private static PageLayout ReadPasswordLayout(SearchEntry domaine)
        {
            if (domaine == null || !domaine.HasAttribute(Messages.MinPasswordLengthAttribute()))
            {
                return new PageLayout(0, true, 0, false, null);
            }

            int longueur = domaine.GetInt32(Messages.MinPasswordLengthAttribute()).GetValueOrDefault();
            bool complexite = (domaine.GetInt32(Messages.PasswordPropertiesAttribute()).GetValueOrDefault() & 1) != 0;
            int historique = domaine.GetInt32(Messages.PasswordHistoryAttribute()).GetValueOrDefault();
            return new PageLayout(longueur, complexite, historique, true, null);
        }

        /// <summary>
        /// Returns null without configuration. The account path comes first: it reads the DN from
        /// Cache.GetIdentifier, follows ResultantPolicyAttribute and uses that entry. The group
        /// path comes next and picks the password settings entry that applies to the DN from
        /// Cache.GetReference. Non-retryable, non-transient errors give DefaultHeader, and others
        /// propagate.
        /// </summary>
        private static DocumentHeader ReadPolicyHeader(IDirectoryClient client, DomainInfo info, RootSettings configuration)
        {
            if (configuration == null)
            {
                return null;
            }

            try
            {
                string compte = DirectoryHelper2.ReadDirectoryValue(client, configuration.Cache.GetIdentifier());
                if (compte != null)
                {
                    IReadOnlyList<SearchEntry> comptes = client.SearchEntries(new ChannelRequest(compte, ResultCode.Failure, Messages.ObjectFilter(), DirectoryHelper2.ToAttributeArray(Array.Empty<string>()), 500, SecurityDescriptorMode.None));
                    if (comptes.Count > 0)
                    {
                        string strategie = client.FindByGuid(comptes[0].ObjectGuid(), AdAttributeHelpers.SitePropertyNames)?.GetFirstString(Messages.ResultantPolicyAttribute());
                        if (!string.IsNullOrEmpty(strategie))
                        {
                            SearchEntry entree = client.FindByDn(strategie, AdAttributeHelpers.OuPropertyNames);
                            // A policy DN that resolves to nothing, or to an entry without a
                            // minimum length, gives the default header instead of falling through
                            // to the group path.
                            return entree == null || !entree.HasAttribute(Messages.PolicyMinLengthAttribute()) ? DefaultHeader() : HeaderFrom(entree);
                        }
                    }
                }

                string groupe = DirectoryHelper2.ReadDirectoryValue(client, configuration.Cache.GetReference());
                // The group path is also reached when the account is missing or has no resultant
                // policy value.
                if (groupe == null)
                {
                    return null;
                }

                IReadOnlyList<SearchEntry> groupes = client.SearchEntries(new ChannelRequest(groupe, ResultCode.Failure, Messages.GroupObjectFilter(), DirectoryHelper2.ToAttributeArray(Array.Empty<string>()), 500, SecurityDescriptorMode.None));
                if (groupes.Count == 0)
                {
                    return null;
                }

                string groupeDn = groupes[0].DistinguishedName();
                SearchEntry retenue = null;
                string conteneur = string.Format(CultureInfo.InvariantCulture, Messages.PasswordSettingsContainerFormat(), info.HostName);
                foreach (SearchEntry candidate in client.SearchEntries(new ChannelRequest(conteneur, ResultCode.Warning, Messages.PasswordSettingsFilter(), AdAttributeHelpers.OuPropertyNames, 500, SecurityDescriptorMode.None)))
                {
                    bool applique = false;
                    foreach (string cible in candidate.GetStringValues(Messages.PolicyAppliesToAttribute()))
                    {
                        if (StringEscaper.AreEqualIgnoreCase(cible, groupeDn))
                        {
                            applique = true;
                        }
                    }

                    if (applique)
                    {
                        // The lowest precedence wins, and a missing precedence counts as
                        // int.MaxValue. On a tie the first entry found is kept. Example: 20 then
                        // 10 keeps 10, and 10 then 10 keeps the first.
                        if (retenue != null
                            && candidate.GetInt32(Messages.PolicyPrecedenceAttribute()).GetValueOrDefault(int.MaxValue) >= retenue.GetInt32(Messages.PolicyPrecedenceAttribute()).GetValueOrDefault(int.MaxValue))
                        {
                            continue;
                        }

                        retenue = candidate;
                    }
                }

                return retenue == null ? null : HeaderFrom(retenue);
            }
            catch (DirectoryException failure) when (!failure.IsRetryable() && !AdErrorMessages.IsTransientCode(failure.SubCode()))
            {
                return DefaultHeader();
            }
        }

        /// <summary>
        /// This header has an empty name, zero numbers and true as its fourth argument. It is used
        /// when a policy cannot be read or has no minimum length.
        /// </summary>
        private static DocumentHeader DefaultHeader()
        {
            return new DocumentHeader(Messages.Empty(), 0, 0, true, 0, false, null);
        }

        private static DocumentHeader HeaderFrom(SearchEntry entree)
        {
            return new DocumentHeader(
                DirectoryHelper2.GetDisplayName(entree),
                entree.GetInt32(Messages.PolicyPrecedenceAttribute()).GetValueOrDefault(),
                entree.GetInt32(Messages.PolicyMinLengthAttribute()).GetValueOrDefault(),
                AdAttributeHelpers.ParseBooleanText(entree.GetFirstString(Messages.PolicyComplexityAttribute())).GetValueOrDefault(),
                entree.GetInt32(Messages.PolicyHistoryAttribute()).GetValueOrDefault(),
                true,
                null);
        }

        /// <summary>
        /// Returns true when the directory service entry under the configuration naming context has
        /// at least one FeatureAttribute value. A missing entry gives false.
        /// </summary>
        private static bool HasFeature(IDirectoryClient client, DomainInfo info)
        {
            try
            {
                SearchEntry service = client.FindByDn(
                    string.Format(CultureInfo.InvariantCulture, Messages.DirectoryServiceFormat(), info.DomainName),
                    DirectoryHelper2.ToAttributeArray(new[] { Messages.FeatureAttribute() }));
                return service != null && service.GetStringValues(Messages.FeatureAttribute()).Count > 0;
            }
            catch (DirectoryException failure) when (!failure.IsRetryable() && !AdErrorMessages.IsTransientCode(failure.SubCode()))
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true if either filter finds anything under the default naming context. The
        /// second search runs only when the first finds nothing.
        /// </summary>
        private static bool HasCapability(IDirectoryClient client, DomainInfo info)
        {
            try
            {
                if (client.SearchEntries(new ChannelRequest(info.HostName, ResultCode.Failure, Messages.FirstCapabilityFilter(), DirectoryHelper2.ToAttributeArray(Array.Empty<string>()), 500, SecurityDescriptorMode.None)).Count > 0)
                {
                    return true;
                }

                return client.SearchEntries(new ChannelRequest(info.HostName, ResultCode.Failure, Messages.SecondCapabilityFilter(), DirectoryHelper2.ToAttributeArray(Array.Empty<string>()), 500, SecurityDescriptorMode.None)).Count > 0;
            }
            catch (DirectoryException failure) when (!failure.IsRetryable() && !AdErrorMessages.IsTransientCode(failure.SubCode()))
            {
                return false;
            }
        }

        /// <summary>
        /// These are the attributes requested for settings entries. They include the three context
        /// attributes read by HostsNamingContext and the class and options attributes used in
        /// ReadDomainInfo.
        /// </summary>
        private static readonly string[] NtdsSettingsAttributes =
        {
            Messages.ServerReferenceAttribute(),
            Messages.CommonNameAttribute(),
            Messages.ObjectClassAttribute(),
            Messages.OptionsAttribute(),
            Messages.MasterContextsAttribute(),
            Messages.LegacyMasterContextsAttribute(),
            Messages.PartialReplicaAttribute()
        };

        /// <summary>
        /// Strings start empty and lists start empty, so callers test Length and Count without null
        /// checks. Only domainEntry may be null.
        /// </summary>
        private sealed class DomainInfo
        {
            public SearchEntry domainEntry;
            public string SiteName = Messages.Empty();
            public string SiteDn = Messages.Empty();
            public string HostName = Messages.Empty();
            public string HostDn = Messages.Empty();
            public string ServerName = Messages.Empty();
            public string ServerDn = Messages.Empty();
            public string DomainName = Messages.Empty();
            public List<string> ServiceNames = new List<string>();
            public List<string> PreferredNames = new List<string>();
            public List<string> LocalNames = new List<string>();
            public List<string> ExcludedNames = new List<string>();
            public List<string> AliasNames = new List<string>();
        }
    }
}
