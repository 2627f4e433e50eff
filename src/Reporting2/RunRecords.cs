using System;
using Core;

namespace Reporting2
{
    /// <summary>
    /// A run's progress as a poll returns it: the four outcome counts, the total, whether the run
    /// is paused (with the pause's code and message) or finished, and the latest events. It is
    /// written under the run screen's own keys, which hold no count of the records completed.
    /// </summary>
    public sealed class PauseSnapshot : Serializable2
    {
        private readonly int changed;
        private readonly int failed;
        private readonly int refused;
        private readonly int unchanged;
        private readonly int total;
        private readonly bool paused;
        private readonly DataBag job;
        private readonly bool finished;
        private readonly DataBag[] events;

        public PauseSnapshot(int changed, int failed, int refused, int unchanged, int completed, int total, bool paused, DataBag job, bool finished, DataBag[] events)
        {
            this.changed = changed;
            this.failed = failed;
            this.refused = refused;
            this.unchanged = unchanged;
            this.total = total;
            this.paused = paused;
            this.job = job;
            this.finished = finished;
            this.events = events ?? Array.Empty<DataBag>();
        }

        /// <summary>True when the run is finished.</summary>
        public bool IsFinished() => finished;

        /// <summary>True when the run is paused.</summary>
        public bool IsPaused() => paused;

        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.CleCompteurA()).Write(changed);
            writer.WriteName(Resources.Messages.CleCompteurB()).Write(failed);
            writer.WriteName(Resources.Messages.CleCompteurC()).Write(refused);
            writer.WriteName(Resources.Messages.CleCompteurD()).Write(unchanged);
            writer.WriteName(Resources.Messages.CleTotal()).Write(total);
            writer.WriteName(Resources.Messages.CleTerminee()).Write(finished);
            writer.WriteName(Resources.Messages.CleArret()).Write(paused);
            writer.WriteName(Resources.Messages.CleDetail()).Write((object)job);
            writer.WriteName(Resources.Messages.CleLignes()).Write((object)events);
            writer.EndContainer();
        }
    }

    /// <summary>A past run in the history: its name, its date and its number of records.</summary>
    public sealed class PauseRecord
    {
        private readonly string run;
        private readonly CalendarDate date;
        private readonly int count;

        public PauseRecord(string run, CalendarDate date, int count)
        {
            this.run = run;
            this.date = date;
            this.count = count;
        }

        public string GetReasonText() => run;

        public CalendarDate GetReasonKind() => date;

        public int GetCount() => count;
    }

    /// <summary>
    /// The latest interrupted run: its name, its records done, its total, when it last moved,
    /// whether it can still be resumed and, when not, why.
    /// </summary>
    public sealed class ActivityRecord
    {
        private readonly string run;
        private readonly int pending;
        private readonly int count;
        private readonly DateTimeOffset updated;
        private readonly bool fresh;

        public ActivityRecord(string run, int pending, int count, DateTimeOffset updated, bool fresh, string reason)
        {
            this.run = run;
            this.pending = pending;
            this.count = count;
            this.updated = updated;
            this.fresh = fresh;
            Reason = reason;
        }

        public string GetLabel() => run;

        public int GetSequence() => pending;

        public int GetLevel() => count;

        public DateTimeOffset GetTimestamp() => updated;

        public bool GetIsFinal() => fresh;

        public string Reason { get; }
    }
}
