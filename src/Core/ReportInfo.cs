/*
 * Parses line-based JSON report files and rebuilds participant lookups, and supplies the
 * byte-level line splitting and file locking the loaders rely on. ReportInfo.Parse folds each
 * report line into a per-name status map plus error, warning, label and note state, while
 * IsComplete looks only at the file's tail. EntryIndex keeps insertion order beside a keyed map
 * and is built either from an ExecutionRecord or by layering dossier groups, notes and submission
 * references. TextBytes decodes only newline-terminated content, so partly written lines are never
 * parsed. RunContext bundles a run's settings, FileLock holds an exclusively created file until
 * disposed, and Gateway forwards to one FileInstaller in CurrentUser mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Access;
using App.Accounts;
using App.Columns;
using App.Commands;
using Core;
using Models;
using Reporting2;
using Document = Models.Document;
using Dossier = Models.Dossier;

namespace Core
{
  /// <summary>
  /// Mutable result of Parse; only Parse sets its flags, label and note.
  /// </summary>
  internal sealed class ReportInfo
  {
    /// <summary>
    /// Latest status per name. The names list records each name once, in first-seen order, so
    /// Names() and Codes() always cover the same set.
    /// </summary>
    private readonly Dictionary<string, EventKind> codes = new Dictionary<string, EventKind>(StringComparer.Ordinal);

    private readonly List<string> names = new List<string>();

    private bool hasErrors;

    private bool hasWarnings;

    /// <summary>
    /// Built once from a resource pattern; IsComplete tests the last complete tail line against it.
    /// </summary>
    private static readonly Regex CompleteLinePattern = new Regex(Resources.Messages.aEy(), RegexOptions.CultureInvariant);

    public Dictionary<string, EventKind> Codes()
    {
      return codes;
    }

    public List<string> Names()
    {
      return names;
    }

    public string? Label
    {
      get;
      private set;
    }

    public string? Note
    {
      get;
      private set;
    }

    public bool HasErrors()
    {
      return hasErrors;
    }

    private void SetHasErrors(bool value)
    {
      hasErrors = value;
    }

    public bool HasWarnings()
    {
      return hasWarnings;
    }

    private void SetHasWarnings(bool value)
    {
      hasWarnings = value;
    }

    public bool HasAny()
    {
      return this.HasErrors() || this.HasWarnings();
    }

    /// <summary>
    /// Lines that are not JSON objects, lack a name or carry an unknown status code are skipped.
    /// Each accepted line's non-empty label overwrites Label, so the last labelled line wins.
    /// </summary>
    public static ReportInfo Parse(byte[] content)
    {
      var info = new ReportInfo();
      foreach (var line in TextBytes.SplitLines(content))
      {
        DataBag entry;
        try
        {
          entry = Json.ParseObject(line.Trim());
        }
        catch (Exception)
        {
          continue;
        }
        var name = entry.GetString(Resources.Messages.adV()) ?? Resources.Messages.a();
        var status = EnumLabels.LabelsForO.FindCode(entry.GetString(Resources.Messages.Gd()));
        if (name.Length == 0 || status == null)
        {
          continue;
        }
        var label = entry.GetString(Resources.Messages.Zl());
        if (!string.IsNullOrEmpty(label))
        {
          info.Label = label;
        }
        var value = status.Value;
        // Lines named JV() are control lines: they set the error or warning flag, or set or clear
        // Note, and never enter Codes(); other statuses on them change nothing. Once set, a flag
        // stays set for the rest of the parse.
        if (name == Resources.Messages.JV())
        {
          if (value == EventKind.AccessOpened)
          {
            info.SetHasErrors(true);
          }
          else if (value == EventKind.SessionOpened)
          {
            info.SetHasWarnings(true);
          }
          else if (value == EventKind.ScriptStarted)
          {
            info.Note = entry.GetString(Resources.Messages.GH()) ?? Resources.Messages.a();
          }
          else if (value == EventKind.ScriptEnded)
          {
            info.Note = null;
          }
          continue;
        }
        // A repeated name keeps its first position in Names() but takes the newest status: lines
        // named a, b, a give Names a, b, with a's status taken from the third line.
        if (!info.Codes().ContainsKey(name))
        {
          info.Names().Add(name);
        }
        info.Codes()[name] = value;
      }
      return info;
    }

    /// <summary>
    /// Decodes at most the last 4096 bytes and judges only the last usable non-blank line; empty
    /// content is never complete.
    /// </summary>
    public static bool IsComplete(byte[] content)
    {
      var length = Math.Min(4096, content.Length);
      if (length == 0)
      {
        return false;
      }
      var lines = TextBytes.Utf8NoBom.GetString(content, content.Length - length, length).Split(new char[]{'\n'});
      for (var index = lines.Length - 1; index >= 0; index--)
      {
        var line = lines[index].Trim();
        if (line.Length == 0)
        {
          continue;
        }
        // The final split piece may be a line still missing its newline, so unless it ends with
        // aEY() it is passed over and the line before it is tested.
        if (index == lines.Length - 1 && !line.EndsWith(Resources.Messages.aEY(), StringComparison.Ordinal))
        {
          continue;
        }
        return CompleteLinePattern.IsMatch(line);
      }
      return false;
    }

    /// <summary>
    /// Because Codes() holds one status per name, this counts names whose latest status equals the
    /// given one.
    /// </summary>
    public int CountOf(EventKind status)
    {
      var count = 0;
      foreach (var value in this.Codes().Values)
      {
        if (value == status)
        {
          count++;
        }
      }
      return count;
    }

    /// <summary>
    /// Sums the names whose latest status is Failed or Rejected.
    /// </summary>
    public int CountFailures()
    {
      return this.CountOf(EventKind.Failed) + this.CountOf(EventKind.Rejected);
    }
  }

  /// <summary>
  /// Immutable bundle of run settings; the constructor's horloge and ecrireEtape become Clock and
  /// WriteStep, and omitted optional arguments default to AllUsers mode, null services and no dry
  /// run.
  /// </summary>
  public sealed class RunContext
  {
    private readonly RootSettings configuration;
    private readonly ProgressReporter clock;
    private readonly Action<string, Guid?> writeStep;
    private readonly string name;
    private readonly InstallMode mode;
    private readonly AppPaths options;
    private readonly FicheStore journal;
    private readonly IPasswordProtector output;
    private readonly Persister saver;
    private readonly SigningKey cache;
    private readonly Document policy;
    private readonly bool dryRun;
    public RootSettings Configuration
    {
      get
      {
        return configuration;
      }
    }
    public ProgressReporter Clock
    {
      get
      {
        return clock;
      }
    }
    public Action<string, Guid?> WriteStep
    {
      get
      {
        return writeStep;
      }
    }
    public string Name()
    {
      return name;
    }
    public InstallMode Mode()
    {
      return mode;
    }
    public AppPaths? Options()
    {
      return options;
    }
    public FicheStore? Journal()
    {
      return journal;
    }
    public IPasswordProtector? Output()
    {
      return output;
    }
    public Persister? Saver()
    {
      return saver;
    }
    public SigningKey? Cache()
    {
      return cache;
    }
    public Document? Policy()
    {
      return policy;
    }
    public bool DryRun()
    {
      return dryRun;
    }
    public RunContext(RootSettings configuration, ProgressReporter horloge, Action<string, Guid?> ecrireEtape, string name, InstallMode mode = InstallMode.AllUsers, AppPaths? options = null, FicheStore? journal = null, IPasswordProtector? output = null, Persister? saver = null, SigningKey? cache = null, Document? policy = null, bool dryRun = false)
    {
      this.configuration = configuration;
      clock = horloge;
      writeStep = ecrireEtape;
      this.name = name;
      this.mode = mode;
      this.options = options;
      this.journal = journal;
      this.output = output;
      this.saver = saver;
      this.cache = cache;
      this.policy = policy;
      this.dryRun = dryRun;
    }
  }

  /// <summary>
  /// Participant map that also remembers insertion order in keys, which Entries follows.
  /// </summary>
  internal sealed class EntryIndex
  {
    private readonly List<string> keys = new List<string>();

    private readonly Dictionary<string, Participant> entries = new Dictionary<string, Participant>(StringComparer.Ordinal);

    public void Add(string key, Participant participant)
    {
      // Replacing an existing key keeps its original position, so keys never holds duplicates.
      if (!entries.ContainsKey(key))
      {
        keys.Add(key);
      }
      this.entries[key] = participant;
    }

    public Participant? Find(string key)
    {
      Participant participant;
      if (!this.entries.TryGetValue(key, out participant))
      {
        return null;
      }
      return participant;
    }

    /// <summary>
    /// Builds a new list on every read, so callers cannot change the index through it.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, Participant>> Entries
    {
      get
      {
        var result = new List<KeyValuePair<string, Participant>>();
        foreach (var key in keys)
        {
          result.Add(new KeyValuePair<string, Participant>(key, entries[key]));
        }
        return result;
      }
    }
    public static string BuildKey(Guid id)
    {
      return Resources.Messages.qp() + id.ToString(Resources.Messages.aa(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Name keys are lower-cased with the invariant culture, so names differing only in case share
    /// one entry; a null name uses the a() fallback.
    /// </summary>
    public static string BuildNameKey(string? sam)
    {
      return Resources.Messages.qQ() + (sam ?? Resources.Messages.a()).ToLowerInvariant();
    }

    /// <summary>
    /// A null record gives an empty index; otherwise entries are added in meta.Groups order.
    /// </summary>
    public static EntryIndex FromMeta(ExecutionRecord? meta)
    {
      var index = new EntryIndex();
      if (meta == null)
      {
        return index;
      }
      foreach (var entry in meta.Groups)
      {
        index.Add(entry.Key, entry.Value);
      }
      return index;
    }

    /// <summary>
    /// Built in three passes whose order matters: dossier groups, then notes, which replace a group
    /// entry with the same id, then submission references. Attribute updates only touch ids already
    /// added by the first two passes.
    /// </summary>
    public static EntryIndex FromSource(Dossier dossier, Submission submission)
    {
      var index = new EntryIndex();
      foreach (var group in dossier.Lines())
      {
        var role = group.Role();
        // Groups whose role resolves to Unrecognized are left out.
        if (role.GetValueOrDefault() == GroupRole.Unrecognized)
        {
          continue;
        }
        index.Add(BuildKey(group.GroupId()), new Participant(group.Domain(), group.Label(), group.GroupName(), role.HasValue ? EnumLabels.GetLabel(role.Value) : null, group.Key));
      }
      foreach (var note in dossier.Notes())
      {
        index.Add(BuildKey(note.GroupId()), new Participant(note.Domain(), note.Label(), note.GroupName(), null, null));
      }
      foreach (var record in submission.References())
      {
        if (record.Domain() == ActionKind.CreateGroup)
        {
          var limit = record.Limit();
          var domain = limit.GetString(Resources.Messages.dX()) ?? Resources.Messages.a();
          // The third Participant value joins Oe(), the escaped domain, n() and the IM() value,
          // and the entry is keyed by the hs() name rather than by an id.
          var distinguishedName = Resources.Messages.Oe() + StringEscaper.EscapeDnValue(domain) + Resources.Messages.n() + limit.GetString(Resources.Messages.IM());
          index.Add(BuildNameKey(limit.GetString(Resources.Messages.hs())), new Participant(domain, limit.GetString(Resources.Messages.hs()) ?? Resources.Messages.a(), distinguishedName, limit.GetString(Resources.Messages.PL()), limit.GetString(Resources.Messages.SQ())));
          continue;
        }
        if (record.Domain() != ActionKind.UpdateAttribute)
        {
          continue;
        }
        // Updates without a key id, or for an id not yet indexed, are skipped.
        var groupId = record.Key?.Id();
        if (groupId == null)
        {
          continue;
        }
        var key = BuildKey(groupId.Value);
        var existing = index.Find(key);
        if (existing == null)
        {
          continue;
        }
        var value = record.End?.GetString(Resources.Messages.mG()) ?? Resources.Messages.a();
        // The value is split on colons into at most three parts, and parts 1 and 2 replace the
        // last two Participant values. For 'a:b:c:d' the parts are 'a', 'b', 'c:d', giving 'b' and
        // 'c:d'; with fewer parts the missing values become null.
        var parts = value.Length == 0 ? new string[0] : value.Split(new char[]{':'}, 3);
        index.Add(key, new Participant(existing.First(), existing.Second(), existing.Third(), (parts.Length < 2 ? null : parts[1]), (parts.Length < 3 ? null : parts[2])));
      }
      return index;
    }
  }

  internal static class TextBytes
  {
    public static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

    public static readonly byte[] Utf8Preamble = new byte[]{239, 187, 191};

    /// <summary>
    /// Decodes everything up to and including the last LF byte and drops any unterminated tail; a
    /// leading preamble matching Utf8Preamble is skipped. With no LF at all it returns the a()
    /// fallback.
    /// </summary>
    public static string DecodeLastLine(byte[] content)
    {
      var lastNewline = -1;
      for (var index = content.Length - 1; index >= 0; index--)
      {
        if (content[index] != 10)
        {
          continue;
        }
        lastNewline = index;
        break;
      }
      if (lastNewline < 0)
      {
        return Resources.Messages.a();
      }
      // The preamble is skipped only when it lies before the last newline, so start never passes
      // lastNewline + 1.
      var start = lastNewline >= 2 && content.Length >= 3 && content[0] == 239 && content[1] == 187 && content[2] == 191 ? 3 : 0;
      return Utf8NoBom.GetString(content, start, lastNewline + 1 - start);
    }

    public static List<string> SplitLines(byte[] content)
    {
      var lines = new List<string>();
      // Splitting on LF leaves an empty piece after the final newline; that piece and any blank or
      // CR-only line are dropped.
      var parts = DecodeLastLine(content).Split(new char[]{'\n'});
      foreach (var part in parts)
      {
        var line = part.TrimEnd(new char[]{'\r'});
        if (line.Trim().Length > 0)
        {
          lines.Add(line);
        }
      }
      return lines;
    }

    /// <summary>
    /// Empty content counts as not lacking a newline; otherwise only a final LF byte does.
    /// </summary>
    public static bool EndsWithoutNewline(byte[] content)
    {
      if (content.Length != 0)
      {
        return content[content.Length - 1] != 10;
      }
      return false;
    }
  }

  public sealed class FileLock : IDisposable
  {
    /// <summary>
    /// Set until Dispose clears it; IsHeld reports whether it is still set.
    /// </summary>
    private IDisposable? handle;
    private readonly string path;
    public string Path()
    {
      return path;
    }
    private FileLock(IDisposable handle, string path)
    {
      this.handle = handle;
      this.path = path;
    }

    /// <summary>Acquiert le verrou ou echoue si deja pris.</summary>
    public static FileLock Acquire(FileSystem fileSystem, string path, string owner, ProgressReporter clock)
    {
      // The lock file holds the owner, the formatted current time and two resource separators. An
      // IO error and denied access both become a ServiceException with status 409, so an existing
      // lock and a permission problem look the same to callers.
      var content = TextBytes.Utf8NoBom.GetBytes(owner + Resources.Messages.EF() + DateTimeFormatting.Format(clock.CurrentTime(), true) + Resources.Messages.HL());
      try
      {
        return new FileLock(fileSystem.CreateExclusive(path, content), path);
      }
      catch (IOException)
      {
        throw new ServiceException(Resources.Messages.hN(), Messages.ErrorRenamingCode(), 409, null);
      }
      catch (UnauthorizedAccessException)
      {
        throw new ServiceException(Resources.Messages.hN(), Messages.ErrorRenamingCode(), 409, null);
      }
    }
    public bool IsHeld()
    {
      return !(handle == null);
    }
    public void Dispose()
    {
      // Dispose can be called more than once: the handle is cleared after its first release.
      var current = handle;
      current?.Dispose();
      handle = null;
    }
  }
}

namespace Reporting2
{
  /// <summary>
  /// Wraps one FileInstaller that always runs in CurrentUser mode; GrantOwner and
  /// CreateFromTemplate pass their arguments straight to Install and Rename.
  /// </summary>
  public sealed class Gateway : RuntimeSource
  {
    private readonly FileInstaller installer;

    public Gateway(FileSystem fileSystem, IResoluteurGroupes manifestStore, ProgressReporter clock, bool allowOverwrite)
    {
      // All three dependencies are checked up front, while allowOverwrite is passed through
      // unchanged.
      if (fileSystem == null)
      {
        throw new ArgumentNullException(Resources.Messages.acZ());
      }
      if (manifestStore == null)
      {
        throw new ArgumentNullException(Resources.Messages.mv());
      }
      if (clock == null)
      {
        throw new ArgumentNullException(Resources.Messages.ox());
      }
      installer = new FileInstaller(fileSystem, manifestStore, clock, InstallMode.CurrentUser, allowOverwrite);
    }

    public InstallResult GrantOwner(string path, string sid, string domain)
    {
      return installer.Install(path, sid, domain);
    }

    public RenameResult CreateFromTemplate(string path, string template)
    {
      return installer.Rename(path, template);
    }
  }
}
