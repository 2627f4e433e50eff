/*
 * Describes one report line: its mode, code, titles, texts, footer, visibility flags, and an
 * optional note and project detail.
 */
namespace Advisor
{
    [global::Annotations.ByteTag(1)]
    [global::Annotations.Bytes(0)]
    internal sealed class ReportLine
    {
        public global::Access.GroupRole Mode;

        public string Code = global::Resources.Messages.Empty();

        public string Title = global::Resources.Messages.Empty();

        public string Heading = global::Resources.Messages.Empty();

        public string Subtitle = global::Resources.Messages.Empty();

        public string Text = global::Resources.Messages.Empty();

        public string Fallback = global::Resources.Messages.Empty();

        public bool IsVisible = true;

        public string Footer = global::Resources.Messages.Empty();

        [global::Annotations.Bytes(2)]
        public string Note;

        [global::Annotations.Bytes(2)]
        public global::Advisor.ProjectInfo Detail;

        public bool IsHidden;

        [global::System.Runtime.CompilerServices.SpecialName]
        public string DisplayText()
        {
            // Returns Text, or Fallback when Text is empty; both start as empty strings, so a null
            // appears only if one was assigned.
            if (this.Text.Length > 0)
            {
                return this.Text;
            }
            return this.Fallback;
        }
    }
}
