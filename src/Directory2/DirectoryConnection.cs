/*
 * Serves directory reads and writes against the ItemIndex store that the Client session binds to
 * each request's domain. It answers searches and lookups, and applies creations, attribute
 * changes, moves, renames, deletions, password resets and protection changes. Every public
 * operation other than the accessors and Dispose starts with BeginRequest, which records a
 * SearchCriteria entry, resolves server preferences, can refuse writes, and returns a
 * RequestContext with the store, preferences and request. Writes validate first, raise
 * NotifyCommitting, change the store, stamp objects through Touch and end with Commit. Reads build
 * SearchEntry results through BuildEntry, which mixes stored attributes with values computed by
 * GetAttributeValues and GetEntryValues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Core;
using Directory;
using Reporting;
using Resources;
using Messages = Resources.Messages;
using SearchCriteria = Reporting.SearchCriteria;

namespace Directory2
{
    /// <summary>
    /// Connecteur d'annuaire ComptesAD : consultation et ecriture des comptes.
    /// </summary>
    public sealed class DirectoryConnection : ActiveDirectorySync.IDirectoryClient, Core.IReadOnlyState, IDisposable
    {
        // Bits (codes AD) de userAccountControl
        private const Int32 AccountDisable = 0x0000002; // ACCOUNTDISABLE
        private const Int32 PasswordNotRequired = 0x0000020; // PASSWD_NOTREQD
        private const Int32 NormalAccount = 0x0000200; // NORMAL_ACCOUNT
        private const Int32 DontExpirePassword = 0x0010000; // DONT_EXPIRE_PASSWORD
        /// <summary>
        /// Equals 0x200 | 0x20 | 0x2, decimal 546. AddEntry uses it as the default flags of
        /// base-class objects, and because it includes AccountDisable such an object may be created
        /// without a password.
        /// </summary>
        private const Int32 DefaultAccountFlags = 0x0000222; // NORMAL_ACCOUNT + PASSWD_NOTREQD + ACCOUNTDISABLE
        /// <summary>
        /// Default flags AddEntry gives the Messages.MM() category. The value sets neither
        /// AccountDisable nor PasswordNotRequired, so when that category is a core class the
        /// creation needs an accepted password.
        /// </summary>
        private const Int32 WorkstationTrustAccount = 0x0001000; // WORKSTATION_TRUST_ACCOUNT

        /// <summary>
        /// Capability names reported by OpenSession. OpenSession copies them into a new list on
        /// each call, so adding Messages.Ma() there never changes this shared static array.
        /// </summary>
        private static readonly String[] BaseCapabilities = new String[] { Messages.aTj(), Messages.aTK(), Messages.aTk(), Messages.aTL(), Messages.aTl(), Messages.aTM() };

        /// <summary>
        /// Session behind every request: the entry log, counters, timestamps, preferences and the
        /// store binding all come from it.
        /// </summary>
        private readonly Client connexion;
        /// <summary>
        /// Null when the constructor received a null or empty server name. It is passed to
        /// ResolveHostNode and recorded in each SearchCriteria.
        /// </summary>
        private readonly String? serveurCible;
        /// <summary>
        /// Computed once: true when the target server name starts with Messages.nH(), ignoring
        /// case. BeginRequest then refuses every write with NotSupported.
        /// </summary>
        private readonly Boolean estServeurGc;
        /// <summary>
        /// Text returned by Endpoint: the target server, or the session's machine name when no
        /// server was given.
        /// </summary>
        private readonly String descrLiaison;

        public DirectoryConnection(Client connexion, String? serveur)
        {
            this.connexion = connexion;
            this.serveurCible = String.IsNullOrEmpty(serveur) ? null : serveur;
            this.estServeurGc = this.serveurCible is not null && this.serveurCible.StartsWith(Messages.nH(), StringComparison.OrdinalIgnoreCase);
            this.descrLiaison = this.serveurCible ?? connexion.GetMachineName();
        }

        public Client Session => this.connexion;

        public String Endpoint => this.descrLiaison;

        /// <summary>
        /// Always false for this connector. Write refusals are decided per request in BeginRequest,
        /// from the server preferences and the estServeurGc flag.
        /// </summary>
        public Boolean IsReadOnly => false;

        /// <summary>
        /// Nothing to release: the Client passed to the constructor is not disposed here.
        /// </summary>
        public void Dispose()
        {
        }

        // Chemin commun des operations : journal de la demande, puis chargement
        // des preferences du serveur et controle de l'ecriture.
        private RequestContext BeginRequest(String operation, String? cible, IReadOnlyList<String> attributs, DataBag? valeurs, String? filtre, Boolean ecriture)
        {
            // The request is built and appended to the session entry list before any check, so
            // requests later refused by a permission or validation error stay recorded. A missing
            // value bag is replaced by an empty one.
            SearchCriteria demande = new SearchCriteria(this.connexion.NextGeneration(), operation, cible, attributs, valeurs ?? new DataBag(), filtre, this.serveurCible, ecriture);
            this.connexion.GetEntryList().Add(demande);

            // A positive priority delays the request by that many milliseconds, as Thread.Sleep
            // takes milliseconds. Zero or a negative value means no delay.
            if (this.connexion.GetPriority() > 0)
            {
                System.Threading.Thread.Sleep(this.connexion.GetPriority());
            }

            // Preferences of the target server, with null handed to ResolveHostNode as is. The
            // domain read from Messages.nB() falls back to Messages.a(), then becomes the request
            // path and the key passed to GetBinding.
            DataBag prefs = this.connexion.ResolveHostNode(this.serveurCible);
            String domaine = prefs.GetString(Messages.nB()) ?? Messages.a();
            demande.Path = domaine;
            // Rules run with Messages.nU() and no details here. LogTarget and AddEntry run the
            // same rule set again with object details once the target is known.
            this.connexion.GetCache().ApplyMatchingRules(demande, Messages.nU(), null);

            // The preference flag Messages.fS() is tested before the estServeurGc flag, so a
            // server with both reports a referral to the domain. Reads pass both checks untouched.
            if (ecriture && prefs.GetBool(Messages.fS(), false))
            {
                throw ErrorFactory.Referral(domaine);
            }

            if (ecriture && this.estServeurGc)
            {
                throw ErrorFactory.NotSupported(this.Endpoint);
            }

            // The store comes from GetBinding for the resolved domain name, and callers reach it
            // through RequestContext.Store.
            return new RequestContext(this.connexion.GetBinding(domaine), prefs, demande);
        }

        /// <summary>
        /// Builds the detail bag for ApplyMatchingRules under the keys Messages.dY(), Im(), dX()
        /// and hs(). LogTarget fills these with class, DN and name. A null account name is stored
        /// as Messages.a().
        /// </summary>
        private static DataBag BuildDetails(String cible, String guid, String sid, String? sam)
        {
            DataBag detail = new DataBag();
            detail[Messages.dY()] = cible;
            detail[Messages.Im()] = guid;
            detail[Messages.dX()] = sid;
            detail[Messages.hs()] = sam ?? Messages.a();
            return detail;
        }

        /// <summary>
        /// Re-runs the Messages.nU() rules with the resolved object's class, DN, name and first
        /// Messages.Mc() value, so rules can match on the target object and not only on the request
        /// text.
        /// </summary>
        private void LogTarget(RequestContext contexte, Binding objet)
        {
            this.connexion.GetCache().ApplyMatchingRules(contexte.Request, Messages.nU(), BuildDetails(objet.ObjectClass, objet.DistinguishedName, objet.Name, objet.GetFirstString(Messages.Mc())));
        }

        /// <summary>
        /// Raised after all checks of a write and before the store changes. A null PrimaryHandler
        /// is skipped.
        /// </summary>
        private void NotifyCommitting(RequestContext contexte)
        {
            this.connexion.GetCache().PrimaryHandler?.Invoke(contexte.Request);
        }

        /// <summary>
        /// The order is save, then the FallbackHandler event, then the log entry. Subscribers
        /// therefore see the request after it has been saved. With no subscriber the event is
        /// skipped.
        /// </summary>
        private void Commit(RequestContext contexte)
        {
            this.connexion.SaveIfRemote();
            this.connexion.GetCache().FallbackHandler?.Invoke(contexte.Request);
            // Uses Messages.Ug(), whereas request starts and targets are logged with
            // Messages.nU(). It runs only for writes that reached Commit.
            this.connexion.GetCache().ApplyMatchingRules(contexte.Request, Messages.Ug(), null);
        }

        /// <summary>
        /// Marks an object as changed: a new version from the session sequence, plus the current
        /// session timestamp in Messages.mr(). The store's Rename and Delete receive it as a
        /// callback.
        /// </summary>
        private void Touch(Binding objet)
        {
            objet.Version = this.connexion.NextSequence();
            objet.Attributes[Messages.mr()] = Client.FormatTimestamp(this.connexion.GetTimestamp());
        }

        /// <summary>
        /// Collects the modification keys in request order, duplicates kept, as the attribute list
        /// recorded by BeginRequest. The overload below does the same for ModifyEntry's message
        /// type.
        /// </summary>
        private static List<String> GetAttributeNames(IReadOnlyList<FormattedMessage> modifications)
        {
            List<String> attributs = new List<String>(modifications.Count);
            foreach (FormattedMessage modification in modifications)
            {
                attributs.Add(modification.Key);
            }

            return attributs;
        }

        private static List<String> GetAttributeNames(IReadOnlyList<DiagnosticMessage> modifications)
        {
            List<String> attributs = new List<String>(modifications.Count);
            foreach (DiagnosticMessage modification in modifications)
            {
                attributs.Add(modification.Key);
            }

            return attributs;
        }

        // Valeurs journalisees d'une demande : le mot de passe n'est jamais transmis,
        // les valeurs binaires sont encodees en base 64.
        private static DataBag AddLoggedValue(String nomAttribut, IReadOnlyList<Object> valeurs, DataBag proprietes)
        {
            // Whatever was sent, the Messages.oC() value is recorded as null and the Messages.pA()
            // value as the fixed Messages.asg() text.
            if (String.Equals(nomAttribut, Messages.oC(), StringComparison.OrdinalIgnoreCase))
            {
                proprietes[nomAttribut] = null;
                return proprietes;
            }

            if (String.Equals(nomAttribut, Messages.pA(), StringComparison.OrdinalIgnoreCase))
            {
                proprietes[nomAttribut] = Messages.asg();
                return proprietes;
            }

            // Byte arrays become base64 and other values go through Binding.FormatValue. One value
            // is stored as a scalar and several as a list: ["a"] becomes "a", ["a","b"] stays a
            // list, and no values store an empty list.
            List<Object> transmis = new List<Object>(valeurs.Count);
            foreach (Object valeur in valeurs)
            {
                transmis.Add(valeur is Byte[] binaire ? Convert.ToBase64String(binaire) : Binding.FormatValue(valeur));
            }

            proprietes[nomAttribut] = transmis.Count == 1 ? transmis[0] : transmis;
            return proprietes;
        }

        /// <summary>Comparaison sans tenir compte de la casse.</summary>
        private static Boolean SameText(String valeur, String reference)
        {
            return String.Equals(valeur, reference, StringComparison.OrdinalIgnoreCase);
        }

        // ───────────────────────── Consultation ─────────────────────────

        /// <summary>Infos de la connexion courante.</summary>
        public DirectoryServerInfo OpenSession()
        {
            // Read request with no target, attributes or filter. Only its resolved preferences are
            // used.
            RequestContext contexte = this.BeginRequest(Messages.oT(), null, System.Array.Empty<String>(), null, null, false);

            String domaine = contexte.Attributes.GetString(Messages.nB()) ?? Messages.a();
            List<String> categories = new List<String>(BaseCapabilities);
            // The same Messages.fS() flag that makes BeginRequest refuse writes adds the
            // Messages.Ma() capability here.
            if (contexte.Attributes.GetBool(Messages.fS(), false))
            {
                categories.Add(Messages.Ma());
            }

            // The last value is 1000 plus the session sequence, so sequence 42 reports 1042. The
            // qualified name comes from MetadataBuilder using the same preferences.
            return new DirectoryServerInfo(this.connexion.GetDisplayName(), this.connexion.GetShortName(), this.connexion.GetPrefixedName(), domaine, MetadataBuilder.FormatQualifiedName(this.connexion, contexte.Attributes), categories, true, 1000L + this.connexion.GetSequence());
        }

        /// <summary>Objets de la portee correspondant au filtre.</summary>
        public IReadOnlyList<SearchEntry> SearchEntries(ChannelRequest requete)
        {
            // requete.Route is the filter and requete.Endpoint the scope. The filter is parsed
            // after BeginRequest, so a filter that fails to parse is still recorded.
            RequestContext contexte = this.BeginRequest(Messages.ot(), requete.Name, requete.Headers, null, requete.Route, false);
            LdapFilter validateur = LdapFilter.Parse(requete.Route);
            ItemIndex magasin = contexte.Store;

            String cible = requete.Name ?? Messages.a();
            List<SearchEntry> objets = new List<SearchEntry>();
            // An empty name means the current domain's scope. Otherwise the name must resolve in
            // the bound store for this branch, which is what lets CollectEntries use its
            // null-forgiving lookup.
            if (cible.Length == 0 || magasin.GetByName(cible) is not null)
            {
                foreach (Binding objet in this.CollectEntries(magasin, cible, requete.Endpoint))
                {
                    // The filter pulls values on demand through GetAttributeValues, so computed
                    // attributes can be matched as well as stored ones.
                    if (validateur.Matches(nom => this.GetAttributeValues(magasin, objet, nom)))
                    {
                        objets.Add(this.BuildEntry(magasin, objet, requete.Headers));
                    }
                }

                return objets;
            }

            // Cible absente de la liaison courante : recherche dans l'ensemble des partitions.
            List<Binding> univers = MetadataBuilder.BuildMetadataRecords(this.connexion);
            String refCible = NameNormalizer.Normalize(cible);
            Binding? partitionCible = null;
            foreach (Binding conteneur in univers)
            {
                // Ordinal comparison of normalized DNs, so any tolerance for case or spacing comes
                // only from NameNormalizer.Normalize.
                if (String.Equals(conteneur.NormalizedDn, refCible, StringComparison.Ordinal))
                {
                    partitionCible = conteneur;
                    break;
                }
            }

            if (partitionCible is null)
            {
                throw ErrorFactory.ObjectNotFound(cible);
            }

            foreach (Binding conteneur in univers)
            {
                // Scope test. Success keeps only the partition record. Warning keeps records whose
                // normalized parent DN equals it. Any other scope keeps it plus every record whose
                // DN ends with the separator and its DN.
                if ((requete.Endpoint == ResultCode.Success
                        ? ReferenceEquals(conteneur, partitionCible)
                        : requete.Endpoint == ResultCode.Warning
                            ? String.Equals(conteneur.NormalizedParentDn, partitionCible.NormalizedDn, StringComparison.Ordinal)
                            : ReferenceEquals(conteneur, partitionCible) || conteneur.NormalizedDn.EndsWith(Messages.n() + partitionCible.NormalizedDn, StringComparison.Ordinal)) &&
                    validateur.Matches(nom => this.GetAttributeValues(null, conteneur, nom)))
                {
                    // A null store is passed, so store-backed attributes such as referrer and
                    // linked names come back empty for these records.
                    objets.Add(this.BuildEntry(null, conteneur, requete.Headers));
                }
            }

            return objets;
        }

        // Objets de la portee demandee dans la liaison courante.
        private IEnumerable<Binding> CollectEntries(ItemIndex magasin, String cible, ResultCode portee)
        {
            // With an empty target, scope Failure returns the whole store. Other scopes start from
            // the object named by GetDisplayName, and a missing object gives an empty result, not
            // an error.
            if (cible.Length == 0)
            {
                if (portee == ResultCode.Failure)
                {
                    return magasin.EnumerateItems();
                }

                Binding? domaineCourant = magasin.GetByName(this.connexion.GetDisplayName());
                if (domaineCourant is null)
                {
                    return System.Array.Empty<Binding>();
                }

                // With an empty target, every scope other than Success (Warning included) returns
                // GetItemsFor of the current domain object.
                if (portee != ResultCode.Success)
                {
                    return magasin.GetItemsFor(domaineCourant);
                }

                return new[] { domaineCourant };
            }

            // Non-null because SearchEntries only reaches this branch after GetByName found the
            // name.
            Binding cibleTrouvee = magasin.GetByName(cible)!;
            if (portee == ResultCode.Success)
            {
                return new[] { cibleTrouvee };
            }

            // Non-empty target: Warning returns GetItemsFor, and any scope other than Success and
            // Warning walks the whole subtree.
            if (portee == ResultCode.Warning)
            {
                return magasin.GetItemsFor(cibleTrouvee);
            }

            return EnumerateSubtree(magasin, cibleTrouvee);
        }

        // Arborescence complete : l'objet racine et tous ceux places sous lui.
        private static IEnumerable<Binding> EnumerateSubtree(ItemIndex magasin, Binding racine)
        {
            // The separator is prepended so only whole DN components match. With root R, an object
            // S plus Messages.n() plus R is included, but one whose DN merely ends with the text
            // of R without the separator is not. The scan covers every stored item.
            String suffixe = Messages.n() + racine.NormalizedDn;
            foreach (Binding objet in magasin.EnumerateItems())
            {
                if (String.Equals(objet.NormalizedDn, racine.NormalizedDn, StringComparison.Ordinal) || objet.NormalizedDn.EndsWith(suffixe, StringComparison.Ordinal))
                {
                    yield return objet;
                }
            }
        }

        // Recherche par Guid.
        public SearchEntry? FindByGuid(Guid guid, params String[] attributs)
        {
            // The target recorded for the request is the GUID formatted with Messages.aa() and
            // wrapped in Messages.QK() and Messages.Qk(). IsDaclProtected and SetDaclProtected
            // build the same text.
            RequestContext contexte = this.BeginRequest(Messages.oU(), Messages.QK() + guid.ToString(Messages.aa(), CultureInfo.InvariantCulture) + Messages.Qk(), attributs, null, null, false);

            Binding? cible = contexte.Store.GetById(guid);
            if (cible is not null)
            {
                // LogTarget runs only for hits in the bound store. Metadata fallback hits are
                // returned without it, and with a null store.
                this.LogTarget(contexte, cible);
                return this.BuildEntry(contexte.Store, cible, attributs);
            }

            // Scans freshly built metadata records. The first record with the GUID wins, and null
            // means no match anywhere.
            foreach (Binding candidat in MetadataBuilder.BuildMetadataRecords(this.connexion))
            {
                if (candidat.Id == guid)
                {
                    return this.BuildEntry(null, candidat, attributs);
                }
            }

            return null;
        }

        // Recherche par DN.
        public SearchEntry? FindByDn(String dn, params String[] attributs)
        {
            RequestContext contexte = this.BeginRequest(Messages.ou(), dn, attributs, null, null, false);

            // GetByName resolves the DN as given. The fallback compares normalized DNs ordinally
            // against the metadata records.
            Binding? cible = contexte.Store.GetByName(dn);
            if (cible is not null)
            {
                this.LogTarget(contexte, cible);
                return this.BuildEntry(contexte.Store, cible, attributs);
            }

            String refDn = NameNormalizer.Normalize(dn);
            foreach (Binding candidat in MetadataBuilder.BuildMetadataRecords(this.connexion))
            {
                if (String.Equals(candidat.NormalizedDn, refDn, StringComparison.Ordinal))
                {
                    return this.BuildEntry(null, candidat, attributs);
                }
            }

            return null;
        }

        private Boolean IsOwnDomain(Binding objet)
        {
            // True when the object's normalized DN equals the normalized GetDisplayName. This
            // decides whether metadata attributes are filled in and whether Messages.asi() falls
            // back to the user name.
            return String.Equals(objet.NormalizedDn, NameNormalizer.Normalize(this.connexion.GetDisplayName()), StringComparison.Ordinal);
        }

        // Proprietes de travail : completees pour le domaine courant.
        private DataBag GetWorkingAttributes(Binding objet)
        {
            if (!this.IsOwnDomain(objet))
            {
                return objet.Attributes;
            }

            // The clone keeps FillMetadataAttributes from writing into the stored object's bag.
            // Other objects get their own stored bag back as is.
            DataBag proprietes = Binding.CloneAttributes(objet.Attributes);
            MetadataBuilder.FillMetadataAttributes(this.connexion, proprietes);
            return proprietes;
        }

        // Valeurs texte d'un attribut, calculees ou lues sur l'objet.
        private IReadOnlyList<String> GetAttributeValues(ItemIndex? magasin, Binding objet, String nomAttribut)
        {
            // Lower-casing the name makes the computed-attribute tests below independent of the
            // caller's casing. Each test returns early, and unmatched names fall through to stored
            // values at the end.
            String nom = nomAttribut.ToLowerInvariant();
            if (nom == Messages.asH())
            {
                return ItemClassifier.GetClassChain(objet.ObjectClass);
            }

            if (nom == Messages.ash())
            {
                return new[] { this.GetObjectCategory(objet) };
            }

            if (nom == Messages.asI())
            {
                return new[] { objet.IdText };
            }

            if (nom == Messages.asi())
            {
                // Value from the object's Tag, else the session user name for the current domain
                // object, else no value.
                String? sid = objet.Tag ?? (this.IsOwnDomain(objet) ? this.connexion.GetUserName() : null);
                return sid is null ? System.Array.Empty<String>() : new[] { sid };
            }

            if (nom == Messages.asJ())
            {
                return new[] { objet.DistinguishedName };
            }

            if (nom == Messages.mo())
            {
                return new[] { objet.Name };
            }

            if (nom == Messages.hT())
            {
                // The name is reported only when the object's naming attribute type is
                // Messages.asm(). The next test does the same for Messages.asN().
                return SameText(objet.RdnType, Messages.asm()) ? new[] { objet.Name } : System.Array.Empty<String>();
            }

            if (nom == Messages.mP())
            {
                return SameText(objet.RdnType, Messages.asN()) ? new[] { objet.Name } : System.Array.Empty<String>();
            }

            if (nom == Messages.asK())
            {
                // Needs the bound store, so records from the metadata fallback get no values.
                return magasin is null ? System.Array.Empty<String>() : magasin.GetReferrerNames(objet);
            }

            if (nom == Messages.mU())
            {
                return magasin is null ? System.Array.Empty<String>() : magasin.GetLinkedNames(objet);
            }

            if (nom == Messages.ask())
            {
                // Only core-class objects report the primary group id, formatted with the
                // invariant culture.
                if (!objet.IsCoreClass)
                {
                    return System.Array.Empty<String>();
                }

                return new[] { objet.PrimaryGroupId.ToString(CultureInfo.InvariantCulture) };
            }

            if (nom == Messages.asL())
            {
                // No text value here. GetEntryValues returns this attribute in binary form
                // instead.
                return System.Array.Empty<String>();
            }

            if (nom == Messages.asj())
            {
                String? politique = this.GetResultantPolicy(magasin, objet);
                return politique is null ? System.Array.Empty<String>() : new[] { politique };
            }

            if (nom == Messages.asl())
            {
                // Both class lists come from AccessRules for the object's DN and are suppressed
                // when no store is given.
                return magasin is null ? System.Array.Empty<String>() : AccessRules.GetCreatableClasses(this.connexion.GetMetadataNode(), objet.DistinguishedName);
            }

            if (nom == Messages.asM())
            {
                return magasin is null ? System.Array.Empty<String>() : AccessRules.GetManagedClasses(this.connexion.GetMetadataNode(), objet.DistinguishedName);
            }

            // For the current domain object, an attribute missing from its stored bag is read from
            // the metadata-filled working copy and returned as one formatted string.
            if (this.IsOwnDomain(objet) && !objet.Attributes.Contains(nomAttribut))
            {
                Object? lu = this.GetWorkingAttributes(objet).Get(nomAttribut, null);
                return lu is null ? System.Array.Empty<String>() : new[] { Binding.FormatValue(lu) };
            }

            // Everything else comes from the stored attributes through GetStrings.
            return objet.GetStrings(nomAttribut);
        }

        private String GetObjectCategory(Binding objet)
        {
            // Built from Messages.Oe(), the class display name, the separator and the session's
            // prefixed path.
            return Messages.Oe() + ItemClassifier.GetDisplayName(objet.ObjectClass) + Messages.n() + this.connexion.GetPrefixedPath();
        }

        // Politique de mot de passe effective d'un compte.
        private String? GetResultantPolicy(ItemIndex? magasin, Binding objet)
        {
            if (magasin is null || !objet.IsCoreClass)
            {
                return null;
            }

            // SelectBestMatch weighs the settings node, the backup nodes, the object's DN and the
            // names that refer to it. Getting the settings node itself back (reference equality)
            // or a disabled policy both mean no resultant policy.
            DataBag politique = PasswordPolicy.SelectBestMatch(this.connexion.GetSettingsNode(), this.connexion.GetBackupNodes(), objet.DistinguishedName, magasin.GetReferrerNames(objet));
            if (ReferenceEquals(politique, this.connexion.GetSettingsNode()) || !PasswordPolicy.IsEnabled(politique))
            {
                return null;
            }

            return MetadataBuilder.FormatReference(this.connexion, politique);
        }

        private static String FormatGeneralizedTime(Object? valeur)
        {
            DateTimeOffset? horodatage = Client.ParseTimestamp(valeur);
            // Null or unparseable values give an empty string, which GetEntryValues turns into an
            // absent attribute. Parsed values are converted to UTC before formatting with
            // Messages.asn().
            return horodatage is null ? Messages.a() : horodatage.Value.UtcDateTime.ToString(Messages.asn(), CultureInfo.InvariantCulture);
        }

        private static String FormatFileTime(Object? valeur)
        {
            if (valeur is null)
            {
                return Messages.a();
            }

            // A value that formats to Messages.ng() is passed through unchanged, before any
            // parsing.
            if (Binding.FormatValue(valeur) == Messages.ng())
            {
                return Messages.ng();
            }

            DateTimeOffset? horodatage = Client.ParseTimestamp(valeur);
            // Otherwise the timestamp becomes a Windows file time, a count of 100-nanosecond
            // intervals in UTC, written with the invariant culture.
            return horodatage is null ? Messages.a() : horodatage.Value.UtcDateTime.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture);
        }

        // Une ligne de resultat par attribut demande ; sans attribut demande,
        // le jeu de base puis tous les attributs de l'objet.
        private SearchEntry BuildEntry(ItemIndex? magasin, Binding objet, IReadOnlyList<String> attributs)
        {
            // No requested attributes means the full set. Messages.JV() in the list also asks for
            // it, while Messages.asO() and Messages.aah() are dropped from the explicit list.
            Boolean jeuComplet = attributs.Count == 0;
            List<String> serie = new List<String>();
            foreach (String nomAttribut in attributs)
            {
                if (nomAttribut == Messages.JV())
                {
                    jeuComplet = true;
                }
                else if (nomAttribut != Messages.asO() && nomAttribut != Messages.aah())
                {
                    serie.Add(nomAttribut);
                }
            }

            // The working attributes are read once and shared by the full-set key listing and
            // every value lookup.
            DataBag proprietes = this.GetWorkingAttributes(objet);
            if (jeuComplet)
            {
                // Seeded with the explicit names so base names and stored keys are appended
                // without repeats, case ignored. A request of [Messages.JV(), x] yields x, then
                // the base names, then the remaining stored keys.
                HashSet<String> visites = new HashSet<String>(serie, StringComparer.OrdinalIgnoreCase);
                foreach (String nomBase in new String[] { Messages.mQ(), Messages.hT(), Messages.mP(), Messages.mo(), Messages.mO(), Messages.lw(), Messages.mn(), Messages.mq(), Messages.mp(), Messages.mU(), Messages.mi() })
                {
                    if (visites.Add(nomBase))
                    {
                        serie.Add(nomBase);
                    }
                }

                foreach (String nomParametre in proprietes.Keys())
                {
                    if (visites.Add(nomParametre))
                    {
                        serie.Add(nomParametre);
                    }
                }
            }

            List<KeyValuePair<String, IReadOnlyList<Object>>> proprietesRenvoyees = new List<KeyValuePair<String, IReadOnlyList<Object>>>(serie.Count);

            // Second case-insensitive pass: explicit names that differ only in case are fetched
            // once, under the first spelling.
            HashSet<String> visitesAttributs = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            foreach (String nomAttribut in serie)
            {
                if (visitesAttributs.Add(nomAttribut))
                {
                    IReadOnlyList<Object>? attributObtenu = this.GetEntryValues(magasin, objet, proprietes, nomAttribut);
                    // Attributes with no values are left out of the entry, not returned empty.
                    if (attributObtenu is not null && attributObtenu.Count > 0)
                    {
                        proprietesRenvoyees.Add(new KeyValuePair<String, IReadOnlyList<Object>>(nomAttribut, attributObtenu));
                    }
                }
            }

            return new SearchEntry(objet.DistinguishedName, proprietesRenvoyees);
        }

        // Toutes les valeurs d'un attribut demande (typees ou texte).
        // Retourne null quand l'attribut n'a pas de valeur sur l'objet.
        private IReadOnlyList<Object>? GetEntryValues(ItemIndex? magasin, Binding objet, DataBag proprietes, String nomAttribut)
        {
            // The names tested below return typed values: bytes, a parsed SID, a protection value
            // or formatted dates. Any other name falls back to the text values of
            // GetAttributeValues, wrapped as objects.
            String nom = nomAttribut.ToLowerInvariant();
            if (nom == Messages.asI())
            {
                // Sent as Guid.ToByteArray bytes, whose first three fields are little-endian.
                return new Object[] { objet.Id.ToByteArray() };
            }

            if (nom == Messages.asi())
            {
                String? domaine = objet.Tag ?? (this.IsOwnDomain(objet) ? this.connexion.GetUserName() : null);
                return domaine is null ? null : new Object[] { SearchEntry.ParseSid(domaine) };
            }

            if (nom == Messages.asL())
            {
                // Built from IsProtected alone, so this attribute has a value even when the object
                // stores no descriptor.
                return new Object[] { ValueCodec.BuildDeletionProtection(objet.IsProtected) };
            }

            if (nom == Messages.asp() || nom == Messages.asQ())
            {
                String dateTexte = FormatGeneralizedTime(proprietes.Get(nomAttribut, null));
                return dateTexte.Length == 0 ? null : new Object[] { dateTexte };
            }

            if (nom == Messages.aso() || nom == Messages.asP() || nom == Messages.asq() || nom == Messages.asR() || nom == Messages.asr() || nom == Messages.asS())
            {
                String dateFichier = FormatFileTime(proprietes.Get(nomAttribut, null));
                return dateFichier.Length == 0 ? null : new Object[] { dateFichier };
            }

            if (nom == Messages.ass())
            {
                Object? binaire = proprietes.Get(nomAttribut, null);
                // Only a stored byte array is returned. Any other stored type is treated as
                // absent.
                return binaire is Byte[] ? new Object[] { binaire } : null;
            }

            IReadOnlyList<String> resultat = this.GetAttributeValues(magasin, objet, nomAttribut);
            if (resultat.Count == 0)
            {
                return null;
            }

            // Copied element by element into an object array for the entry.
            Object[] valeurs = new Object[resultat.Count];
            for (Int32 index = 0; index < resultat.Count; index++)
            {
                valeurs[index] = resultat[index];
            }

            return valeurs;
        }

        // ──────────────────── Validations ────────────────────

        private static void ValidateAccountName(String nomCompte, String categorie)
        {
            // Length limit is 256 for the Messages.MJ() category and 20 otherwise, so a
            // 21-character name fails for other categories.
            Int32 maximum = SameText(categorie, Messages.MJ()) ? 256 : 20;
            String racine = nomCompte;
            // For Messages.MM(), a trailing Messages.ni() is dropped before the length check, so
            // 20 characters plus that suffix still pass.
            if (SameText(categorie, Messages.MM()) && racine.EndsWith(Messages.ni(), StringComparison.Ordinal))
            {
                racine = racine.Substring(0, racine.Length - 1);
            }

            // Names that are whitespace only, too long, or contain any character of Messages.asT()
            // all raise InvalidAccountName.
            if (nomCompte.Trim().Length == 0 || racine.Length > maximum || nomCompte.IndexOfAny(Messages.asT().ToCharArray()) >= 0)
            {
                throw ErrorFactory.InvalidAccountName(nomCompte);
            }
        }

        private static void EnsureUniqueAccountName(ItemIndex magasin, String nomCompte, String? saufGuid)
        {
            // NamesByAlias maps normalized names to the owning object's GUID text. A hit owned by
            // saufGuid (compared ignoring case) is the object itself and passes. A null saufGuid
            // on creation makes any hit a conflict.
            if (magasin.NamesByAlias.TryGetValue(NameNormalizer.Normalize(nomCompte), out String? guidExistant) && !String.Equals(guidExistant, saufGuid, StringComparison.OrdinalIgnoreCase))
            {
                throw ErrorFactory.UserExists(nomCompte);
            }
        }

        private static void EnsureUniquePrincipalName(ItemIndex magasin, String nomPrincipal, String? saufGuid)
        {
            // Same rule over NamesByAlternate, raising AccountNameConflict.
            if (magasin.NamesByAlternate.TryGetValue(NameNormalizer.Normalize(nomPrincipal), out String? guidExistant) && !String.Equals(guidExistant, saufGuid, StringComparison.OrdinalIgnoreCase))
            {
                throw ErrorFactory.AccountNameConflict(nomPrincipal);
            }
        }

        // Unicite du nom parmi les objets du meme conteneur.
        private static void EnsureUniqueRdn(ItemIndex magasin, String cleParent, String nom, String? saufGuid)
        {
            String refNom = NameNormalizer.Normalize(nom);
            // Siblings are looked up by the parent's normalized DN. A parent with no recorded
            // children has nothing to clash with.
            if (!magasin.NamesByCategory.TryGetValue(cleParent, out List<String> guids))
            {
                return;
            }

            foreach (String guid in guids)
            {
                // The object itself and deleted siblings are skipped. Every other sibling must not
                // share the normalized name.
                if (!String.Equals(guid, saufGuid, StringComparison.OrdinalIgnoreCase) && magasin.ItemsById.TryGetValue(guid, out Binding? enregistre) && !enregistre.IsDeleted && String.Equals(enregistre.NormalizedName, refNom, StringComparison.Ordinal))
                {
                    throw ErrorFactory.NameExists(nom);
                }
            }
        }

        // CN : non vide et longueur max 64.
        private static void ValidateCommonName(String cn)
        {
            // Whitespace-only names raise the argument-less ValueOutOfRange. Length is checked on
            // the untrimmed text, so 64 characters pass and 65 fail with the length reported.
            if (cn.Trim().Length == 0)
            {
                throw ErrorFactory.ValueOutOfRange();
            }

            if (cn.Length > 64)
            {
                throw ErrorFactory.ValueOutOfRange(cn.Length);
            }
        }

        // Longueur max par attribut.
        private static void ValidateLengths(DataBag proprietes)
        {
            // Each limit in ItemClassifier.SizeLimits applies to every value of that attribute
            // after Binding.FormatValue. Attributes absent from the bag are skipped.
            foreach (KeyValuePair<String, Int32> couple in ItemClassifier.SizeLimits)
            {
                Object? valeur = proprietes.Get(couple.Key, null);
                if (valeur is null)
                {
                    continue;
                }

                // A single value is wrapped so scalar and list values share one loop.
                IReadOnlyList<Object> transmis = valeur is IReadOnlyList<Object> liste ? liste : new[] { valeur };
                foreach (Object element in transmis)
                {
                    String texte = Binding.FormatValue(element);
                    if (texte.Length > couple.Value)
                    {
                        throw ErrorFactory.ValueOutOfRange(couple.Key, texte.Length, couple.Value);
                    }
                }
            }
        }

        // Controle des noms de compte et de principal de la mise a jour prevue.
        private static void ValidateAccountNames(ItemIndex magasin, DataBag proprietes, Binding? cible, String categorie)
        {
            // The account name is checked only on creation (cible null) or when it differs
            // ordinally from the stored one, so an object keeps an unchanged name without
            // rechecking it.
            String? nomCompte = GetFirstString(proprietes, Messages.Mc());
            if (nomCompte is not null)
            {
                String? nomActuel = cible?.GetFirstString(Messages.Mc());
                if (cible is null || !String.Equals(nomActuel, nomCompte, StringComparison.Ordinal))
                {
                    ValidateAccountName(nomCompte, categorie);
                    EnsureUniqueAccountName(magasin, nomCompte, cible?.IdText);
                }
            }

            // The principal name is checked for uniqueness whenever present, with the object's own
            // GUID exempt.
            String? nomPrincipal = GetFirstString(proprietes, Messages.MD());
            if (nomPrincipal is not null)
            {
                EnsureUniquePrincipalName(magasin, nomPrincipal, cible?.IdText);
            }
        }

        // Attribut texte simple (premiere valeur seule).
        private static String? GetFirstString(DataBag proprietes, String attribut)
        {
            Object? valeur = proprietes.Get(attribut, null);
            if (valeur is IReadOnlyList<Object> liste)
            {
                // An empty list gives null, the same as an absent attribute.
                valeur = liste.Count > 0 ? liste[0] : null;
            }

            return valeur is null ? null : Binding.FormatValue(valeur);
        }

        // Conversion des valeurs demandees : liste si plusieurs, sinon valeur typee.
        private static Object ConvertValues(String categorie, IReadOnlyList<Object> valeurs)
        {
            List<String> transmis = new List<String>(valeurs.Count);
            foreach (Object element in valeurs)
            {
                // Byte arrays are read as UTF-8 text. Any value that formats to an empty string,
                // or an empty value list, raises InvalidSyntax.
                String texte = element is Byte[] binaire
                    ? Encodings.Utf8.GetString(binaire)
                    : Binding.FormatValue(element);

                if (texte.Length == 0)
                {
                    throw ErrorFactory.InvalidSyntax(categorie);
                }

                transmis.Add(texte);
            }

            if (transmis.Count == 0)
            {
                throw ErrorFactory.InvalidSyntax(categorie);
            }

            // Several values are kept as a list of strings with no typed conversion. The numeric
            // and boolean rules below apply to single values only.
            if (transmis.Count > 1)
            {
                List<Object> liste = new List<Object>(transmis.Count);
                foreach (String valeur in transmis)
                {
                    liste.Add(valeur);
                }

                return liste;
            }

            String unique = transmis[0];
            // Attributes in ReservedNames are parsed as signed 64-bit integers and narrowed when
            // they fit: "-5" becomes Int32 -5, while "3000000000" stays Int64.
            if (ItemClassifier.ReservedNames.Contains(categorie))
            {
                if (!Int64.TryParse(unique, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out Int64 entier))
                {
                    throw ErrorFactory.InvalidSyntax(categorie, unique);
                }

                if (entier < Int32.MinValue || entier > Int32.MaxValue)
                {
                    return entier;
                }

                return (Int32)entier;
            }

            // Attributes in SpecialNames accept only Messages.my() as true or Messages.mY() as
            // false, ignoring case.
            if (ItemClassifier.SpecialNames.Contains(categorie))
            {
                if (SameText(unique, Messages.my()))
                {
                    return true;
                }

                if (SameText(unique, Messages.mY()))
                {
                    return false;
                }

                throw ErrorFactory.InvalidSyntax(categorie, unique);
            }

            // Everything else is stored as the single string.
            return unique;
        }

        // Lecture brute de userAccountControl.
        private static Int32 GetFlags(DataBag proprietes, String attribut, Int32 defaut)
        {
            // Absent flags take the caller's default. Stored Int32, Int64 or parseable text are
            // accepted, and anything else raises InvalidSyntax.
            Object? valeur = proprietes.Get(attribut, null);
            if (valeur is null)
            {
                return defaut;
            }

            if (valeur is Int32 entier)
            {
                return entier;
            }

            if (valeur is Int64 long64)
            {
                return (Int32)long64;
            }

            String texte = Binding.FormatValue(valeur);
            if (Int32.TryParse(texte, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out Int32 valeurNumerique))
            {
                return valeurNumerique;
            }

            throw ErrorFactory.InvalidSyntax(attribut, texte);
        }

        // Changement de mot de passe exige a la prochaine ouverture de session.
        private static Boolean MustChangePassword(DataBag proprietes)
        {
            Object? marque = proprietes.Get(Messages.pt(), null);
            // True only when Messages.pt() is present and formats exactly to Messages.ng().
            // AddEntry and ModifyEntry refuse this combined with the DontExpirePassword bit.
            return marque is not null && Binding.FormatValue(marque) == Messages.ng();
        }

        // Nom relatif "attribut=valeur".
        private static KeyValuePair<String, String> ParseRdn(String nom)
        {
            // The separator must exist and not be first, so "=x" and "x" are both InvalidName. The
            // key is the trimmed text before it, and the value comes from
            // StringEscaper.UnescapeValue on the whole RDN text.
            Int32 separateur = nom.IndexOf('=');
            if (separateur <= 0)
            {
                throw ErrorFactory.InvalidName(nom, Messages.ast());
            }

            return new KeyValuePair<String, String>(nom.Substring(0, separateur).Trim(), StringEscaper.UnescapeValue(nom));
        }

        // Attribut de nommage attendu pour une categorie.
        private static String GetNamingAttribute(String categorie)
        {
            // Messages.MH() maps to Messages.asN(), Messages.Me() to Messages.asU(), and every
            // other category to Messages.asm(). AddEntry requires the new RDN key to match this
            // attribute.
            return SameText(categorie, Messages.MH()) ? Messages.asN() : SameText(categorie, Messages.Me()) ? Messages.asU() : Messages.asm();
        }

        private void RequirePermission(String dnCible, String droit, String message)
        {
            // AccessRules decides from the metadata node. A refused Messages.mx() right raises
            // PermissionDenied and any other right raises AccessDenied, both with the caller's
            // message.
            if (AccessRules.IsAllowed(this.connexion.GetMetadataNode(), dnCible, droit))
            {
                return;
            }

            if (droit == Messages.mx())
            {
                throw ErrorFactory.PermissionDenied(message);
            }

            throw ErrorFactory.AccessDenied(message);
        }

        private Binding GetTarget(RequestContext contexte, String cible)
        {
            // Resolves in the bound store only. Unlike FindByDn there is no metadata fallback.
            return contexte.Store.GetByName(cible) ?? throw ErrorFactory.ObjectNotFound(cible);
        }

        // ───────────────────────── Ecriture ─────────────────────────

        /// <summary>Creation d'un objet : renvoie son DN.</summary>
        public String AddEntry(String dn, IReadOnlyList<FormattedMessage> modifications)
        {
            // Values are logged first through AddLoggedValue, so the request record never holds
            // the raw Messages.oC() value.
            DataBag parametres = new DataBag();
            foreach (FormattedMessage modification in modifications)
            {
                AddLoggedValue(modification.Key, modification.Arguments, parametres);
            }

            RequestContext contexte = this.BeginRequest(Messages.oM(), dn, GetAttributeNames(modifications), parametres, null, true);
            ItemIndex magasin = contexte.Store;
            // The RDN ends at the first unescaped comma: "cn=a\,b,dc=x" splits at index 7, keeping
            // "cn=a\,b".
            Int32 positionSeparateur = IndexOfUnescapedComma(dn);
            KeyValuePair<String, String> nomCreation = ParseRdn(positionSeparateur < 0 ? dn : dn.Substring(0, positionSeparateur));
            String dnConteneur = StringEscaper.RemainingAfterComma(dn);
            // The parent container must already exist in the bound store.
            Binding conteneur = magasin.GetByName(dnConteneur) ?? throw ErrorFactory.ObjectNotFound(dnConteneur);

            // Values of every Messages.mQ() modification are pooled before the most specific class
            // is chosen. No recognizable class, or one outside AllClasses, refuses the request.
            List<String> objetClasses = new List<String>();
            foreach (FormattedMessage modification in modifications)
            {
                if (SameText(modification.Key, Messages.mQ()))
                {
                    foreach (Object classe in modification.Arguments)
                    {
                        objetClasses.Add(Binding.FormatValue(classe));
                    }
                }
            }

            String categorieCree = ItemClassifier.PickMostSpecific(objetClasses) ?? throw ErrorFactory.OperationRefused(Messages.asu() + String.Join(Messages.fL(), objetClasses) + Messages.asV());
            if (!ItemClassifier.ContainsClass(categorieCree, ItemClassifier.AllClasses))
            {
                throw ErrorFactory.OperationRefused(Messages.asv() + categorieCree);
            }

            // The RDN key must be the naming attribute for the chosen class, compared ignoring
            // case.
            String nomLiaison = GetNamingAttribute(categorieCree);
            if (!SameText(nomCreation.Key, nomLiaison))
            {
                throw ErrorFactory.InvalidName(nomCreation.Key + Messages.Ef() + nomCreation.Value, nomLiaison + Messages.Ef());
            }

            String rdn = nomCreation.Value;

            // Create permission is checked on the container before any attribute is examined.
            this.RequirePermission(conteneur.DistinguishedName, AccessRules.GetCreatePermission(categorieCree), Messages.asW() + categorieCree + Messages.asw() + conteneur.DistinguishedName);

            ValidateCommonName(rdn);

            DataBag parametresDemande = new DataBag();
            Byte[]? motDePasseTransmis = null;
            Boolean estProtege = false;
            // Each modification is routed once. Class values are already consumed, and naming
            // values must repeat the RDN. Messages.oC() and Messages.pA() are held aside, excluded
            // attributes and Messages.mU() are refused, and the rest are converted into
            // parametresDemande.
            foreach (FormattedMessage modification in modifications)
            {
                String attributModifie = modification.Key;
                if (SameText(attributModifie, Messages.mQ()))
                {
                    continue;
                }
                else if (SameText(attributModifie, Messages.hT()) || SameText(attributModifie, Messages.mP()) || SameText(attributModifie, Messages.mo()))
                {
                    // L'attribut de nommage doit reprendre le nom relatif.
                    if (modification.Arguments.Count != 1 || !NameNormalizer.AreEquivalent(Binding.FormatValue(modification.Arguments[0]), rdn))
                    {
                        throw ErrorFactory.InvalidName(nomCreation.Key + Messages.Ef() + nomCreation.Value, attributModifie + Messages.Ef() + (modification.Arguments.Count > 0 ? Binding.FormatValue(modification.Arguments[0]) : Messages.a()));
                    }

                    continue;
                }
                else if (SameText(attributModifie, Messages.oC()))
                {
                    // Exactly one byte-array value is required. Anything else raises
                    // InvalidSyntax.
                    motDePasseTransmis = modification.Arguments.Count == 1 ? modification.Arguments[0] as Byte[] : null;
                    if (motDePasseTransmis is null)
                    {
                        throw ErrorFactory.InvalidSyntax(attributModifie, Messages.asX());
                    }

                    continue;
                }
                else if (SameText(attributModifie, Messages.pA()))
                {
                    // Setting protection needs the Messages.asx() right on the container, checked
                    // only when the decoded flag is true.
                    estProtege = ValueCodec.IsProtectedFromDeletion(modification.Arguments.Count == 1 ? modification.Arguments[0] as Byte[] : null);
                    if (estProtege)
                    {
                        this.RequirePermission(conteneur.DistinguishedName, Messages.asx(), Messages.asY() + rdn + Messages.asy() + conteneur.DistinguishedName + Messages.Eb());
                    }

                    continue;
                }
                else if (ItemClassifier.ExcludedNames.Contains(attributModifie))
                {
                    throw ErrorFactory.AttributeRefused(attributModifie);
                }
                else if (SameText(attributModifie, Messages.pt()))
                {
                    // Messages.ng() stores 0 and Messages.pU() stores nothing. Any other value
                    // raises InvalidSyntax. A value count other than one is read as Messages.a().
                    String valeurMarque = modification.Arguments.Count == 1 ? Binding.FormatValue(modification.Arguments[0]) : Messages.a();
                    if (valeurMarque == Messages.ng())
                    {
                        parametresDemande[Messages.pt()] = 0;
                    }
                    else if (valeurMarque != Messages.pU())
                    {
                        throw ErrorFactory.InvalidSyntax(attributModifie, valeurMarque);
                    }

                    continue;
                }
                else if (SameText(attributModifie, Messages.mU()))
                {
                    throw ErrorFactory.OperationRefused(Messages.asZ());
                }

                // A later modification of the same attribute overwrites an earlier one here.
                parametresDemande[attributModifie] = ConvertValues(attributModifie, modification.Arguments);
            }

            // The category defaults below fill only attributes the request left unset.
            Boolean estCompte = ItemClassifier.IsCoreClass(categorieCree);

            if (SameText(categorieCree, Messages.MJ()))
            {
                if (!parametresDemande.Contains(Messages.Mc()))
                {
                    parametresDemande[Messages.Mc()] = rdn;
                }

                if (!parametresDemande.Contains(Messages.mJ()))
                {
                    parametresDemande[Messages.mJ()] = -2147483646;
                }
            }

            if (ItemClassifier.IsBaseClass(categorieCree))
            {
                if (!parametresDemande.Contains(Messages.Mc()))
                {
                    // Generated account name: Messages.ni(), then the first six characters of an
                    // upper-cased new GUID string in format Messages.af(), then Messages.hM(),
                    // then the next twelve characters.
                    String guidNom = System.Guid.NewGuid().ToString(Messages.af(), CultureInfo.InvariantCulture).ToUpperInvariant();
                    parametresDemande[Messages.Mc()] = Messages.ni() + guidNom.Substring(0, 6) + Messages.hM() + guidNom.Substring(6, 12);
                }

                if (!parametresDemande.Contains(Messages.mi()))
                {
                    parametresDemande[Messages.mi()] = DefaultAccountFlags;
                }
            }

            if (SameText(categorieCree, Messages.MM()))
            {
                if (!parametresDemande.Contains(Messages.Mc()))
                {
                    // Default account name is the upper-cased RDN plus Messages.ni().
                    // ValidateAccountName discounts that suffix for this category.
                    parametresDemande[Messages.Mc()] = rdn.ToUpperInvariant() + Messages.ni();
                }

                if (!parametresDemande.Contains(Messages.mi()))
                {
                    parametresDemande[Messages.mi()] = WorkstationTrustAccount;
                }
            }

            // Flags matter only for core classes. A missing value means NormalAccount, which has
            // no disable bit, so a password is then required.
            Int32 userAccountControl = estCompte ? GetFlags(parametresDemande, Messages.mi(), NormalAccount) : 0;

            // These checks run on the final attribute set, category defaults included, before any
            // password handling.
            ValidateAccountNames(magasin, parametresDemande, null, categorieCree);
            EnsureUniqueRdn(magasin, conteneur.NormalizedDn, rdn, null);
            ValidateLengths(parametresDemande);
            // A pending password-change mark combined with the DontExpirePassword bit is refused.
            if (MustChangePassword(parametresDemande) && (userAccountControl & DontExpirePassword) != 0)
            {
                throw ErrorFactory.OperationRefused();
            }

            Boolean motDePasseApplique = false;
            if (motDePasseTransmis is not null)
            {
                // A password on a non-core class is refused even if it would be acceptable.
                if (!estCompte)
                {
                    throw ErrorFactory.AttributeRefused(Messages.oC());
                }

                // The decoded characters are cleared in finally, whether IsAcceptable succeeds,
                // fails or throws. Creation checks against the settings node directly, while
                // ModifyEntry uses SelectBestMatch.
                Char[] motDePasse = PasswordPolicy.DecodeQuotedUtf16(motDePasseTransmis);
                try
                {
                    motDePasseApplique = PasswordPolicy.IsAcceptable(motDePasse, this.connexion.GetSettingsNode(), GetFirstString(parametresDemande, Messages.Mc()), GetFirstString(parametresDemande, Messages.mD()));
                }
                finally
                {
                    Array.Clear(motDePasse, 0, motDePasse.Length);
                }

                if (!motDePasseApplique)
                {
                    throw ErrorFactory.PasswordRestriction();
                }
            }

            // Compte actif sans mot de passe : refuse sauf si le mot de passe n'est pas requis.
            if (estCompte && (userAccountControl & AccountDisable) == 0 && !motDePasseApplique && (userAccountControl & PasswordNotRequired) == 0)
            {
                // Flags 0x200 with no password fail here. 0x222 passes through its disable bit,
                // and 0x220 through its password-not-required bit.
                throw ErrorFactory.PasswordRestriction();
            }

            // The new DN is the upper-cased RDN key, Messages.Ef(), the escaped RDN value, the
            // separator and the container DN as stored.
            String dnCree = nomCreation.Key.ToUpperInvariant() + Messages.Ef() + StringEscaper.EscapeDnValue(rdn) + Messages.n() + conteneur.DistinguishedName;
            // Target rules run with the new object's details, as LogTarget does for existing
            // objects.
            this.connexion.GetCache().ApplyMatchingRules(contexte.Request, Messages.nU(), BuildDetails(categorieCree, dnCree, rdn, GetFirstString(parametresDemande, Messages.Mc())));

            // Raised only after every validation has passed and before anything changes, so
            // PrimaryHandler subscribers never see a request that was refused.
            this.NotifyCommitting(contexte);

            String dateIso = Client.FormatTimestamp(this.connexion.GetTimestamp());
            // Messages.mR() records the creation time. Messages.pt() gets the same time only when
            // a password was accepted and the request did not set it.
            parametresDemande[Messages.mR()] = dateIso;
            if (motDePasseApplique && !parametresDemande.Contains(Messages.pt()))
            {
                parametresDemande[Messages.pt()] = dateIso;
            }

            // A fresh random GUID. The object receives the fully built attribute bag itself.
            Binding creation = new Binding(System.Guid.NewGuid(), categorieCree, dnCree);
            creation.Attributes = parametresDemande;
            creation.IsProtected = estProtege;
            Binding nouveau = creation;

            if (ItemClassifier.IsExtendedClass(categorieCree))
            {
                // Extended-class objects take the session port counter as SortOrder and advance it
                // by one. Counter 1105 gives SortOrder 1105, leaves the counter at 1106, and sets
                // Tag to the user name, Messages.hM() and "1105".
                nouveau.SortOrder = this.connexion.GetPort();
                this.connexion.SetPort(nouveau.SortOrder!.Value + 1);
                nouveau.Tag = this.connexion.GetUserName() + Messages.hM() + nouveau.SortOrder!.Value.ToString(CultureInfo.InvariantCulture);
            }

            if (SameText(categorieCree, Messages.MJ()))
            {
                // An empty link list; ModifyEntry refuses membership changes on objects whose
                // Links is null.
                nouveau.Links = new List<String>();
            }

            if (estCompte)
            {
                nouveau.HasPassword = motDePasseApplique;
            }

            // Touch runs before Register, so the object already carries its version and timestamp
            // when stored.
            this.Touch(nouveau);
            magasin.Register(nouveau);

            this.Commit(contexte);

            return dnCree;
        }

        // Index de la premiere virgule non echappee.
        private static Int32 IndexOfUnescapedComma(String src)
        {
            // A backslash escapes the next character, so escaped commas and escaped backslashes
            // are skipped. Returns -1 when there is no unescaped comma.
            Boolean echappe = false;
            for (Int32 index = 0; index < src.Length; index++)
            {
                Char courant = src[index];
                if (echappe)
                {
                    echappe = false;
                    continue;
                }

                if (courant == '\\')
                {
                    echappe = true;
                    continue;
                }

                if (courant == ',')
                {
                    return index;
                }
            }

            return -1;
        }

        // Modification des attributs d'un objet.
        public void ModifyEntry(String cible, IReadOnlyList<DiagnosticMessage> modifications, Boolean permissif = false)
        {
            // Request values are logged first, with the same masking as AddEntry.
            DataBag parametresDemande = new DataBag();
            foreach (DiagnosticMessage element in modifications)
            {
                AddLoggedValue(element.Key, element.Arguments, parametresDemande);
            }

            RequestContext contexte = this.BeginRequest(Messages.om(), cible, GetAttributeNames(modifications), parametresDemande, null, true);
            ItemIndex magasin = contexte.Store;
            Binding courant = this.GetTarget(contexte, cible);
            this.LogTarget(contexte, courant);

            // Each kind of change needs its own right: Messages.asz() for the password,
            // Messages.asx() for protection, Messages.mx() for anything else. All applicable
            // checks run before any value is examined.
            Boolean autresAttributs = false;
            Boolean protectionModifiee = false;
            Boolean motDePasseModifie = false;
            foreach (DiagnosticMessage element in modifications)
            {
                if (SameText(element.Key, Messages.oC()))
                {
                    motDePasseModifie = true;
                }
                else if (SameText(element.Key, Messages.pA()))
                {
                    protectionModifiee = true;
                }
                else
                {
                    autresAttributs = true;
                }
            }

            if (motDePasseModifie)
            {
                this.RequirePermission(courant.DistinguishedName, Messages.asz(), Messages.aTA() + courant.DistinguishedName);
            }

            if (protectionModifiee)
            {
                this.RequirePermission(courant.DistinguishedName, Messages.asx(), Messages.aTa() + courant.DistinguishedName);
            }

            if (autresAttributs)
            {
                this.RequirePermission(courant.DistinguishedName, Messages.mx(), Messages.aTB() + courant.DistinguishedName);
            }

            // Etat projete final de l'objet
            DataBag projection = Binding.CloneAttributes(courant.Attributes);
            // Membership is projected on a copy. A null Links stays null, which later makes
            // Messages.mU() changes fail.
            List<String>? membresProjetes = courant.Links is null ? null : new List<String>(courant.Links);
            Boolean protegeProjete = courant.IsProtected;

            // Holds the latest decoded password. A replaced copy is cleared at once, and the last
            // one in finally.
            Char[]? motDePasse = null;
            Boolean changementExige = false;
            try
            {
                foreach (DiagnosticMessage element in modifications)
                {
                    String attributModifie = element.Key;

                    if (SameText(attributModifie, Messages.mU()))
                    {
                        // Membership changes need a group object with a link list. Every
                        // referenced member must resolve in the bound store to an extended-class
                        // object, checked before any change.
                        if (!courant.IsGroup || membresProjetes is null)
                        {
                            throw ErrorFactory.Rejected(courant.DistinguishedName);
                        }

                        List<Binding> cibles = new List<Binding>();
                        foreach (Object reference in element.Arguments)
                        {
                            String refCible = Binding.FormatValue(reference);
                            Binding? resolue = magasin.GetByName(refCible);

                            if (resolue is null || !ItemClassifier.IsExtendedClass(resolue.ObjectClass))
                            {
                                throw ErrorFactory.ObjectNotFound(refCible);
                            }

                            cibles.Add(resolue);
                        }

                        // AdjustmentKind.None adds members, stored by GUID text. A member already
                        // present is refused unless permissif.
                        if (element.Kind == AdjustmentKind.None)
                        {
                            foreach (Binding membre in cibles)
                            {
                                if (membresProjetes.Contains(membre.IdText))
                                {
                                    if (!permissif)
                                    {
                                        throw ErrorFactory.MemberAlreadyInGroup(membre.DistinguishedName);
                                    }
                                }
                                else
                                {
                                    membresProjetes.Add(membre.IdText);
                                }
                            }
                        }
                        else if (element.Kind == AdjustmentKind.Secondary)
                        {
                            // Secondary with no values empties the group. With values it removes
                            // each one, and an absent member is refused unless permissif.
                            if (element.Arguments.Count == 0)
                            {
                                membresProjetes.Clear();
                            }
                            else
                            {
                                foreach (Binding membre in cibles)
                                {
                                    if (!membresProjetes.Contains(membre.IdText))
                                    {
                                        if (!permissif)
                                        {
                                            throw ErrorFactory.MemberNotInGroup(membre.DistinguishedName);
                                        }
                                    }
                                    else
                                    {
                                        membresProjetes.Remove(membre.IdText);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Any other kind replaces the whole list with the given members,
                            // collapsing duplicates.
                            membresProjetes.Clear();
                            foreach (Binding membre in cibles)
                            {
                                if (!membresProjetes.Contains(membre.IdText))
                                {
                                    membresProjetes.Add(membre.IdText);
                                }
                            }
                        }
                    }
                    else if (SameText(attributModifie, Messages.oC()))
                    {
                        // Passwords accept only a Primary change on a core-class object with
                        // exactly one byte-array value.
                        if (element.Kind != AdjustmentKind.Primary || !courant.IsCoreClass)
                        {
                            throw ErrorFactory.OperationRefused(Messages.aTb());
                        }

                        Byte[]? nouveauMotDePasse = element.Arguments.Count == 1 ? element.Arguments[0] as Byte[] : null;
                        if (nouveauMotDePasse is null)
                        {
                            throw ErrorFactory.InvalidSyntax(attributModifie, Messages.asX());
                        }

                        if (motDePasse is not null)
                        {
                            Array.Clear(motDePasse, 0, motDePasse.Length);
                        }

                        motDePasse = PasswordPolicy.DecodeQuotedUtf16(nouveauMotDePasse);
                    }
                    else if (SameText(attributModifie, Messages.pA()))
                    {
                        if (element.Kind != AdjustmentKind.Primary)
                        {
                            throw ErrorFactory.OperationRefused(Messages.aTC());
                        }

                        // A missing or malformed value is handed to IsProtectedFromDeletion as
                        // null.
                        protegeProjete = ValueCodec.IsProtectedFromDeletion(element.Arguments.Count == 1 ? element.Arguments[0] as Byte[] : null);
                    }
                    else if (SameText(attributModifie, Messages.mi()))
                    {
                        // Flags need one Primary value that parses as Int32. The number is stored
                        // in the projection and feeds the account checks after the loop.
                        if (element.Kind != AdjustmentKind.Primary || element.Arguments.Count != 1 || !courant.IsCoreClass)
                        {
                            throw ErrorFactory.AttributeRefused(attributModifie);
                        }

                        String valeurTexte = Binding.FormatValue(element.Arguments[0]);
                        if (!Int32.TryParse(valeurTexte, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out Int32 valeurNumerique))
                        {
                            throw ErrorFactory.InvalidSyntax(attributModifie, valeurTexte);
                        }

                        projection[Messages.mi()] = valeurNumerique;
                    }
                    else if (SameText(attributModifie, Messages.pt()))
                    {
                        if (element.Kind != AdjustmentKind.Primary || element.Arguments.Count != 1 || !courant.IsCoreClass)
                        {
                            throw ErrorFactory.AttributeRefused(attributModifie);
                        }

                        // Messages.ng() stores 0 and cancels a change mark from an earlier
                        // modification. Messages.pU() only sets changementExige, which is applied
                        // after all checks.
                        String valeurMarque = Binding.FormatValue(element.Arguments[0]);
                        if (valeurMarque == Messages.ng())
                        {
                            projection[Messages.pt()] = 0;
                            changementExige = false;
                        }
                        else if (valeurMarque == Messages.pU())
                        {
                            changementExige = true;
                        }
                        else
                        {
                            throw ErrorFactory.InvalidSyntax(attributModifie, valeurMarque);
                        }
                    }
                    else
                    {
                        // Generic attributes: Primary replaces, None adds values without
                        // equivalent duplicates, and any other kind deletes either the whole
                        // attribute (no values) or the matching values.
                        if (ItemClassifier.ExcludedNames.Contains(attributModifie))
                        {
                            throw ErrorFactory.AttributeRefused(attributModifie);
                        }

                        if (element.Kind == AdjustmentKind.Primary)
                        {
                            projection[attributModifie] = ConvertValues(attributModifie, element.Arguments);
                        }
                        else if (element.Kind == AdjustmentKind.None)
                        {
                            // Ajout de valeurs sans doublon.
                            Object transmis = ConvertValues(attributModifie, element.Arguments);
                            List<Object> existants = new List<Object>();
                            Object? courante = projection.Get(attributModifie, null);
                            if (courante is IReadOnlyList<Object> liste)
                            {
                                existants.AddRange(liste);
                            }
                            else if (courante is not null)
                            {
                                existants.Add(courante);
                            }

                            // New values are appended to existants as they go, so a value repeated
                            // within the request also counts as a duplicate. Adding ["b","b"] to
                            // ["a"] fails on the second "b" unless permissif.
                            IReadOnlyList<Object> aAjouter = transmis is IReadOnlyList<Object> transmisListe ? transmisListe : new[] { transmis };
                            foreach (Object valeurAjoutee in aAjouter)
                            {
                                Boolean duplique = false;
                                foreach (Object deja in existants)
                                {
                                    if (NameNormalizer.AreEquivalent(Binding.FormatValue(valeurAjoutee), Binding.FormatValue(deja)))
                                    {
                                        duplique = true;
                                    }
                                }

                                if (duplique)
                                {
                                    if (!permissif)
                                    {
                                        throw new DirectoryException(Messages.NQ() + Binding.FormatValue(valeurAjoutee) + Messages.aTc() + attributModifie + Messages.NA(), 8318, 20, false, null);
                                    }
                                }
                                else
                                {
                                    existants.Add(valeurAjoutee);
                                }
                            }

                            // One value is stored as a scalar and several as a list, matching
                            // ConvertValues.
                            projection[attributModifie] = existants.Count == 1 ? existants[0] : existants;
                        }
                        else if (!projection.Contains(attributModifie))
                        {
                            if (!permissif)
                            {
                                throw ErrorFactory.AttributeMissing(attributModifie);
                            }
                        }
                        else if (element.Arguments.Count == 0)
                        {
                            // Suppression sans valeur : supprime completement l'attribut.
                            projection.Remove(attributModifie);
                        }
                        else
                        {
                            List<Object?> existants = new List<Object?>();
                            Object? courante = projection.Get(attributModifie, null);
                            if (courante is IReadOnlyList<Object> liste)
                            {
                                existants.AddRange(liste);
                            }
                            else
                            {
                                // A scalar current value becomes a one-element list.
                                existants.Add(courante);
                            }

                            foreach (Object valeurSupprimee in element.Arguments)
                            {
                                // Byte arrays are compared as UTF-8 text. Each request value
                                // removes only the first equivalent stored value.
                                String refSupprimee = valeurSupprimee is Byte[] binaire ? Encodings.Utf8.GetString(binaire) : Binding.FormatValue(valeurSupprimee);
                                Int32 index = existants.FindIndex(valeur => NameNormalizer.AreEquivalent(Binding.FormatValue(valeur), refSupprimee));
                                if (index < 0)
                                {
                                    if (!permissif)
                                    {
                                        throw ErrorFactory.AttributeMissing(attributModifie);
                                    }
                                }
                                else
                                {
                                    existants.RemoveAt(index);
                                }
                            }

                            // Removing the last value drops the attribute, and one remaining value
                            // becomes a scalar.
                            if (existants.Count == 0)
                            {
                                projection.Remove(attributModifie);
                            }
                            else if (existants.Count == 1)
                            {
                                projection[attributModifie] = existants[0];
                            }
                            else
                            {
                                projection[attributModifie] = existants;
                            }
                        }
                    }
                }

                // Account rules are checked on the projected flags. Changing the flags from 0x202
                // to 0x200 on an account that never had a password, with none in the request,
                // raises PasswordRestriction.
                Boolean motDePasseDefini = courant.HasPassword || motDePasse is not null;
                if (courant.IsCoreClass)
                {
                    Int32 userAccountControl = GetFlags(projection, Messages.mi(), NormalAccount);
                    if ((userAccountControl & AccountDisable) == 0 && !motDePasseDefini && (userAccountControl & PasswordNotRequired) == 0)
                    {
                        throw ErrorFactory.PasswordRestriction();
                    }

                    if (MustChangePassword(projection) && (userAccountControl & DontExpirePassword) != 0)
                    {
                        throw ErrorFactory.OperationRefused();
                    }
                }

                if (motDePasse is not null)
                {
                    // Unlike AddEntry, the policy is the best match for this object's DN and
                    // referrers, and the names passed to it come from the projection.
                    DataBag politique = PasswordPolicy.SelectBestMatch(this.connexion.GetSettingsNode(), this.connexion.GetBackupNodes(), courant.DistinguishedName, magasin.GetReferrerNames(courant));
                    if (!PasswordPolicy.IsAcceptable(motDePasse, politique, GetFirstString(projection, Messages.Mc()), GetFirstString(projection, Messages.mD())))
                    {
                        throw ErrorFactory.PasswordRestriction();
                    }
                }

                // Name checks use the projection and exempt the object's own GUID, so its current
                // names never conflict with itself.
                ValidateAccountNames(magasin, projection, courant, courant.ObjectClass);
                ValidateLengths(projection);

                // Everything from here on runs only after all checks passed.
                this.NotifyCommitting(contexte);

                String dateIso = Client.FormatTimestamp(this.connexion.GetTimestamp());
                // A new password stamps Messages.pt() with the current time unless the projection
                // holds the change mark. changementExige also stamps it when the account already
                // has a password.
                if (motDePasse is not null)
                {
                    courant.HasPassword = true;
                    if (!MustChangePassword(projection))
                    {
                        projection[Messages.pt()] = dateIso;
                    }
                }

                if (changementExige)
                {
                    if (courant.HasPassword || motDePasse is not null)
                    {
                        projection[Messages.pt()] = dateIso;
                    }
                }

                // Indexes are removed before and re-added after the swap, so the name indexes
                // follow the new values. The projection replaces the stored bag outright.
                magasin.RemoveFromIndexes(courant);
                courant.Attributes = projection;
                courant.Links = membresProjetes;
                courant.IsProtected = protegeProjete;
                magasin.AddToIndexes(courant);
                this.Touch(courant);
            }
            finally
            {
                // Runs on every exit from the try, errors included.
                if (motDePasse is not null)
                {
                    Array.Clear(motDePasse, 0, motDePasse.Length);
                }
            }

            // Reached only when the try completed.
            this.Commit(contexte);
        }

        // Deplacement et/ou renommage d'un objet.
        public String MoveEntry(String cible, String nouveauParentDn, String? nouveauRdn)
        {
            // Both the new parent and the new RDN are recorded; the RDN may be null.
            DataBag parametres = new DataBag();
            parametres[Messages.aTD()] = nouveauParentDn;
            parametres[Messages.aTd()] = nouveauRdn;

            RequestContext contexte = this.BeginRequest(Messages.oq(), cible, System.Array.Empty<String>(), parametres, null, true);
            ItemIndex magasin = contexte.Store;
            Binding courant = this.GetTarget(contexte, cible);
            this.LogTarget(contexte, courant);

            // The destination must exist; this is checked before the protection check.
            Binding nouveauParent = magasin.GetByName(nouveauParentDn) ?? throw ErrorFactory.ObjectNotFound(nouveauParentDn);

            // Protected objects can be neither moved nor renamed here.
            if (courant.IsProtected)
            {
                throw ErrorFactory.AccessDenied(Messages.aTE() + courant.DistinguishedName + Messages.aTe());
            }

            String attributNom = courant.RdnType;
            String nomActuel = courant.Name;

            Boolean renommageEffectif = false;
            if (!String.IsNullOrEmpty(nouveauRdn))
            {
                KeyValuePair<String, String> nomDemande = ParseRdn(nouveauRdn);
                if (!SameText(nomDemande.Key, attributNom))
                {
                    throw ErrorFactory.InvalidName(nouveauRdn, attributNom + Messages.Ef());
                }

                // Ordinal comparison, so a case-only change counts as a rename.
                renommageEffectif = !String.Equals(nomDemande.Value, nomActuel, StringComparison.Ordinal);
                nomActuel = nomDemande.Value;
            }

            Boolean memeConteneur = String.Equals(courant.NormalizedParentDn, nouveauParent.NormalizedDn, StringComparison.Ordinal);
            // Same container and same name return the DN without NotifyCommitting or Commit, though
            // the request is already logged.
            if (memeConteneur && !renommageEffectif)
            {
                return courant.DistinguishedName;
            }

            // A move needs the Messages.vu() right on the object and create permission for its
            // class on the destination. Moving an object onto itself or into its own subtree is
            // refused.
            if (!memeConteneur)
            {
                this.RequirePermission(courant.DistinguishedName, Messages.vu(), Messages.aTE() + courant.DistinguishedName);
                this.RequirePermission(nouveauParent.DistinguishedName, AccessRules.GetCreatePermission(courant.ObjectClass), Messages.aTF() + nouveauParent.DistinguishedName);
                if (String.Equals(nouveauParent.NormalizedDn, courant.NormalizedDn, StringComparison.Ordinal) || nouveauParent.NormalizedDn.EndsWith(Messages.n() + courant.NormalizedDn, StringComparison.Ordinal))
                {
                    throw ErrorFactory.OperationNotPermitted();
                }
            }

            if (renommageEffectif)
            {
                ValidateCommonName(nomActuel);
                this.RequirePermission(courant.DistinguishedName, Messages.mx(), Messages.aTf() + courant.DistinguishedName);
            }

            // Uniqueness is checked in the destination container, excluding the object itself.
            EnsureUniqueRdn(magasin, nouveauParent.NormalizedDn, nomActuel, courant.IdText);

            this.NotifyCommitting(contexte);

            // The store's Rename gets the full new DN and Touch as callback. The DN returned below
            // is read from the object after Rename.
            magasin.Rename(courant, attributNom.ToUpperInvariant() + Messages.Ef() + StringEscaper.EscapeDnValue(nomActuel) + Messages.n() + nouveauParent.DistinguishedName, this.Touch);

            this.Commit(contexte);

            return courant.DistinguishedName;
        }

        // Renommage d'un objet dans son conteneur.
        public String RenameEntry(String cible, String nouveauRdn)
        {
            DataBag parametres = new DataBag();
            parametres[Messages.aTd()] = nouveauRdn;

            RequestContext contexte = this.BeginRequest(Messages.@or(), cible, System.Array.Empty<String>(), parametres, null, true);
            ItemIndex magasin = contexte.Store;
            Binding courant = this.GetTarget(contexte, cible);
            this.LogTarget(contexte, courant);

            // Unlike MoveEntry, an unchanged name is not short-cut: the request always reaches
            // Rename and Commit once the checks pass.
            KeyValuePair<String, String> nouveau = ParseRdn(nouveauRdn);
            if (!SameText(nouveau.Key, courant.RdnType))
            {
                throw ErrorFactory.InvalidName(nouveauRdn, courant.RdnType + Messages.Ef());
            }

            ValidateCommonName(nouveau.Value);

            this.RequirePermission(courant.DistinguishedName, Messages.mx(), Messages.aTf() + courant.DistinguishedName);

            // Uniqueness among siblings under the current parent, excluding the object itself.
            EnsureUniqueRdn(magasin, courant.NormalizedParentDn, nouveau.Value, courant.IdText);

            this.NotifyCommitting(contexte);

            // The parent part is courant.ParentDn as stored, without re-escaping.
            magasin.Rename(courant, courant.RdnType.ToUpperInvariant() + Messages.Ef() + StringEscaper.EscapeDnValue(nouveau.Value) + Messages.n() + courant.ParentDn, this.Touch);

            this.Commit(contexte);

            return courant.DistinguishedName;
        }

        // Suppression d'un objet, avec ses descendants si demande.
        public void DeleteEntry(String cible, Boolean recursif = false)
        {
            DataBag parametres = new DataBag();
            // The recursive flag is logged as a request value.
            parametres[Messages.aTG()] = recursif;

            RequestContext contexte = this.BeginRequest(Messages.oS(), cible, System.Array.Empty<String>(), parametres, null, true);
            ItemIndex magasin = contexte.Store;
            Binding courant = this.GetTarget(contexte, cible);
            this.LogTarget(contexte, courant);

            if (courant.IsProtected)
            {
                throw ErrorFactory.AccessDenied(Messages.aTg() + courant.DistinguishedName + Messages.aTe());
            }

            // A non-leaf needs recursif and the Messages.aTH() right, while a leaf needs
            // Messages.vu(). Any protected descendant blocks the whole deletion before anything is
            // removed.
            IReadOnlyList<Binding> enfants = magasin.GetDescendants(courant);
            if (enfants.Count > 0)
            {
                if (!recursif)
                {
                    throw ErrorFactory.NotAllowedOnNonLeaf();
                }

                this.RequirePermission(courant.DistinguishedName, Messages.aTH(), Messages.aTh() + courant.DistinguishedName);
                foreach (Binding enfant in enfants)
                {
                    if (enfant.IsProtected)
                    {
                        throw ErrorFactory.AccessDenied(Messages.aTg() + enfant.DistinguishedName + Messages.aTe());
                    }
                }
            }
            else
            {
                this.RequirePermission(courant.DistinguishedName, Messages.vu(), Messages.aTg() + courant.DistinguishedName);
            }

            this.NotifyCommitting(contexte);

            // Descendants are deleted from the last list element to the first, then the object
            // itself, each with Touch as callback.
            for (Int32 index = enfants.Count - 1; index >= 0; index--)
            {
                magasin.Delete(enfants[index], this.Touch);
            }

            magasin.Delete(courant, this.Touch);

            this.Commit(contexte);
        }

        // Reinitialisation du mot de passe.
        public void SetPassword(String cible, Char[] nouveauMdpClair)
        {
            DataBag parametres = new DataBag();
            // Only a null placeholder is logged for the password value.
            parametres[Messages.oC()] = null;

            RequestContext contexte = this.BeginRequest(Messages.op(), cible, new[] { Messages.oC() }, parametres, null, true);
            ItemIndex magasin = contexte.Store;
            Binding courant = this.GetTarget(contexte, cible);
            this.LogTarget(contexte, courant);

            // Passwords are set only on core-class objects.
            if (!courant.IsCoreClass)
            {
                throw ErrorFactory.AttributeRefused(Messages.oC());
            }

            this.RequirePermission(courant.DistinguishedName, Messages.asz(), Messages.aTA() + courant.DistinguishedName);

            // Same policy choice as ModifyEntry: best match for the object's DN and referrers,
            // checked with its stored Messages.Mc() and Messages.mD() values.
            DataBag politique = PasswordPolicy.SelectBestMatch(this.connexion.GetSettingsNode(), this.connexion.GetBackupNodes(), courant.DistinguishedName, magasin.GetReferrerNames(courant));
            if (!PasswordPolicy.IsAcceptable(nouveauMdpClair, politique, courant.GetFirstString(Messages.Mc()), courant.GetFirstString(Messages.mD())))
            {
                throw ErrorFactory.PasswordRestriction();
            }

            this.NotifyCommitting(contexte);

            courant.HasPassword = true;
            // Unlike ModifyEntry, Messages.pt() is always stamped with the current time, with no
            // change-mark handling. The caller's character array is not cleared here.
            courant.Attributes[Messages.pt()] = Client.FormatTimestamp(this.connexion.GetTimestamp());

            this.Touch(courant);

            this.Commit(contexte);
        }

        // Etat de protection d'un objet designe par son guid.
        public Boolean IsDaclProtected(Guid guid)
        {
            // Read-only request that logs only Messages.pA() as its attribute.
            RequestContext contexte = this.BeginRequest(Messages.oV(), Messages.QK() + guid.ToString(Messages.aa(), CultureInfo.InvariantCulture) + Messages.Qk(), new[] { Messages.pA() }, null, null, false);

            Binding? cible = contexte.Store.GetById(guid);
            if (cible is null)
            {
                // Absent de la liaison courante : objet d'une autre partition.
                foreach (Binding candidat in MetadataBuilder.BuildMetadataRecords(this.connexion))
                {
                    if (candidat.Id == guid)
                    {
                        // Objects found only in the metadata records are reported as unprotected.
                        return false;
                    }
                }

                throw ErrorFactory.ObjectNotFound(Messages.QK() + guid.ToString(Messages.aa(), CultureInfo.InvariantCulture) + Messages.Qk());
            }

            this.LogTarget(contexte, cible);
            return cible.IsProtected;
        }

        public void SetDaclProtected(Guid guid, Boolean protege)
        {
            DataBag parametres = new DataBag();
            // The logged protection value is masked with Messages.asg(), as in AddLoggedValue, and
            // the requested flag is logged under Messages.nc().
            parametres[Messages.pA()] = Messages.asg();
            parametres[Messages.nc()] = protege;

            String refGuid = Messages.QK() + guid.ToString(Messages.aa(), CultureInfo.InvariantCulture) + Messages.Qk();

            RequestContext contexte = this.BeginRequest(Messages.aTI(), refGuid, new[] { Messages.pA() }, parametres, null, true);
            ItemIndex magasin = contexte.Store;
            // Looks up the GUID in the bound store only.
            Binding courant = magasin.GetById(guid) ?? throw ErrorFactory.ObjectNotFound(refGuid);
            this.LogTarget(contexte, courant);

            this.RequirePermission(courant.DistinguishedName, Messages.asx(), Messages.aTa() + courant.DistinguishedName);

            this.NotifyCommitting(contexte);

            // The flag is set and the object touched before the parent check below.
            courant.IsProtected = protege;
            this.Touch(courant);

            // Le conteneur parent est aussi mis a jour.
            Binding? parent = magasin.GetByName(courant.ParentDn);
            // When the parent lacks the Messages.asx() right, Commit still runs with the object's
            // change already applied, and AccessDenied is thrown afterwards. A missing parent
            // skips both the check and the parent Touch.
            if (parent is not null && !AccessRules.IsAllowed(this.connexion.GetMetadataNode(), parent.DistinguishedName, Messages.asx()))
            {
                this.Commit(contexte);
                throw ErrorFactory.AccessDenied(Messages.aTi() + courant.DistinguishedName + Messages.aTJ() + parent.DistinguishedName + Messages.Eb());
            }

            if (parent is not null)
            {
                this.Touch(parent);
            }

            this.Commit(contexte);
        }

        /// <summary>
        /// Per-request bundle from BeginRequest: the store bound to the resolved domain, the server
        /// preferences, and the logged request that rules and handlers receive later.
        /// </summary>
        private sealed class RequestContext
        {
            public RequestContext(ItemIndex store, DataBag attributes, SearchCriteria request)
            {
                this.Store = store;
                this.Attributes = attributes;
                this.Request = request;
            }

            public ItemIndex Store { get; }

            public DataBag Attributes { get; }

            public SearchCriteria Request { get; }
        }
    }
}
