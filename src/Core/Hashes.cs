using System;
using System.Security.Cryptography;
using System.Text;

namespace Core
{
    /// <summary>Empreintes et identifiants aléatoires.</summary>
    public static class Hashes
    {
        private const string HashPrefix = "sha256:";
        private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>Empreinte SHA-256 du texte en UTF-8 : le préfixe de 7 caractères puis 64 chiffres hexadécimaux.</summary>
        public static string HashText(string text)
        {
            return HashBytes(Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        public static string HashBytes(byte[] data)
        {
            return HashPrefix + Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        }

        /// <summary>Base64 sans remplissage, avec '-' et '_'.</summary>
        public static string ToBase64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Base32 (RFC 4648) sans remplissage.</summary>
        public static string ToBase32(byte[] data)
        {
            StringBuilder builder = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0;
            int bits = 0;
            foreach (byte value in data)
            {
                buffer = (buffer << 8) | value;
                bits += 8;
                while (bits >= 5)
                {
                    builder.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            if (bits > 0)
            {
                builder.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
            }
            return builder.ToString();
        }

        /// <summary>Texte aléatoire de <paramref name="length"/> caractères base32.</summary>
        public static string RandomString(int length, ConfigStore random)
        {
            byte[] bytes = new byte[length];
            random.NextBytes(bytes);
            char[] result = new char[length];
            for (int index = 0; index < length; index++)
            {
                result[index] = Base32Alphabet[bytes[index] & 31];
            }
            return new string(result);
        }
    }
}
