/*
 * Collects the outcome of one preparation run. ReportBuilder appends notes and typed messages in
 * order through the internal methods. Readers derive a status code, a summary line and a text
 * export by counting messages per Severity, and the elevated flag decides whether Info entries
 * count in both the status and the summary.
 */
using System.Collections.Generic;

namespace App.Commands
{
    // Compte rendu d'une préparation : notes puis suite ordonnée de lignes (niveau +
    // texte), exportable en texte avec retour par ligne.
    public sealed class ValidationReport
    {
        /// <summary>
        /// GetStatus returns the same literal values as StatusOk, StatusFailed and StatusWarning;
        /// it never returns StatusUnknown.
        /// </summary>
        public const int StatusOk = 0;
        public const int StatusFailed = 1;
        public const int StatusUnknown = 2;
        public const int StatusWarning = 3;

        /// <summary>
        /// elevated is fixed at construction. ReportBuilder passes the same flag it uses to decide
        /// that changes are only planned.
        /// </summary>
        private readonly bool elevated;
        private readonly List<string> notes = new List<string>();
        private readonly List<TypedText> messages = new List<TypedText>();
        private string details;
        /// <summary>
        /// exitCode is separate from GetStatus; it holds only what SetExitCode stored, and 0 until
        /// then.
        /// </summary>
        private int exitCode;

        public ValidationReport(bool elevated) => this.elevated = elevated;

        public bool IsElevated() => elevated;
        public IReadOnlyList<string> Notes() => notes;
        public IReadOnlyList<TypedText> Messages() => messages;

        public string Details
        {
            get { return details; }
            internal set { details = value; }
        }

        public int GetExitCode() => exitCode;

        internal void SetExitCode(int value)
        {
            exitCode = value;
        }

        internal void AddNote(string note) => notes.Add(note);
        internal void AddMessage(Severity severity, string text) => messages.Add(new TypedText(severity, text));

        public int CountMessages(Severity severity)
        {
            int count = 0;
            foreach (TypedText message in messages)
            {
                if (message.Category == severity)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Error and Fatal entries both block; Warning entries never do.
        /// </summary>
        public bool HasBlockingMessages() => this.CountMessages(Severity.Error) > 0 || this.CountMessages(Severity.Fatal) > 0;

        /// <returns>code de sortie caractéristique du résultat</returns>
        public int GetStatus()
        {
            // Example: no Error or Fatal, elevated true and two Info entries gives 3; the same
            // messages without elevated give 0.
            if (HasBlockingMessages())
            {
                return 1;
            }
            if (!elevated || CountMessages(Severity.Info) <= 0)
            {
                return 0;
            }
            return 3;
        }

        /// <returns>résumé final</returns>
        public string GetSummary()
        {
            // Error is checked before Fatal, so a report with both gets CountText. Info counts
            // only when elevated, then Debug is checked, and Trace is the fallback.
            if (CountMessages(Severity.Error) > 0)
            {
                return MessageText.CountText;
            }
            if (CountMessages(Severity.Fatal) > 0)
            {
                return MessageText.TotalText;
            }
            if (elevated && CountMessages(Severity.Info) > 0)
            {
                return MessageText.QuantityText(CountMessages(Severity.Info));
            }
            if (CountMessages(Severity.Debug) > 0)
            {
                return MessageText.TwoCountsText(CountMessages(Severity.Debug), CountMessages(Severity.Trace));
            }
            return MessageText.NumberText(CountMessages(Severity.Trace));
        }

        public string ToText()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            // Layout: a header line, one line per note, a blank line, then one line per message as
            // its category label followed by its text. Another blank line follows, then the
            // optional Details block and the summary.
            stringBuilder.Append(elevated ? MessageText.WrappedHeader : MessageText.HeaderText).Append('\n');
            foreach (string note in notes)
            {
                stringBuilder.Append(note).Append('\n');
            }
            stringBuilder.Append('\n');
            foreach (TypedText item in messages)
            {
                stringBuilder.Append(TypedText.CategoryText(item.Category)).Append(' ').Append(item.Detail).Append('\n');
            }
            stringBuilder.Append('\n');
            // Details is written after a ValueText line and is followed by a resource suffix
            // instead of a plain newline.
            if (Details != null)
            {
                stringBuilder.Append(MessageText.ValueText).Append('\n').Append(Details).Append(Resources.Messages.aGy());
            }
            stringBuilder.Append(GetSummary()).Append('\n');
            return stringBuilder.ToString();
        }
    }
}
