using System;

namespace App.Columns
{
    /// <summary>
    /// A workbook part or record that the spreadsheet readers cannot read. PackageReader treats it
    /// as the failure of one part; SpreadsheetReader turns it into a service error.
    /// </summary>
    internal sealed class DocumentFormatException : Exception
    {
        public DocumentFormatException(string message) : base(message)
        {
        }
    }
}
