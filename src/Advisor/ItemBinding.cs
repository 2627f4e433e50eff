/*
 * Pairs a report line with a string key; both fields are public and are set by the constructor.
 */
namespace Advisor
{
    [global::Annotations.ByteTag(1)]
    [global::Annotations.Bytes(0)]
    internal sealed class ItemBinding
    {
        public global::Advisor.ReportLine Entry;

        public string Key;

        public ItemBinding(global::Advisor.ReportLine entry, string key)
        {
            this.Entry = entry;
            Key = key;
        }
    }
}
