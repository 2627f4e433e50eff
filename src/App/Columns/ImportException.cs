using System;

namespace App.Columns
{
    /// <summary>
    /// Carries the error code from the service or the size check, along with the message.
    /// </summary>
    public sealed class ImportException : Exception
    {
        private readonly string code;

        public ImportException(string code, string message) : base(message)
        {
            this.code = code;
        }

        public string ErrorCode => code;
    }
}
