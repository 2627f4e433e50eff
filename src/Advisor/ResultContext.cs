/*
 * Holds an error flag together with message, detail and reference texts, which all start as empty
 * strings.
 */
namespace Advisor
{
    [global::Annotations.ByteTag(1)]
    [global::Annotations.Bytes(0)]
    internal sealed class ResultContext
    {
        public bool HasErrors;

        public string Message = global::Resources.Messages.Empty();

        public string Detail = global::Resources.Messages.Empty();

        public string Reference = global::Resources.Messages.Empty();
    }
}
