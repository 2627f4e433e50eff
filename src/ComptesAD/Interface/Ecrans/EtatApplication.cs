/*
 * Immutable snapshot of one application run as returned by the API: a plan id, a total, and
 * optional journal, before-snapshot and record-batch references. FromSource builds it from an API
 * DataBag.
 */
using Core;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// État d'une application, tel que renvoyé par l'API.
    /// </summary>
    public sealed class EtatApplication
    {
        private readonly string planId;
        private readonly int total;
        private readonly string? journal;
        private readonly string? photoAvant;
        private readonly string? lotFiches;

        public EtatApplication(string planId, int total, string? journal = null, string? photoAvant = null, string? lotFiches = null)
        {
            this.planId = planId;
            this.total = total;
            this.journal = journal;
            this.photoAvant = photoAvant;
            this.lotFiches = lotFiches;
        }

        public string PlanId => planId;

        public int Total => total;

        public string? Journal => journal;

        public string? PhotoAvant => photoAvant;

        public string? LotFiches => lotFiches;

        /// <summary>Construit l'état depuis la réponse de l'API.</summary>
        public static EtatApplication FromSource(DataBag source)
        {
            // A missing plan id becomes the empty text rather than null, which keeps PlanId
            // non-null. A missing total is requested with default 0, and the three optional
            // strings stay null when absent.
            return new EtatApplication(source.GetString(Resources.Messages.PlanIdKey()) ?? Resources.Messages.EmptyText(), source.GetInt(Resources.Messages.TotalKey(), 0), source.GetString(Resources.Messages.JournalKey()), source.GetString(Resources.Messages.SnapshotBeforeKey()), source.GetString(Resources.Messages.RecordBatchKey()));
        }
    }
}
