using System;
using System.Collections.Generic;
using Access;
using App.Commands;
using Models;

namespace Core
{
    /// <summary>
    /// State of one run of a plan: the plan and its records, each record's last event, the
    /// counters the pause rules read, the run's files and writers. SessionManager owns it.
    /// </summary>
    internal sealed class ProgressTracker
    {
        private readonly App.Accounts.Submission source;
        private readonly Dictionary<string, App.Accounts.Dossier> itemsByKey = new Dictionary<string, App.Accounts.Dossier>(StringComparer.Ordinal);
        private readonly Dictionary<string, EventKind> statusByKey = new Dictionary<string, EventKind>(StringComparer.Ordinal);
        private readonly ProgramContext encoder;
        private int cursor;
        private int waiting;
        private int processed;
        private int remaining;
        private string status = Resources.Messages.a();
        private bool paused;
        private bool ready;
        private bool closed;
        private string primaryLabel = Resources.Messages.a();
        private string secondaryLabel = Resources.Messages.a();
        private string tertiaryLabel = Resources.Messages.a();
        private DateTimeOffset startedAt;
        private DateTimeOffset lastSeen;
        private string currentName = Resources.Messages.a();
        private string currentTitle = Resources.Messages.a();
        private string currentNote = Resources.Messages.a();
        private string currentTag = Resources.Messages.a();
        private string currentCode = Resources.Messages.a();
        private string currentLabel = Resources.Messages.a();
        private EntryIndex cursorState = new EntryIndex();

        public ProgressTracker(App.Accounts.Submission submission)
        {
            source = submission;
            // The records name their dossiers by identifier (Record.Roles).
            foreach (App.Accounts.Dossier dossier in submission.Links())
                itemsByKey[dossier.Identifier] = dossier;
            encoder = new ProgramContext(submission);
        }

        public App.Accounts.Submission GetSource() => source;

        public string GetSourceName() => source.Reference();

        public IReadOnlyList<App.Accounts.Record> GetEntries() => source.References();

        public int GetTotal() => source.References().Count;

        public IReadOnlyDictionary<string, App.Accounts.Dossier> GetItemsByKey() => itemsByKey;

        public ProgramContext GetEncoder() => encoder;

        public void TrackStatus(string name, EventKind kind) => statusByKey[name] = kind;

        public Dictionary<string, EventKind> GetStatusByKey() => statusByKey;

        /// <summary>The four outcomes of a record: changed, unchanged, failed, refused.</summary>
        public static bool IsTerminal(EventKind kind) => kind == EventKind.B || kind == EventKind.b || kind == EventKind.Failed || kind == EventKind.Rejected;

        /// <summary>
        /// The first record, from the cursor on and in plan order, that has no outcome yet; null
        /// when there is none. The cursor stays on the record returned.
        /// </summary>
        public App.Accounts.Record FindNextPending()
        {
            IReadOnlyList<App.Accounts.Record> entries = source.References();
            for (; cursor < entries.Count; cursor++)
            {
                if (!statusByKey.TryGetValue(entries[cursor].Name(), out EventKind kind) || !IsTerminal(kind))
                    return entries[cursor];
            }
            return null;
        }

        public void SetCursor(int value) => cursor = value;

        private int Count(EventKind kind)
        {
            int count = 0;
            foreach (EventKind value in statusByKey.Values)
            {
                if (value == kind)
                    count++;
            }
            return count;
        }

        /// <summary>Records changed.</summary>
        public int GetSkipped() => Count(EventKind.B);

        public int GetFailed() => Count(EventKind.Failed);

        /// <summary>Records refused.</summary>
        public int GetPending() => Count(EventKind.Rejected);

        /// <summary>Records left unchanged.</summary>
        public int GetRetries() => Count(EventKind.b);

        /// <summary>Records with an outcome.</summary>
        public int GetCompleted() => GetSkipped() + GetFailed() + GetPending() + GetRetries();

        /// <summary>Records started and left without an outcome: their effect is uncertain.</summary>
        public int CountDone() => Count(EventKind.Pending) + Count(EventKind.a);

        /// <summary>Attempts since the run started or resumed.</summary>
        public int GetWaiting() => waiting;

        public void SetWaiting(int value) => waiting = value;

        /// <summary>Failures in a row.</summary>
        public int GetProcessed() => processed;

        public void SetProcessed(int value) => processed = value;

        /// <summary>Failures since the run started or resumed.</summary>
        public int GetRemaining() => remaining;

        public void SetRemaining(int value) => remaining = value;

        /// <summary>Text of the last failure.</summary>
        public string GetStatus() => status;

        public void SetStatus(string value) => status = value;

        public bool IsPaused() => paused;

        public void SetPaused(bool value) => paused = value;

        /// <summary>Code and message of the pause, until a resume clears it.</summary>
        public DataBag Job { get; set; }

        /// <summary>Name of the record being worked on.</summary>
        public string Notes { get; set; }

        /// <summary>True when the tracker loaded the key itself, and so disposes it.</summary>
        public bool IsReady() => ready;

        public void SetReady(bool value) => ready = value;

        public bool IsClosed() => closed;

        public void SetClosed(bool value) => closed = value;

        public Document Owner { get; set; }

        public RootSettings Policy { get; set; }

        public SigningKey Secret { get; set; }

        public RunContext Context { get; set; }

        /// <summary>Writer of the event summary.</summary>
        public BlobWriter Writer { get; set; }

        /// <summary>Writer of the CSV journal.</summary>
        public JournalWriter Reader { get; set; }

        public FileLock Cache { get; set; }

        public string GetPrimaryLabel() => primaryLabel;

        public void SetPrimaryLabel(string value) => primaryLabel = value;

        public string GetSecondaryLabel() => secondaryLabel;

        public void SetSecondaryLabel(string value) => secondaryLabel = value;

        public string GetTertiaryLabel() => tertiaryLabel;

        public void SetTertiaryLabel(string value) => tertiaryLabel = value;

        public DateTimeOffset GetStartedAt() => startedAt;

        public void SetStartedAt(DateTimeOffset value) => startedAt = value;

        /// <summary>End of the lease last reserved.</summary>
        public DateTimeOffset GetLastSeen() => lastSeen;

        public void SetLastSeen(DateTimeOffset value) => lastSeen = value;

        /// <summary>Path of the envelope the run is resumed from.</summary>
        public string GetCurrentName() => currentName;

        public void SetCurrentName(string value) => currentName = value;

        /// <summary>Path of the event summary.</summary>
        public string GetCurrentTitle() => currentTitle;

        public void SetCurrentTitle(string value) => currentTitle = value;

        /// <summary>Path of the CSV journal.</summary>
        public string GetCurrentNote() => currentNote;

        public void SetCurrentNote(string value) => currentNote = value;

        /// <summary>Path of the directory snapshot.</summary>
        public string GetCurrentTag() => currentTag;

        public void SetCurrentTag(string value) => currentTag = value;

        /// <summary>Name of the run, also the name of its report folder.</summary>
        public string GetCurrentCode() => currentCode;

        public void SetCurrentCode(string value) => currentCode = value;

        /// <summary>Path of the report folder.</summary>
        public string GetCurrentLabel() => currentLabel;

        public void SetCurrentLabel(string value) => currentLabel = value;

        public EntryIndex GetCursorState() => cursorState;

        public void SetCursorState(EntryIndex value) => cursorState = value;
    }
}
