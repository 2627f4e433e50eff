/*
 * Builds error descriptors, merges directory bindings across a client's host nodes, and keeps
 * directory clients current across reconnects. ErrorDescriptor is made from explicit values or
 * from a DataBag; in the bag case a missing kind is derived from the script type through two
 * case-insensitive tables. Matches then decides whether a descriptor applies to a candidate kind.
 * ProfileMerger keeps the highest-version binding of each name across all host domains and writes
 * the merged set back to every domain. ConnectionHandle replaces its Reporting.Client on Reconnect
 * and counts reconnects, and each LazyConnection rebuilds its cached builder when that count
 * moves.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Core;
using Resources;
using Messages = Resources.Messages;

namespace Reporting
{
  public sealed class ErrorDescriptor
  {
    private readonly DataBag attributes;
    private readonly int? limit;
    private readonly string label;
    private readonly DataBag metadata;
    private readonly int? priority;

    /// <summary>
    /// An empty kind is stored as null, which makes Matches accept any candidate. Null bags become
    /// new empty bags, so the getters never return null. An empty label falls back to
    /// Messages.Global().
    /// </summary>
    public ErrorDescriptor(string? kind, DataBag? attributes, int? limit, string? label, DataBag? metadata, int? priority)
    {
      this.Kind = string.IsNullOrEmpty(kind) ? null : kind;
      this.attributes = attributes ?? new DataBag();
      this.limit = limit;
      this.label = string.IsNullOrEmpty(label) ? Messages.Global() : label!;
      this.metadata = metadata ?? new DataBag();
      this.priority = priority;
    }

    public string? Kind { get; }

    public DataBag GetAttributes() => this.attributes;

    public int? GetLimit() => this.limit;

    public string GetLabel() => this.label;

    public DataBag GetMetadata() => this.metadata;

    public int? GetPriority() => this.priority;

    /// <summary>
    /// Puts the error type, and the error function when given, into a fresh metadata bag. The limit
    /// is always null on this path.
    /// </summary>
    public static ErrorDescriptor Create(string? kind, string typeErreur, int? errorFunction = null, int? priority = null, DataBag? attributes = null, string? label = null)
    {
      DataBag metadata = new DataBag();
      metadata[Messages.ErrorTypeProperty()] = typeErreur;
      if (errorFunction.HasValue)
      {
        metadata[Messages.FonctionErreurProperty()] = errorFunction.Value;
      }
      return new ErrorDescriptor(kind, attributes, null, label, metadata, priority);
    }

    /// <summary>
    /// The kind comes from IdScript first. The ScriptType lookup runs only when IdScript is absent,
    /// so an explicit id is never overridden by the tables.
    /// </summary>
    public static ErrorDescriptor FromAttributes(DataBag bag)
    {
      string? kind = bag.GetString(Messages.IdScript());
      DataBag? attributes = bag.GetBag(Messages.GlobalData());
      if (kind == null)
      {
        string? scriptType = bag.GetString(Messages.ScriptType());
        if (scriptType != null)
        {
          kind = ResolveKind(scriptType);
          if (ErrorDescriptor.modesByType.TryGetValue(scriptType, out string? mode))
          {
            // A mode is added only when the type has an entry in modesByType and the attributes
            // carry no ScriptMode yet. A mode that is already present is kept. The write goes to a
            // Clone of the bag returned by GetBag, or to a new bag when there is none.
            if (attributes == null || !attributes.Contains(Messages.ScriptMode()))
            {
              attributes = attributes == null ? new DataBag() : attributes.Clone();
              attributes[Messages.ScriptMode()] = mode;
            }
          }
        }
      }
      // The limit is null when the key is missing or its value is null. Otherwise GetInt is called
      // with 0 as its fallback. Priority below follows the same rule with the error code key.
      int? limit = bag.Contains(Messages.ErrorLimitProperty()) && bag[Messages.ErrorLimitProperty()] != null
          ? bag.GetInt(Messages.ErrorLimitProperty(), 0)
          : null;
      int? priority = bag.Contains(Messages.ErrorCodeProperty()) && bag[Messages.ErrorCodeProperty()] != null
          ? bag.GetInt(Messages.ErrorCodeProperty(), 0)
          : null;
      return new ErrorDescriptor(kind, attributes, limit, bag.GetString(Messages.ErrorMessageProperty()), bag.GetBag(Messages.ScriptDataContainer()), priority);
    }

    /// <summary>
    /// The lookup order matters. The kindsByType table wins, then a case-insensitive ScriptPrefix
    /// match maps to ScriptDefaultId, and any other type is returned unchanged as its own kind.
    /// </summary>
    public static string ResolveKind(string scriptType)
    {
      if (ErrorDescriptor.kindsByType.TryGetValue(scriptType, out string? kind))
      {
        return kind;
      }

      if (scriptType.StartsWith(Messages.ScriptPrefix(), StringComparison.OrdinalIgnoreCase))
      {
        return Messages.ScriptDefaultId();
      }

      return scriptType;
    }

    /// <summary>
    /// A null Kind matches everything, and an equal kind matches regardless of noPrompt. For
    /// example, Kind = ScriptDefaultId with a different candidate gives true when noPrompt is false
    /// and false when it is true. ScriptNoPromptId is the mirror case.
    /// </summary>
    public bool Matches(string? candidate, bool noPrompt)
    {
      if (this.Kind == null)
      {
        return true;
      }

      if (string.Equals(this.Kind, candidate, StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }

      if (string.Equals(this.Kind, Messages.ScriptDefaultId(), StringComparison.OrdinalIgnoreCase))
      {
        return !noPrompt;
      }

      if (string.Equals(this.Kind, Messages.ScriptNoPromptId(), StringComparison.OrdinalIgnoreCase))
      {
        return noPrompt;
      }

      return false;
    }

    /// <summary>
    /// Keys compare case-insensitively. Types missing here get no ScriptMode from FromAttributes.
    /// </summary>
    private static readonly Dictionary<string, string> modesByType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
      { Messages.ModeChangePassword(), Messages.ScriptModeStandard() },
      { Messages.ModeNoPromptChangePassword(), Messages.ScriptModeAlternate() },
      { Messages.ModeResetPassword(), Messages.ScriptModeReset() },
      { Messages.ModeNoPromptResetPassword(), Messages.ScriptModeStandard() },
      { Messages.ModeResumeChoix(), Messages.ScriptModeAlternate() },
      { Messages.ModeNoPromptResumeChoix(), Messages.ScriptModeStandard() },
      { Messages.ModeResumePossibilites(), Messages.ScriptModeStandard() },
      { Messages.ModeNoPromptResumePossibilites(), Messages.ScriptModeStandard() }
    };

    /// <summary>
    /// Several script types share one kind here, so ResolveKind is many-to-one. Case-insensitive
    /// keys let type strings match whatever their casing.
    /// </summary>
    private static readonly Dictionary<string, string> kindsByType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
      { Messages.ModeChangePassword(), Messages.ScriptChangePasswordId() },
      { Messages.ModeNoPromptChangePassword(), Messages.ScriptChangePasswordId() },
      { Messages.ModeResetPassword(), Messages.ScriptChangePasswordId() },
      { Messages.ModeNoPromptResetPassword(), Messages.ScriptChangePasswordNoPromptId() },
      { Messages.ModeResumeChoix(), Messages.ScriptChangePasswordNoPromptId() },
      { Messages.ModePossibilities(), Messages.ScriptChangePasswordNoPromptId() },
      { Messages.ModeScriptSearch(), Messages.ScriptChangePasswordNoPromptId() },
      { Messages.ModeVerification(), Messages.ScriptChangePasswordNoPromptId() },
      { Messages.ModeNoPromptVerification(), Messages.ScriptChangePasswordNoPromptId() },
      { Messages.ModeNoPromptResumeChoix(), Messages.ScriptChangePasswordNoPromptId() },
      { Messages.ModeResumePossibilites(), Messages.ScriptChangePasswordNoPromptId() },
      { Messages.ModeListing(), Messages.ScriptListingId() },
      { Messages.ModeExport(), Messages.ScriptExportId() },
      { Messages.ModeAudit(), Messages.ScriptAuditId() },
      { Messages.ModeNoPromptResumePossibilites(), Messages.ScriptSummaryId() },
      { Messages.ModeSummary(), Messages.ScriptSummaryId() }
    };

    internal static readonly string[] knownKinds = new[]
    {
      Messages.ErrorNameNotFound(),
      Messages.ErrorCannotFindUser(),
      Messages.ErrorUsernameUnknown(),
      Messages.ErrorUserUnknown(),
      Messages.ErrorIdentifierUnknown()
    };
  }

  public static class ProfileMerger
  {
    public static void Merge(Client client)
    {
      // With fewer than two host nodes there is nothing to reconcile, so no binding is rewritten
      // or stamped.
      if (client.GetHostNodes().Count < 2)
      {
        return;
      }

      // latest holds the winning binding per name, compared case-insensitively. order records each
      // name the first time it is seen across hosts, and the rebuilt indexes follow that order.
      Dictionary<string, Binding> latest = new Dictionary<string, Binding>(StringComparer.OrdinalIgnoreCase);
      List<string> order = new List<string>();
      foreach (DataBag host in client.GetHostNodes())
      {
        // A host without a domain uses Messages.Default(). The second loop uses the same fallback,
        // so both loops address the same index.
        ItemIndex index = client.GetBinding(host.GetString(Messages.Domain()) ?? Messages.Default());
        foreach (string name in index.InsertionOrder)
        {
          Binding candidate = index.ItemsById[name];
          if (!latest.TryGetValue(name, out Binding? current))
          {
            latest[name] = candidate;
            order.Add(name);
            continue;
          }

          // Only a strictly higher version replaces the current one. If host A and host B both
          // hold version 3, A's binding stays. If B holds version 5, B's wins.
          if (candidate.Version > current.Version)
          {
            latest[name] = candidate;
          }
        }
      }

      // The stamp is formatted once, so every copy written in this merge carries the same value.
      string stamp = Client.FormatTimestamp(client.GetTimestamp());
      foreach (DataBag host in client.GetHostNodes())
      {
        string domain = host.GetString(Messages.Domain()) ?? Messages.Default();
        ItemIndex existing = client.GetBinding(domain);
        ItemIndex merged = new ItemIndex();
        foreach (string name in order)
        {
          Binding newest = latest[name];
          // A domain keeps its own binding when its version equals the winner's, and such entries
          // are not stamped. Every other name gets a clone of the winner with ErrorReason set to
          // the stamp. This includes names the domain lacked.
          if (existing.ItemsById.TryGetValue(name, out Binding? own) && own.Version == newest.Version)
          {
            merged.Register(own);
            continue;
          }

          Binding copy = newest.Clone();
          copy.Attributes[Messages.ErrorReason()] = stamp;
          merged.Register(copy);
        }

        // Each domain's index is replaced by one that holds every name in order, so all domains
        // end with the same set of names.
        client.SetBinding(domain, merged);
      }
    }
  }
}

namespace ActiveDirectorySync
{
  public sealed class ConnectionHandle : Reporting.IDirectoryClientFactory
  {
    private readonly string userName;
    private readonly FileSystem fileSystem;
    private readonly ProgressReporter reporter;
    private Reporting.Client client;
    private int reconnectCount;

    public ConnectionHandle(string userName, FileSystem fileSystem, ProgressReporter reporter)
    {
      // Each null argument throws, with a Messages value as the parameter name.
      this.userName = userName ?? throw new ArgumentNullException(Messages.Username());
      this.fileSystem = fileSystem ?? throw new ArgumentNullException(Messages.Settings());
      this.reporter = reporter ?? throw new ArgumentNullException(Messages.Credential());
      // The client is opened at construction, so GetActiveConnection has a client from the start.
      this.client = this.CreateClient();
    }

    public Reporting.Client GetActiveConnection() => this.client;

    internal int GetReconnectCount() => this.reconnectCount;

    private void SetReconnectCount(int count) => this.reconnectCount = count;

    private Reporting.Client CreateClient()
    {
      Reporting.Client created = Reporting.Client.Open(this.userName, this.fileSystem, true);
      created.SetLogSink(this.reporter);
      return created;
    }

    /// <summary>
    /// The client is swapped first and the count raised after. LazyConnection compares this count
    /// to its own generation, so a new client without the increment would leave cached builders in
    /// use.
    /// </summary>
    public void Reconnect()
    {
      this.client = this.CreateClient();
      int count = this.GetReconnectCount();
      this.SetReconnectCount(count + 1);
    }

    public IDirectoryClient Search(string name, bool flag) => new Directory2.LazyConnection(this, name);

    /// <summary>
    /// Puts Messages.LdapUserFilter() in front of the name before it reaches the lazy wrapper.
    /// </summary>
    public IDirectoryClient SearchScoped(string name, bool flag) => new Directory2.LazyConnection(this, Messages.LdapUserFilter() + name);

    /// <summary>
    /// Passes the CurrentClient method itself rather than its result, so the provider can reach
    /// whichever client is current when it calls it.
    /// </summary>
    public ConnectionProvider CreateLookup(string name) => new ConnectionProvider(this.CurrentClient, name);

    private Reporting.Client CurrentClient() => this.client;
  }
}

namespace Directory2
{
  internal sealed class LazyConnection : ActiveDirectorySync.IDirectoryClient, Core.IConnectionInfo, IDisposable
  {
    private readonly ActiveDirectorySync.ConnectionHandle owner;
    private readonly string distinguishedName;
    private DirectoryConnection? connection;
    /// <summary>
    /// Starts at -1, which the reconnect count never equals, since that count starts at 0 and only
    /// rises. The first call therefore always builds.
    /// </summary>
    private int generation = -1;

    public LazyConnection(ActiveDirectorySync.ConnectionHandle owner, string distinguishedName)
    {
      this.owner = owner;
      this.distinguishedName = distinguishedName;
    }

    /// <summary>
    /// Rebuilds when nothing is cached or the owner has reconnected since the last build. For
    /// example, after two Reconnects the count is 2. A generation of 1 triggers a rebuild from the
    /// new client, and the generation becomes 2.
    /// </summary>
    private DirectoryConnection CurrentConnection()
    {
      if (this.connection == null || this.generation != this.owner.GetReconnectCount())
      {
        this.connection = this.owner.GetActiveConnection().CreateBuilder(this.distinguishedName);
        this.generation = this.owner.GetReconnectCount();
      }
      return this.connection;
    }

    public string ConnectionUri => this.distinguishedName;

    public bool IsReadOnly => false;

    /// <summary>
    /// Every directory operation below goes through CurrentConnection, so each call runs against
    /// the builder of the latest client.
    /// </summary>
    public global::Directory.DirectoryServerInfo OpenSession() => this.CurrentConnection().OpenSession();

    public IReadOnlyList<global::Directory.SearchEntry> SearchEntries(Reporting.ChannelRequest request) => this.CurrentConnection().SearchEntries(request);

    public global::Directory.SearchEntry? FindByGuid(Guid guid, params string[] attributs) => this.CurrentConnection().FindByGuid(guid, attributs);

    public global::Directory.SearchEntry? FindByDn(string name, params string[] attributs) => this.CurrentConnection().FindByDn(name, attributs);

    public string AddEntry(string name, IReadOnlyList<global::Directory.FormattedMessage> changes) => this.CurrentConnection().AddEntry(name, changes);

    public void ModifyEntry(string name, IReadOnlyList<global::Directory.DiagnosticMessage> changes, bool replace = false) => this.CurrentConnection().ModifyEntry(name, changes, replace);

    public string MoveEntry(string name, string target, string? nouveauRdn) => this.CurrentConnection().MoveEntry(name, target, nouveauRdn);

    public string RenameEntry(string name, string target) => this.CurrentConnection().RenameEntry(name, target);

    public void DeleteEntry(string name, bool recursive = false) => this.CurrentConnection().DeleteEntry(name, recursive);

    public void SetPassword(string name, char[] password) => this.CurrentConnection().SetPassword(name, password);

    public bool IsDaclProtected(Guid guid) => this.CurrentConnection().IsDaclProtected(guid);

    public void SetDaclProtected(Guid guid, bool value) => this.CurrentConnection().SetDaclProtected(guid, value);

    public void Dispose()
    {
    }
  }
}
