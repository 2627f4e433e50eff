/*
 * Gives each thread an optional deadline that long-running loops poll through ThrowIfExpired.
 * Begin sets a new deadline and returns a disposable that restores the previous one, so nested
 * scopes inside using blocks unwind in order.
 */
using System;
using System.Diagnostics;
using App.Commands;

namespace App.Columns
{
    internal static class TimeoutScope
    {
        /// <summary>
        /// Held in Stopwatch ticks. Zero, the default on every thread, means no deadline.
        /// </summary>
        [ThreadStatic]
        private static long deadline;

        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30.0);

        public static IDisposable Begin(TimeSpan timeout)
        {
            long previous = TimeoutScope.deadline;
            // This replaces the outer deadline rather than narrowing it, so an inner scope can
            // push it later.
            TimeoutScope.deadline = Stopwatch.GetTimestamp() + (long)(timeout.TotalSeconds * (double)Stopwatch.Frequency);
            return new DeadlineRestorer(previous);
        }

        public static void ThrowIfExpired()
        {
            long current = TimeoutScope.deadline;
            // Once the deadline has passed, this throws a DocumentFormatException with a localized
            // message.
            bool expired = current != 0L && Stopwatch.GetTimestamp() > current;
            if (expired)
            {
                throw new DocumentFormatException(Localizer.Translate(Resources.Messages.xy()));
            }
        }

        private sealed class DeadlineRestorer : IDisposable
        {
            private readonly long previousDeadline;

            public DeadlineRestorer(long previousDeadline)
            {
                this.previousDeadline = previousDeadline;
            }

            public void Dispose()
            {
                TimeoutScope.deadline = this.previousDeadline;
            }
        }
    }
}
