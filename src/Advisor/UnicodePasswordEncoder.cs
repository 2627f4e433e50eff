/*
 * Prepares passwords for the Active Directory unicodePwd attribute, which takes the password
 * wrapped in double quotes and encoded as UTF-16LE, and offers helpers to wipe secret buffers
 * after use.
 */
using System;
using System.Text;

namespace Advisor
{
    public static class UnicodePasswordEncoder
    {
        public const string UnicodePasswordAttribute = "unicodePwd";

        /// <summary>
        /// Builds a quoted copy and encodes it at two bytes per char, so "ab" gives 8 bytes. The
        /// temporary copy is cleared in finally, but the caller's array and the returned bytes are
        /// not; use ClearChars and ClearBytes on them.
        /// </summary>
        public static byte[] EncodeQuotedPassword(char[] password)
        {
            if (password == null)
            {
                throw new ArgumentNullException(Resources.Messages.qq());
            }
            if (password.Length == 0)
            {
                throw new ArgumentException(Resources.Messages.qR(), Resources.Messages.qq());
            }
            char[] quoted = new char[password.Length + 2];
            try
            {
                quoted[0] = '"';
                Array.Copy(password, 0, quoted, 1, password.Length);
                quoted[quoted.Length - 1] = '"';
                return Encoding.Unicode.GetBytes(quoted, 0, quoted.Length);
            }
            finally
            {
                Array.Clear(quoted, 0, quoted.Length);
            }
        }

        public static void ClearBytes(byte[] bytes)
        {
            if (bytes != null)
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        public static void ClearChars(char[] chars)
        {
            if (chars != null)
            {
                Array.Clear(chars, 0, chars.Length);
            }
        }

        public static global::Directory.FormattedMessage WrapSecret(byte[] value) => new global::Directory.FormattedMessage(Resources.Messages.oC(), value);

        public static global::Directory.DiagnosticMessage ParseSecret(byte[] value) => global::Directory.DiagnosticMessage.Create(Resources.Messages.oC(), value);
    }
}
