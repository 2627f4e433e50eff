#nullable enable
using Core;

namespace App.Accounts
{
    /// <summary>
    /// Counts of a plan: accounts per kind of change, then containers and groups to create. Read
    /// and Write use the same keys.
    /// </summary>
    public sealed class MetricSet : Serializable2
    {
        private readonly int create;
        private readonly int move;
        private readonly int rename;
        private readonly int reactivate;
        private readonly int linked;
        private readonly int disable;
        private readonly int expire;
        private readonly int unchanged;
        private readonly int pending;
        private readonly int ignored;
        private readonly int noClass;
        private readonly int update;
        private readonly int scheduled;
        private readonly int containersToCreate;
        private readonly int groupsToCreate;

        public MetricSet(int create, int move, int rename, int reactivate, int linked, int disable, int expire, int unchanged, int pending, int ignored, int noClass, int update, int scheduled, int containersToCreate, int groupsToCreate)
        {
            this.create = create;
            this.move = move;
            this.rename = rename;
            this.reactivate = reactivate;
            this.linked = linked;
            this.disable = disable;
            this.expire = expire;
            this.unchanged = unchanged;
            this.pending = pending;
            this.ignored = ignored;
            this.noClass = noClass;
            this.update = update;
            this.scheduled = scheduled;
            this.containersToCreate = containersToCreate;
            this.groupsToCreate = groupsToCreate;
        }

        /// <summary>Accounts whose change is scheduled.</summary>
        public int Count() => this.scheduled;

        public static MetricSet Read(FieldReader reader) => new MetricSet(
                reader.GetInt(Resources.Messages.MetricCreateKey()),
                reader.GetInt(Resources.Messages.MetricMoveKey()),
                reader.GetInt(Resources.Messages.MetricRenameKey()),
                reader.GetInt(Resources.Messages.MetricReactivateKey()),
                reader.GetInt(Resources.Messages.MetricLinkedKey()),
                reader.GetInt(Resources.Messages.MetricDisableKey()),
                reader.GetInt(Resources.Messages.MetricExpireKey()),
                reader.GetInt(Resources.Messages.MetricUnchangedKey()),
                reader.GetInt(Resources.Messages.MetricPendingKey()),
                reader.GetInt(Resources.Messages.MetricIgnoredKey()),
                reader.GetInt(Resources.Messages.MetricNoClassKey()),
                reader.GetInt(Resources.Messages.MetricUpdateKey()),
                reader.GetInt(Resources.Messages.MetricScheduledKey()),
                reader.GetInt(Resources.Messages.MetricContainersToCreateKey()),
                reader.GetInt(Resources.Messages.MetricGroupsToCreateKey()));

        public void Write(JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.MetricCreateKey()).Write(this.create);
            writer.WriteName(Resources.Messages.MetricMoveKey()).Write(this.move);
            writer.WriteName(Resources.Messages.MetricRenameKey()).Write(this.rename);
            writer.WriteName(Resources.Messages.MetricReactivateKey()).Write(this.reactivate);
            writer.WriteName(Resources.Messages.MetricLinkedKey()).Write(this.linked);
            writer.WriteName(Resources.Messages.MetricDisableKey()).Write(this.disable);
            writer.WriteName(Resources.Messages.MetricExpireKey()).Write(this.expire);
            writer.WriteName(Resources.Messages.MetricUnchangedKey()).Write(this.unchanged);
            writer.WriteName(Resources.Messages.MetricPendingKey()).Write(this.pending);
            writer.WriteName(Resources.Messages.MetricIgnoredKey()).Write(this.ignored);
            writer.WriteName(Resources.Messages.MetricNoClassKey()).Write(this.noClass);
            writer.WriteName(Resources.Messages.MetricUpdateKey()).Write(this.update);
            writer.WriteName(Resources.Messages.MetricScheduledKey()).Write(this.scheduled);
            writer.WriteName(Resources.Messages.MetricContainersToCreateKey()).Write(this.containersToCreate);
            writer.WriteName(Resources.Messages.MetricGroupsToCreateKey()).Write(this.groupsToCreate);
            writer.EndContainer();
        }
    }
}
