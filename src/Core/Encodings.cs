using System.Text;

namespace Core
{
    /// <summary>Encodages de texte du programme.</summary>
    public static class Encodings
    {
        /// <summary>UTF-8 sans marque d'ordre.</summary>
        public static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>UTF-8 qui refuse les octets invalides.</summary>
        public static readonly Encoding Utf8Strict = new UTF8Encoding(false, true);

        /// <summary>Rend disponibles les pages de code Windows.</summary>
        public static void EnsureInitialized()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static Encoding Windows1252()
        {
            EnsureInitialized();
            return Encoding.GetEncoding(1252);
        }

        public static Encoding Latin1()
        {
            return Encoding.Latin1;
        }
    }
}
