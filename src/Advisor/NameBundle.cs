/*
 * Groups a key, value, alias and comment string, each preset from the same resource message.
 */
#pragma warning disable

namespace Advisor
{
    internal sealed class NameBundle
    {
        public string Key = Resources.Messages.a();

        public string Value = Resources.Messages.a();

        public string Alias = Resources.Messages.a();

        public string Comment = Resources.Messages.a();
    }
}
