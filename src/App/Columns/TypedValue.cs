using System.Globalization;
using Resources;

namespace App.Columns
{
    /// <summary>
    /// One spreadsheet cell: its kind (number, text, boolean, error), its value, and for numbers
    /// the text shown through its number format and that format's code.
    /// </summary>
    internal sealed class TypedValue
    {
        private const string TextKind = "s";

        public string Kind { get; set; }

        public bool Flag { get; set; }

        public double Number { get; set; }

        public string FallbackText { get; set; }

        public string ReferenceText { get; set; }

        public static TypedValue CreateNumber(double value)
        {
            return new TypedValue { Kind = Messages.NumberKind(), Number = value };
        }

        public static TypedValue CreateText(string text)
        {
            return new TypedValue { Kind = TextKind, FallbackText = text };
        }

        /// <summary>
        /// The text of the cell. A number shows its formatted text unless raw is asked or it has
        /// none; an error without text shows its [MS-XLS] 2.5.14 error name.
        /// </summary>
        public string Render(bool raw)
        {
            if (Kind == Messages.NumberKind())
            {
                return raw || FallbackText == null ? NumberFormatTable.FormatGeneral(Number) : FallbackText;
            }
            if (Kind == Messages.BooleanKind())
            {
                return Flag.ToString(CultureInfo.InvariantCulture);
            }
            if (Kind == Messages.ErrorKind() && FallbackText == null)
            {
                switch ((int)Number)
                {
                    case 0x00: return "#NULL!";
                    case 0x07: return "#DIV/0!";
                    case 0x0F: return "#VALUE!";
                    case 0x17: return "#REF!";
                    case 0x1D: return "#NAME?";
                    case 0x24: return "#NUM!";
                    case 0x2A: return "#N/A";
                }
            }
            return FallbackText ?? string.Empty;
        }
    }
}
