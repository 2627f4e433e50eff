/*
 * Pairs a string tag, preset from a resource message, with an integer index.
 */
#pragma warning disable

namespace Advisor
{
    internal sealed class SlotInfo
    {
        public string Tag = Resources.Messages.a();

        public int Index;
    }
}
