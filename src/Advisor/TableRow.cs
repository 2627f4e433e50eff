/*
 * Holds one table row: its kind, a name, and a value with its prefix and suffix, all texts
 * starting empty.
 */
namespace Advisor
{
    [global::Annotations.ByteTag(1)]
    [global::Annotations.Bytes(0)]
    internal sealed class TableRow
    {
        public global::Access.GroupRole Kind;

        public string Name = global::Resources.Messages.Empty();

        public string Prefix = global::Resources.Messages.Empty();

        public string Value = global::Resources.Messages.Empty();

        public string Suffix = global::Resources.Messages.Empty();
    }
}
