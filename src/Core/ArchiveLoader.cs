/*
 * Reads profile-record state files and report files from disk and turns them into report bags,
 * recent-pause lists and the latest unfinished activity. LoadEntries is the shared reader:
 * BuildReport and ListRecent both call it on state files found through StateFiles, then tally
 * records by their Part16 kind and Part07 action. Persister opens a fresh DocumentStore on each
 * call, so every load or write rereads the folder. LatestFinder scans report files, uses
 * ReportInfo to skip completed or flagged ones, and keeps the one with the latest label time. The
 * two Reporting2 sections are small immutable values that write themselves as JSON objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Access;
using App.Columns;
using App.Commands;
using Core;
using Models;
using Reporting2;

namespace Core
{
  public static class ArchiveLoader
  {
    /// <summary>
    /// Returns an empty map when the file is absent, so callers never get null. Accepted lines are
    /// keyed by Part06 with ordinal comparison, and a later line with the same key replaces an
    /// earlier one: two accepted lines whose Part06 is both 'k' leave only the second.
    /// </summary>
    public static IReadOnlyDictionary<string, ProfileRecord> LoadEntries(FileSystem fileSystem, string path)
    {
      var records = new Dictionary<string, ProfileRecord>(StringComparer.Ordinal);
      if (!fileSystem.FileExists(path))
      {
        return records;
      }
      // SplitLines keeps only newline-terminated, non-blank lines, so a trailing line that has no
      // newline yet is not read.
      foreach (var line in TextBytes.SplitLines(fileSystem.ReadAllBytes(path)))
      {
        // Lines starting with the aET() prefix are skipped before any parsing.
        if (line.StartsWith(Resources.Messages.aET(), StringComparison.Ordinal))
        {
          continue;
        }
        var record = ProfileRecord.FromLine(line);
        // Lines FromLine cannot parse (null) and records whose Part08 differs from GF() are
        // dropped.
        if (record == null || !string.Equals(record.Part08, Resources.Messages.GF(), StringComparison.Ordinal))
        {
          continue;
        }
        records[record.Part06] = record;
      }
      return records;
    }

    /// <summary>
    /// Same as the four-argument overload with no journal store, which makes that overload build
    /// its own FicheStore.
    /// </summary>
    public static DataBag BuildReport(string name, AppPaths paths, FileSystem fileSystem)
    {
      return BuildReport(name, paths, fileSystem, null);
    }

    public static DataBag BuildReport(string name, AppPaths paths, FileSystem fileSystem, FicheStore journalFiches)
    {
      // An invalid name and a valid name with no state file raise the same ServiceException, so
      // the exception alone does not tell the two cases apart.
      if (!StateFiles.IsStateFileName(name))
      {
        throw new ServiceException(Resources.Messages.hS(), Messages.ErrorRenamingDetail(), 200, null);
      }
      var path = StateFiles.FindLatestStateFile(paths, fileSystem, name) ?? throw new ServiceException(Resources.Messages.hS(), Messages.ErrorRenamingDetail(), 200, null);
      var records = LoadEntries(fileSystem, path);
      var firstKindCount = 0;
      var secondKindCount = 0;
      var thirdKindCount = 0;
      var fourthKindCount = 0;
      var fifthKindCount = 0;
      var otherCount = 0;
      var detailCount = 0;
      var extraCount = 0;
      var details = new List<object>();
      // Records are visited in the order CollectionHelpers.SortStrings gives their keys, which
      // also fixes the order of the details list.
      foreach (var key in CollectionHelpers.SortStrings(records.Keys))
      {
        var record = records[key];
        var kind = record.Part16;
        // Records of kind Ec are counted by their Part07 action; null actions and actions matching
        // none of the five branches are counted nowhere. The second bucket covers three actions,
        // so one aEU() record plus one Iz() record give secondKindCount 2.
        if (kind == Resources.Messages.Ec())
        {
          var action = record.Part07;
          if (action == null)
          {
            continue;
          }
          if (action == Resources.Messages.aEO())
          {
            firstKindCount++;
          }
          else if (action == Resources.Messages.aEU() || action == Resources.Messages.aEt() || action == Resources.Messages.Iz())
          {
            secondKindCount++;
          }
          else if (action == Resources.Messages.iC())
          {
            thirdKindCount++;
          }
          else if (action == Resources.Messages.iA())
          {
            fourthKindCount++;
          }
          else if (action == Resources.Messages.ic())
          {
            fifthKindCount++;
          }
          continue;
        }
        // Kinds ED and Ed only add to a count; any kind other than the four tested here is
        // ignored.
        if (kind == Resources.Messages.ED())
        {
          otherCount++;
          continue;
        }
        if (kind == Resources.Messages.Ed())
        {
          extraCount++;
          continue;
        }
        // Only kind EE produces a detail bag, copying six record parts, so detailCount always
        // equals details.Count.
        if (kind == Resources.Messages.EE())
        {
          detailCount++;
          var detail = new DataBag();
          detail[Resources.Messages.adV()] = record.Part06;
          detail[Resources.Messages.dw()] = record.Part07;
          detail[Resources.Messages.dv()] = record.Part09;
          detail[Resources.Messages.dW()] = record.Part10;
          detail[Resources.Messages.dU()] = record.Part17;
          detail[Resources.Messages.du()] = record.Part18;
          details.Add(detail);
        }
      }
      // The summary stores detailCount under JJ(), the same key the outer report uses for the
      // details list itself.
      var summary = new DataBag();
      summary[Resources.Messages.aEu()] = firstKindCount;
      summary[Resources.Messages.aEV()] = secondKindCount;
      summary[Resources.Messages.aEv()] = thirdKindCount;
      summary[Resources.Messages.aEW()] = fourthKindCount;
      summary[Resources.Messages.aEw()] = fifthKindCount;
      summary[Resources.Messages.aEX()] = otherCount;
      summary[Resources.Messages.JJ()] = detailCount;
      summary[Resources.Messages.jP()] = extraCount;
      // The journal section is matched by the state file name without its extension and defaults
      // to an empty label list and a zero count when no summary matches.
      var fileName = Path.GetFileNameWithoutExtension(path);
      var journal = new DataBag();
      journal[Resources.Messages.fh()] = fileName;
      journal[Resources.Messages.fl()] = new List<object>();
      journal[Resources.Messages.fi()] = 0;
      // Without a supplied store, a FicheStore over the same paths with FixedClock is built. If
      // several summaries share the title, the last one's labels and count win.
      foreach (var section in (journalFiches ?? new FicheStore(paths, fileSystem, new CharArrayConverter(), new FixedClock(), false, null)).ListSummaries())
      {
        if (!string.Equals(section.Title(), fileName, StringComparison.Ordinal))
        {
          continue;
        }
        var labels = new List<object>();
        foreach (var label in section.Labels())
        {
          labels.Add(label);
        }
        journal[Resources.Messages.fl()] = labels;
        journal[Resources.Messages.fi()] = section.Count();
      }
      var report = new DataBag();
      report[Resources.Messages.aEx()] = summary;
      report[Resources.Messages.JJ()] = details;
      report[Resources.Messages.fD()] = path;
      report[Resources.Messages.PT()] = journal;
      return report;
    }

    /// <summary>
    /// Reads matching state files from the last sorted name backwards until limit entries are
    /// collected; a limit of zero or less becomes 10.
    /// </summary>
    public static IReadOnlyList<PauseRecord> ListRecent(AppPaths paths, FileSystem fileSystem, int limit)
    {
      if (limit <= 0)
      {
        limit = 10;
      }
      var result = new List<PauseRecord>();
      // An unset or missing config directory yields an empty list rather than an error.
      if (string.IsNullOrEmpty(paths.ConfigDirectory) || !fileSystem.DirectoryExists(paths.ConfigDirectory))
      {
        return result;
      }
      var names = new List<string>();
      var fullPaths = new Dictionary<string, string>(StringComparer.Ordinal);
      // Only names matching StateFiles.StateFileSuffixPattern are kept; fullPaths maps each name
      // back to the path GetFiles returned.
      foreach (var file in fileSystem.GetFiles(paths.ConfigDirectory, Resources.Messages.JX()))
      {
        var fileName = Path.GetFileName(file);
        if (!StateFiles.StateFileSuffixPattern.IsMatch(fileName))
        {
          continue;
        }
        names.Add(fileName);
        fullPaths[fileName] = file;
      }
      var sorted = CollectionHelpers.SortStrings(names);
      // The loop stops once result holds limit entries. A file whose date group fails to parse is
      // still read but adds nothing, so it does not use up the limit.
      for (var index = sorted.Length - 1; index >= 0 && result.Count < limit; index--)
      {
        var match = StateFiles.StateFileSuffixPattern.Match(sorted[index]);
        var count = 0;
        foreach (var record in LoadEntries(fileSystem, fullPaths[sorted[index]]).Values)
        {
          // Counts the same records BuildReport adds to thirdKindCount: kind Ec with action iC().
          if (!string.Equals(record.Part07, Resources.Messages.iC(), StringComparison.Ordinal) || !string.Equals(record.Part16, Resources.Messages.Ec(), StringComparison.Ordinal))
          {
            continue;
          }
          count++;
        }
        // Group 1 of the suffix match supplies the date and group 3 the first PauseRecord value.
        var date = CalendarDate.TryParse(match.Groups[1].Value);
        if (date != null)
        {
          result.Add(new PauseRecord(match.Groups[3].Value, date.Value, count));
        }
      }
      return result;
    }

    /// <summary>
    /// Constant ProgressReporter used only for the default FicheStore in BuildReport, so that store
    /// sees the same time on every call.
    /// </summary>
    private sealed class FixedClock : ProgressReporter
    {
      public DateTimeOffset CurrentTime()
      {
        return new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
      }

      public CalendarDate CurrentDate()
      {
        return new CalendarDate(2000, 1, 1);
      }
    }
  }

  /// <summary>
  /// Reads and writes references in one folder through DocumentStore; nothing is cached between
  /// calls.
  /// </summary>
  public sealed class Persister
  {
    public const int RetryLimit = 2;

    private readonly FileSystem fileSystem;

    private readonly ProgressReporter clock;

    private readonly string folder;

    public Persister(FileSystem fileSystem, string folder, ProgressReporter clock)
    {
      this.fileSystem = fileSystem;
      this.folder = folder;
      this.clock = clock;
    }

    public ReferenceList LoadState()
    {
      return new DocumentStore(fileSystem, Folder(), clock).Refresh();
    }

    public void Write(string name, string value, ReferenceTarget kind)
    {
      // A null or empty name returns before the store is even opened.
      if (string.IsNullOrEmpty(name))
      {
        return;
      }
      // The store is refreshed before the duplicate check and the Upsert, so both work on the
      // current folder content, and Save follows Upsert so the upserted entry is written back.
      var store = new DocumentStore(fileSystem, Folder(), clock);
      var document = store.Refresh();
      // For Locked writes the name is normalized with ViewMode.Table, and the write is skipped
      // when any existing Locked reference already has that value; other kinds always reach
      // Upsert.
      if (kind == ReferenceTarget.Locked)
      {
        var normalized = TextNormalizer.NormalizeWithMode(name, ViewMode.Table);
        foreach (var reference in document.Items())
        {
          if (reference.Target() == ReferenceTarget.Locked && string.Equals(reference.Value(), normalized, StringComparison.Ordinal))
          {
            return;
          }
        }
      }
      store.Upsert(name, value, kind);
      store.Save();
    }

    /// <summary>
    /// Locked references always count as recent. Others are recent while Owner() plus two years is
    /// still after today; an Owner() exactly two years before today gives equal values and so
    /// false.
    /// </summary>
    public static bool IsRecent(Reference reference, CalendarDate today)
    {
      if (reference.Target() != ReferenceTarget.Locked)
      {
        return reference.Owner().ToDateTime().AddYears(2) > today.ToDateTime();
      }
      return true;
    }

    public string Folder()
    {
      return folder;
    }
  }

  public static class LatestFinder
  {
    public static ActivityRecord? FindLatest(AppPaths paths, FileSystem fileSystem, ProgressReporter clock)
    {
      // Returns null when the directory at paths.PrimaryFile is unset or absent.
      if (string.IsNullOrEmpty(paths.PrimaryFile) || !fileSystem.DirectoryExists(paths.PrimaryFile))
      {
        return null;
      }
      ActivityRecord? latest = null;
      var latestTime = DateTimeOffset.MinValue;
      foreach (var file in fileSystem.GetFiles(paths.PrimaryFile, Resources.Messages.KB()))
      {
        var fileName = Path.GetFileName(file);
        // A file must end with Kb(), and the name before that suffix must be a valid state-file
        // name that has a journal file.
        if (!fileName.EndsWith(Resources.Messages.Kb(), StringComparison.Ordinal))
        {
          continue;
        }
        var name = fileName.Substring(0, fileName.Length - Resources.Messages.Kb().Length);
        if (!StateFiles.IsStateFileName(name))
        {
          continue;
        }
        var journalPath = StateFiles.BuildJournalPath(paths, name);
        if (!fileSystem.FileExists(journalPath))
        {
          continue;
        }
        var content = fileSystem.ReadAllBytes(file);
        // Reports whose tail already holds a completion line, and reports with errors or warnings,
        // are skipped.
        if (ReportInfo.IsComplete(content))
        {
          continue;
        }
        var info = ReportInfo.Parse(content);
        if (info.HasAny())
        {
          continue;
        }
        // An unparsable label counts as DateTimeOffset.MinValue. A file replaces the current
        // choice only if strictly later, so on ties the file GetFiles returned first wins, and a
        // MinValue file is kept only when nothing was chosen yet.
        var time = DateTimeFormatting.TryParseDateTimeOffset(info.Label) ?? DateTimeOffset.MinValue;
        if (latest != null && time <= latestTime)
        {
          continue;
        }
        // A journal without a readable count drops this candidate and leaves the earlier choice
        // and latestTime unchanged.
        var count = ResumeState.ReadFileSummary(fileSystem, journalPath).Item1;
        if (count == null)
        {
          continue;
        }
        var state = ResumeState.BuildState(paths, fileSystem, clock, name, info, true);
        // The update time comes from the state's LastUpdate when it parses, otherwise from the
        // report file's last write time.
        var updated = DateTimeFormatting.TryParseDateTimeOffset(state.LastUpdate()) ?? fileSystem.GetLastWriteTime(file);
        latest = new ActivityRecord(name, info.CountOf(EventKind.Pending), count.Value, updated, state.IsFresh(), state.ResumePath());
        latestTime = time;
      }
      return latest;
    }
  }
}

namespace Reporting2
{
  public sealed class FlagCountSection : Serializable2
  {
    private readonly bool flag;

    private readonly int count;

    public FlagCountSection(bool flag, int count)
    {
      this.flag = flag;
      this.count = count;
    }

    public void Write(JsonWriter writer, bool omitSensitive)
    {
      // Writes the flag, then the count, under fixed names; EndContainer closes the object opened
      // by BeginObject.
      writer.BeginObject();
      writer.WriteName(Resources.Messages.io()).Write(Flag());
      writer.WriteName(Resources.Messages.Gf()).Write(Count());
      writer.EndContainer();
    }

    public bool Flag()
    {
      return flag;
    }

    public int Count()
    {
      return count;
    }
  }

  public sealed class IntPairSection : Serializable2
  {
    private readonly int first;
    private readonly int second;

    public IntPairSection(int first, int second)
    {
      this.first = first;
      this.second = second;
    }

    public void Write(JsonWriter writer, bool omitSensitive)
    {
      // Same layout as FlagCountSection: the first value, then the second, inside one object.
      writer.BeginObject();
      writer.WriteName(Resources.Messages.@in()).Write(First());
      writer.WriteName(Resources.Messages.iO()).Write(Second());
      writer.EndContainer();
    }

    public int First()
    {
      return first;
    }

    public int Second()
    {
      return second;
    }
  }
}
