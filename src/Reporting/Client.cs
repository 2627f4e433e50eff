/*
 * Loads a JSON configuration into an in-memory profile of root, default, settings, metadata, host
 * and backup nodes, and builds one ItemIndex of Binding entries per host; it can also write the
 * profile back as JSON. Open and OpenDefault parse the text and pass the bag to the private
 * constructor. The constructor requires a root node and at least one host, then fills each host's
 * index from the same list of parsed bindings. SerializeProfile rebuilds the nodes and appends the
 * merged entries from GetActiveEntries. ResolveHostNode and FindConnection map a server name to a
 * host node, falling back to round-robin over the hosts through the shared nextHost cursor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Messages = global::Resources.Messages;

namespace Reporting;

/// <summary>Le cache chargé en mémoire — pendant runtime de la structure JSON.</summary>
public sealed class Client
{
    private readonly global::Core.FileSystem fileSystem;

    /// <summary>
    /// Keyed by each host's name (the Messages.nB() value), compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, ItemIndex> bindings = new Dictionary<string, ItemIndex>(StringComparer.OrdinalIgnoreCase);

    private long sequence;

    /// <summary>
    /// Round-robin cursor for NextHostNode; it only grows, and the modulo picks the host.
    /// </summary>
    private int nextHost;

    private int generation;

    private readonly int version;

    private readonly global::Core.DataBag rootNode;

    private readonly global::Core.DataBag defaultNode;

    private readonly IReadOnlyList<global::Core.DataBag> hostNodes;

    private readonly global::Core.DataBag settingsNode;

    private readonly IReadOnlyList<global::Core.DataBag> backupNodes;

    private readonly bool locked;

    private readonly global::Core.DataBag metadataNode;

    /// <summary>
    /// Mutable copy of the root node's port value; SerializeProfile writes this value back, not the
    /// one stored in rootNode.
    /// </summary>
    private int port;

    /// <summary>
    /// Source of the clock read by GetTimestamp, so replacing it through SetLogSink also replaces
    /// the time source.
    /// </summary>
    private global::Core.ProgressReporter logSink = new global::Reporting2.SystemClock();

    private readonly RuleRegistry cache = new RuleRegistry();

    private readonly FilterList entryList = new FilterList();

    public int GetVersion()
    {
        return version;
    }

    public global::Core.DataBag GetRootNode()
    {
        return rootNode;
    }

    public global::Core.DataBag GetDefaultNode()
    {
        return defaultNode;
    }

    public IReadOnlyList<global::Core.DataBag> GetHostNodes()
    {
        return hostNodes;
    }

    public global::Core.DataBag GetSettingsNode()
    {
        return settingsNode;
    }

    public IReadOnlyList<global::Core.DataBag> GetBackupNodes()
    {
        return backupNodes;
    }

    public bool IsLocked()
    {
        return locked;
    }

    public global::Core.DataBag GetMetadataNode()
    {
        return metadataNode;
    }

    public int GetPort()
    {
        return port;
    }

    internal void SetPort(int aa)
    {
        port = aa;
    }

    public string Path => path;

    public bool IsRemote()
    {
        return remote;
    }

    public global::Core.ProgressReporter GetLogSink()
    {
        return logSink;
    }

    public void SetLogSink(global::Core.ProgressReporter aa)
    {
        logSink = aa;
    }

    public int GetPriority()
    {
        return priority;
    }

    public void SetPriority(int aa)
    {
        priority = aa;
    }

    public RuleRegistry GetCache()
    {
        return cache;
    }

    public FilterList GetEntryList()
    {
        return entryList;
    }

    public string GetDisplayName()
    {
        // Each of these name getters reads one key of the root node and falls back to Messages.a()
        // when GetString yields null.
        return this.GetRootNode().GetString(Messages.Im()) ?? Messages.a();
    }

    public string GetUserName()
    {
        return this.GetRootNode().GetString(Messages.Nu()) ?? Messages.a();
    }

    public string GetMachineName()
    {
        return this.GetRootNode().GetString(Messages.NV()) ?? Messages.a();
    }

    public string GetAltHostName()
    {
        return this.GetRootNode().GetString(Messages.fT()) ?? Messages.a();
    }

    public string GetShortName()
    {
        // Only the first default name is used, turned into a namespaced path by ToNamespacedPath;
        // with no default names the display name is returned instead.
        var defaultNames = this.GetDefaultNode().GetStrings(Messages.Nv());
        if (defaultNames.Count <= 0)
        {
            return this.GetDisplayName();
        }

        return ToNamespacedPath(defaultNames[0]);
    }

    public string GetPrefixedName()
    {
        return Messages.NW() + this.GetShortName();
    }

    public string GetPrefixedPath()
    {
        // Two prefixes stack: Messages.Nw(), then the Messages.NW() prefix added by
        // GetPrefixedName, then the short name.
        return Messages.Nw() + this.GetPrefixedName();
    }

    internal int GetDimension()
    {
        return generation;
    }

    private int priority;

    private readonly bool remote;

    private readonly string path;

    private Client(global::Core.DataBag config, global::Core.FileSystem fichiers, string chemin, bool permettreReset)
    {
        fileSystem = fichiers;
        path = chemin;
        remote = permettreReset;
        // A missing version key defaults to 1, while the root node is mandatory and its absence
        // throws a ServiceException with code 500.
        version = config.GetInt(Messages.eU(), 1);
        rootNode = config.GetBag(Messages.fs()) ?? throw new global::Core.ServiceException(Messages.NX(), Messages.Nx(), 500);
        defaultNode = config.GetBag(Messages.NY()) ?? new global::Core.DataBag();
        var hosts = new List<global::Core.DataBag>();
        // List items that are not DataBag objects are skipped silently, here and for the backups
        // and bindings below.
        foreach (object rawHost in config.GetList(Messages.Ny()))
            if (rawHost is global::Core.DataBag item)
                hosts.Add(item);

        // A configuration with no usable host is rejected, which also keeps the modulo in
        // NextHostNode from dividing by zero.
        if (hosts.Count == 0)
        {
            throw new global::Core.ServiceException(Messages.NX(), Messages.NZ(), 500);
        }

        hostNodes = hosts;
        settingsNode = config.GetBag(Messages.ix()) ?? new global::Core.DataBag();
        var backups = new List<global::Core.DataBag>();
        foreach (object rawBackup in config.GetList(Messages.Nz()))
            if (rawBackup is global::Core.DataBag item2)
                backups.Add(item2);
        backupNodes = backups;
        locked = config.GetBool(Messages.fx(), false);
        metadataNode = config.GetBag(Messages.fU()) ?? new global::Core.DataBag();
        // The port defaults to 1100; this runs after rootNode is assigned because it reads it
        // through GetRootNode.
        this.SetPort(this.GetRootNode().GetInt(Messages.nA(), 1100));
        // ReadBinding calls GetUserName, so bindings can only be parsed after rootNode is set.
        var parsedBindings = new List<Binding>();
        foreach (object rawBinding in config.GetList(Messages.na()))
            if (rawBinding is global::Core.DataBag item3)
                parsedBindings.Add(this.ReadBinding(item3));
        // The first host registers the parsed bindings as they are. Every later host registers
        // binding.Clone() instead, so each host gets its own ItemIndex.
        var first = true;
        foreach (global::Core.DataBag host in hosts)
        {
            var index = new ItemIndex();
            foreach (var binding in parsedBindings)
            {
                index.Register(first ? binding : binding.Clone());
            }

            // Assigning through the indexer means a repeated host name replaces the earlier index
            // instead of throwing.
            bindings[host.GetString(Messages.nB()) ?? Messages.a()] = index;
            first = false;
        }

        this.GetCache().LoadRules(null);
        // The priority comes from an environment variable filtered by ParsePort, so an unset or
        // invalid variable gives 0.
        this.SetPriority(ParsePort(Environment.GetEnvironmentVariable(Messages.nb())));
    }

    public static int ParsePort(string aa)
    {
        // Only plain digits are accepted after trimming, since NumberStyles.None rejects signs,
        // separators and inner spaces; invalid or overflowing text gives 0 and anything above 1000
        // is capped. For example " 250 " gives 250, "5000" gives 1000 and "-5" gives 0.
        if (string.IsNullOrWhiteSpace(aa))
        {
            return 0;
        }

        if (!int.TryParse(aa.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            return 0;
        }

        if (value <= 1000)
        {
            return value;
        }

        return 1000;
    }

    /// <summary>Charge le fichier de paramétrage.</summary>
    public static Client Open(string aa, global::Core.FileSystem ab, bool ac)
    {
        // Reads the file at aa through ab and keeps aa as Path; ac becomes the remote flag that
        // lets SaveIfRemote write back to that same file.
        return new Client(global::Core.Json.ParseObject(ab.ReadAllText(aa)), ab, aa, ac);
    }

    public static Client OpenDefault(string aa, global::Core.FileSystem fichiers = null)
    {
        // Parses aa as JSON text rather than as a path; with no path and remote false,
        // SaveIfRemote never writes such a profile, though Save still can.
        return new Client(global::Core.Json.ParseObject(aa), fichiers ?? new global::Reporting2.FileStore(), null, false);
    }

    private Binding ReadBinding(global::Core.DataBag aa)
    {
        // new Guid throws FormatException when the identifier text is not a GUID, so one malformed
        // binding aborts the whole load.
        Binding bandage = new Binding(new Guid(aa.GetString(Messages.EO()) ?? Messages.a()), aa.GetString(Messages.dY()) ?? Messages.a(), aa.GetString(Messages.Im()) ?? Messages.a());
        // A sort order sets a derived Tag, e.g. order 3 gives the user name, then Messages.hM(),
        // then "3". An explicit Messages.Nu() value below overrides it, so this step must come
        // first.
        if (aa.Contains(Messages.nC()) && aa[Messages.nC()] != null)
        {
            bandage.SortOrder = aa.GetInt(Messages.nC(), 0);
            bandage.Tag = this.GetUserName() + Messages.hM() + bandage.SortOrder.Value.ToString(CultureInfo.InvariantCulture);
        }

        if (aa.Contains(Messages.Nu()) && aa[Messages.Nu()] != null)
        {
            bandage.Tag = aa.GetString(Messages.Nu());
            bandage.HasExplicitSid = true;
        }

        if (aa.Contains(Messages.nc()))
        {
            bandage.IsProtected = aa.GetBool(Messages.nc(), false);
        }

        global::Core.DataBag s = aa.GetBag(Messages.nD());
        if (s != null)
        {
            foreach (KeyValuePair<string, object> entry in s)
            {
                var properties = bandage.Attributes;
                var key = entry.Key;
                // List values are copied into a new List so the binding does not share a list with
                // the parsed configuration.
                properties[key] = ((entry.Value is IReadOnlyList<object> values) ? new List<object>(values) : entry.Value);
            }
        }

        var BaseSettings = aa.GetString(Messages.hs());
        // The alias goes into the Messages.Mc() attribute only when the attribute bag did not
        // already supply one; HasAliasName records the injection so SerializeBinding can strip it
        // again.
        if (BaseSettings != null && !bandage.Attributes.Contains(Messages.Mc()))
        {
            bandage.Attributes[Messages.Mc()] = BaseSettings;
            bandage.HasAliasName = true;
        }

        // Links are read only for groups, and each one is normalised by parsing it as a GUID and
        // formatting it with Messages.aa(); a non-GUID link throws FormatException.
        if (bandage.IsGroup)
        {
            bandage.Links = new List<string>();
            foreach (string item in aa.GetStrings(Messages.nd()))
            {
                bandage.Links.Add(new Guid(item).ToString(Messages.aa(), CultureInfo.InvariantCulture));
            }
        }

        var options = aa.GetBag(Messages.KI());
        if (options != null)
        {
            // HasChildrenState stays null when the options bag is absent, and SerializeBinding
            // then omits the bag on save.
            bandage.HasChildrenState = new bool?(options.GetBool(Messages.nE(), false));
        }

        return bandage;
    }

    public void Save(string aa)
    {
        fileSystem.WriteAllText(aa, SerializeProfile(), false);
    }

    public string SerializeProfile()
    {
        global::Core.DataBag s = new global::Core.DataBag();
        s[Messages.eU()] = GetVersion();
        global::Core.DataBag root = new global::Core.DataBag();
        foreach (KeyValuePair<string, object> entry in this.GetRootNode())
        {
            // Copies the root node so the current port can be written without changing rootNode
            // itself.
            root[entry.Key] = entry.Value;
        }

        root[Messages.nA()] = GetPort();
        s[Messages.fs()] = root;
        s[Messages.NY()] = this.GetDefaultNode();
        s[Messages.Ny()] = new List<object>(this.GetHostNodes());
        s[Messages.ix()] = this.GetSettingsNode();
        s[Messages.Nz()] = new List<object>(this.GetBackupNodes());
        s[Messages.fx()] = this.IsLocked();
        s[Messages.fU()] = this.GetMetadataNode();
        string BaseSettings = global::Core.Json.Serialize(s, false);
        StringBuilder stringBuilder = new StringBuilder(BaseSettings.Length + 4096);
        // Drops the last character of the serialized object and appends Messages.ne(), then the
        // bindings separated by Messages.nF() and closed by Messages.nf(). The step assumes
        // Json.Serialize ends its output with a single closing character.
        stringBuilder.Append(BaseSettings, 0, BaseSettings.Length - 1).Append(Messages.ne());
        var first = true;
        // Only the merged list is saved, so a host's copy that lost the Version comparison is not
        // written.
        foreach (Binding item in this.GetActiveEntries())
        {
            if (!first)
            {
                stringBuilder.Append(Messages.nF());
            }

            stringBuilder.Append(SerializeBinding(item));
            first = false;
        }

        stringBuilder.Append(Messages.nf());
        return stringBuilder.ToString();
    }

    private static string SerializeBinding(Binding aa)
    {
        global::Core.DataBag s = new global::Core.DataBag();
        s[Messages.EO()] = aa.IdText;
        s[Messages.dY()] = aa.ObjectClass;
        s[Messages.Im()] = aa.DistinguishedName;
        if (aa.HasExplicitSid)
        {
            // Tag is written only when it came from an explicit value; a Tag derived from the sort
            // order is rebuilt on load instead.
            s[Messages.Nu()] = aa.Tag;
        }

        if (aa.SortOrder.HasValue)
        {
            s[Messages.nC()] = aa.SortOrder.Value;
        }

        // The protected flag is written when true, and also written even as false for base classes
        // or the Messages.MH() class.
        if (aa.IsProtected || ItemClassifier.IsBaseClass(aa.ObjectClass) || string.Equals(aa.ObjectClass, Messages.MH(), StringComparison.OrdinalIgnoreCase))
        {
            s[Messages.nc()] = aa.IsProtected;
        }

        global::Core.DataBag properties;
        if (aa.IsGroup)
        {
            // For groups, the alias is read back from the first Messages.Mc() attribute value, and
            // a links list is always written, empty when Links is null.
            string BaseSettings = aa.GetFirstString(Messages.Mc());
            if (BaseSettings != null)
            {
                s[Messages.hs()] = BaseSettings;
            }

            s[Messages.nd()] = new List<object>(aa.Links ?? new List<string>());
        }

        properties = aa.Attributes;
        // An injected alias is removed from a cloned bag, so it is saved only under Messages.hs()
        // and the binding's own attributes stay intact; non-group bindings keep it inside their
        // attributes.
        if (aa.HasAliasName && aa.IsGroup)
        {
            properties = Binding.CloneAttributes(aa.Attributes);
            properties.Remove(Messages.Mc());
        }

        // An empty attribute bag is left out of the output.
        if (properties.Count() > 0)
        {
            s[Messages.nD()] = properties;
        }

        if (aa.HasChildrenState.HasValue)
        {
            global::Core.DataBag options = new global::Core.DataBag();
            options[Messages.nE()] = aa.HasChildrenState.Value;
            s[Messages.KI()] = options;
        }

        return global::Core.Json.Serialize(s, false);
    }

    /// <summary>
    /// Merges the bindings of all hosts by identifier, case-insensitively, in first-seen order. On
    /// a duplicate, the copy with the larger Version wins, and ties keep the earlier host's copy.
    /// Entries whose IsDeleted is true are dropped. This throws KeyNotFoundException if a host name
    /// has no index.
    /// </summary>
    internal IReadOnlyList<Binding> GetActiveEntries()
    {
        var byId = new Dictionary<string, Binding>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var host in this.GetHostNodes())
        {
            ItemIndex index = bindings[host.GetString(Messages.nB()) ?? Messages.a()];
            foreach (string item in index.InsertionOrder)
            {
                Binding item2 = index.ItemsById[item];
                if (!byId.TryGetValue(item, out var value))
                {
                    byId[item] = item2;
                    order.Add(item);
                }
                else if (item2.Version > value.Version)
                {
                    byId[item] = item2;
                }
            }
        }

        var result = new List<Binding>(order.Count);
        foreach (string item3 in order)
            if (!byId[item3].IsDeleted)
                result.Add(byId[item3]);
        return result;
    }

    internal void SaveIfRemote()
    {
        // Writes only profiles opened through Open with the remote flag set, and writes them back
        // to the file they came from.
        if (this.IsRemote() && Path != null)
        {
            this.Save(Path);
        }
    }

    internal ItemIndex GetBinding(string aa)
    {
        // Throws KeyNotFoundException for a host name with no index; names compare
        // case-insensitively.
        return bindings[aa];
    }

    internal IEnumerable<KeyValuePair<string, ItemIndex>> Bindings => bindings;

    internal void SetBinding(string aa, ItemIndex ab)
    {
        bindings[aa] = ab;
    }

    internal int NextGeneration()
    {
        // Pre-increment, so the first call returns 1 and GetDimension then reports the same value.
        return ++generation;
    }

    /// <summary>Avance le marqueur de version et retourne la version courante.</summary>
    internal long NextSequence()
    {
        // The first call returns 1, while GetSequence reads the counter without advancing it.
        return ++sequence;
    }

    internal long GetSequence()
    {
        return sequence;
    }

    /// <summary>Interroge l'horloge en UTC.</summary>
    public DateTimeOffset GetTimestamp()
    {
        // The result is converted to UTC whatever offset the sink's clock reports.
        return GetLogSink().CurrentTime().ToUniversalTime();
    }

    public static string FormatTimestamp(DateTimeOffset aa)
    {
        // Normalises to UTC before applying the Messages.nG() format, so equal instants with
        // different offsets format the same.
        return aa.ToUniversalTime().ToString(Messages.nG(), CultureInfo.InvariantCulture);
    }

    public static DateTimeOffset? ParseTimestamp(object aa)
    {
        if (aa == null)
        {
            return null;
        }

        string fenetre = Binding.FormatValue(aa);
        // Empty text or text equal to Messages.ng() counts as no timestamp. Other text without an
        // offset is read as UTC and the result shifted to UTC, and unparsable text also gives
        // null.
        if (fenetre.Length == 0 || fenetre == Messages.ng())
        {
            return null;
        }

        if (DateTimeOffset.TryParse(fenetre, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var result))
        {
            return result;
        }

        return null;
    }

    internal global::Core.DataBag ResolveHostNode(string serveur)
    {
        string fenetre = serveur?.Trim();
        if (!string.IsNullOrEmpty(fenetre))
        {
            if (fenetre.StartsWith(Messages.nH(), StringComparison.OrdinalIgnoreCase))
            {
                // After a Messages.nH() prefix the first three characters are dropped.
                fenetre = fenetre.Substring(3);
            }

            // A suffix after the first ':' is cut, e.g. "host1:389" becomes "host1"; a ':' at
            // position 0 is left in place.
            int separator = fenetre.IndexOf(':');
            if (separator > 0)
            {
                fenetre = fenetre.Substring(0, separator);
            }

            // The profile's own machine or alternate host name stands for any host, so the
            // round-robin choice is used.
            if (string.Equals(fenetre, GetMachineName(), StringComparison.OrdinalIgnoreCase) || string.Equals(fenetre, GetAltHostName(), StringComparison.OrdinalIgnoreCase))
            {
                return NextHostNode();
            }

            var hosts = this.GetHostNodes();
            for (var i = 0; i < hosts.Count; i++)
            {
                global::Core.DataBag host = hosts[i];
                string name = host.GetString(Messages.nB()) ?? Messages.a();
                // A host matches on its full name or on the part before the first dot, e.g.
                // "a.b.c" matches "a".
                string shortName = name.Split(['.'])[0];
                if (string.Equals(name, fenetre, StringComparison.OrdinalIgnoreCase) || string.Equals(shortName, fenetre, StringComparison.OrdinalIgnoreCase))
                {
                    // A matching host flagged with Messages.nh() stops the search, so the name
                    // fails with ServerUnavailable instead of falling through to a later host with
                    // the same name.
                    if (host.GetBool(Messages.nh(), false))
                    {
                        break;
                    }

                    return host;
                }
            }

            throw ErrorFactory.ServerUnavailable(fenetre);
        }

        // A null or blank server name picks the next host round-robin.
        return NextHostNode();
    }

    private global::Core.DataBag NextHostNode()
    {
        // With three hosts, successive calls return hosts 0, 1, 2, 0 and so on; the cursor is
        // shared by every caller of ResolveHostNode.
        global::Core.DataBag host = this.GetHostNodes()[nextHost % this.GetHostNodes().Count];
        nextHost++;
        return host;
    }

    public global::Directory2.DirectoryConnection CreateBuilder(string serveur = null)
    {
        return new global::Directory2.DirectoryConnection(this, serveur);
    }

    public global::ActiveDirectorySync.AccountEntry FindConnection(string identite, string aa = null)
    {
        string resultat;
        if (!string.IsNullOrEmpty(aa))
        {
            // With a server name, the host comes from ResolveHostNode, which may throw or rotate;
            // otherwise the first host is always used.
            resultat = this.ResolveHostNode(aa).GetString(Messages.nB()) ?? Messages.a();
        }
        else
        {
            resultat = this.GetHostNodes()[0].GetString(Messages.nB()) ?? Messages.a();
        }

        string text = resultat;
        // The bindings lookup throws KeyNotFoundException if the resolved host name has no index,
        // while a missing entry yields null rather than an exception.
        Binding bandage = FindEntry(bindings[text], identite);
        if (bandage != null)
        {
            return new global::ActiveDirectorySync.AccountEntry(bandage);
        }

        return null;
    }

    internal static Binding FindEntry(ItemIndex aa, string ab)
    {
        // The order of tests decides the lookup: a GUID goes first, then the Messages.nI() prefix,
        // then any '=' after the first character. For example "cn=x" goes to GetByName while "=x"
        // falls to the alias lookup, which tries the text as given and then with Messages.ni()
        // appended.
        string text = ab.Trim();
        if (Guid.TryParse(text, out var result))
        {
            return aa.GetById(result);
        }

        if (text.StartsWith(Messages.nI(), StringComparison.OrdinalIgnoreCase))
        {
            return aa.GetByCode(text);
        }

        if (text.IndexOf('=') > 0)
        {
            return aa.GetByName(text);
        }

        return aa.GetByAlias(text) ?? aa.GetByAlias(text + Messages.ni());
    }

    public static string ToNamespacedPath(string aa)
    {
        // Empty segments are dropped, so "a..b." yields two segments, each prefixed by
        // Messages.N() and joined with Messages.n().
        var segments = new List<string>();
        var parts = aa.Split(['.']);
        foreach (var item in parts)
        {
            if (item.Length > 0)
            {
                segments.Add(Messages.N() + item);
            }
        }

        return string.Join(Messages.n(), segments);
    }
}
