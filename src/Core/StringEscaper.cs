using System;
using System.Text;
using Resources;

namespace Core
{
    /// <summary>Échappement des valeurs pour les filtres et les DN AD.</summary>
    public static class StringEscaper
    {
        /// <summary>Échappe une valeur pour un filtre AD (<see langword="RFC 4515"/>).</summary>
        /// <param name="valeur">La valeur brute à insérer entre parenthèses.</param>
        /// <returns>La valeur avec <c>\</c>, <c>*</c>, <c>(</c>, <c>)</c>, <c>/</c> et l'octet nul échappés.</returns>
        public static string EscapeFilterValue(string valeur)
        {
            // Null and empty input both give an empty string, so callers never get null back.
            if (string.IsNullOrEmpty(valeur))
            {
                return string.Empty;
            }

            // The extra 8 leaves room for a few escapes before the builder grows. Each escaped
            // character adds two characters, so "a*b" becomes "a\2ab", which is 5 characters.
            StringBuilder builder = new StringBuilder(valeur.Length + 8);
            foreach (char c in valeur)
            {
                // Each special character becomes a backslash plus its two-digit lowercase hex
                // code. Every other character, including non-ASCII ones, passes through unchanged.
                switch (c)
                {
                    case '\\':
                        builder.Append(@"\5c");
                        break;
                    case '*':
                        builder.Append(@"\2a");
                        break;
                    case '(':
                        builder.Append(@"\28");
                        break;
                    case ')':
                        builder.Append(@"\29");
                        break;
                    case '\0':
                        builder.Append(@"\00");
                        break;
                    case '/':
                        builder.Append(@"\2f");
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Convertit un GUID en suite d'octets échappés <c>\XX</c> pour un filtre LDAP,
        /// dans l'ordre d'octets de <see cref="Guid.ToByteArray"/>.
        /// </summary>
        public static string EscapeGuid(Guid valeur)
        {
            // Bytes follow Guid.ToByteArray order, in which the first three groups are
            // little-endian. The escaped sequence therefore differs from the byte order of the
            // textual GUID.
            byte[] bytes = valeur.ToByteArray();
            // 48 is 16 bytes at three characters each: a backslash plus two digits.
            StringBuilder sb = new StringBuilder(48);
            foreach (byte octet in bytes)
            {
                sb.Append('\\').Append(octet.ToString(Resources.Messages.hk(), System.Globalization.CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>Échappe une valeur pour un DN (<see langword="RFC 4514"/>).</summary>
        /// <param name="valeur">La valeur brute d'un RDN.</param>
        /// <returns>La valeur avec les caractères spéciaux préfixés par <c>\</c>.</returns>
        public static string EscapeDnValue(string valeur)
        {
            if (string.IsNullOrEmpty(valeur))
            {
                return string.Empty;
            }

            string texte = valeur;
            StringBuilder builder = new StringBuilder(texte.Length + 8);
            // dernier is the last index. For a one-character value it equals 0, so a lone space
            // meets the first-position rule before the last-position rule and becomes "\ " rather
            // than "\20".
            int dernier = texte.Length - 1;
            for (int i = 0; i <= dernier; i++)
            {
                char c = texte[i];
                // This set is tested before the line-break and position rules, so a character
                // found in it is always escaped with a plain leading backslash.
                if (Resources.Messages.afI().IndexOf(c) >= 0)
                {
                    builder.Append('\\').Append(c);
                }
                else if (c == '\n')
                {
                    // Line breaks become hex escapes rather than backslash-character pairs.
                    builder.Append(@"\0a");
                }
                else if (c == '\r')
                {
                    builder.Append(@"\0d");
                }
                else if (i == 0 && (c == ' ' || c == '#'))
                {
                    // Espace et dièse ne sont spéciaux qu'en tête de chaîne.
                    builder.Append('\\').Append(c);
                }
                else if (i == dernier && c == ' ')
                {
                    // Un espace final est insignifiant : on l'échappe pour le préserver.
                    builder.Append(@"\20");
                }
                else
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Indique l'index du <c>,</c> qui sépare la première composante RDN du
        /// reste du DN en tenant compte des séquences échappées <c>\,</c>.
        /// Retourne <c>-1</c> si aucun séparateur n'est trouvé.
        /// </summary>
        private static int FindFirstSeparator(string valeur)
        {
            // The character after a backslash is skipped, so "\," belongs to the value and is not
            // a separator. For example, "CN=a\,b,OU=c" gives 7. An escaped backslash "\\" consumes
            // both characters, so a comma right after it still separates.
            bool dernierEchappe = false;
            for (int i = 0; i < valeur.Length; i++)
            {
                char c = valeur[i];
                if (dernierEchappe)
                {
                    dernierEchappe = false;
                    continue;
                }

                if (c == '\\')
                {
                    dernierEchappe = true;
                    continue;
                }

                if (c == ',')
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>Extrait la partie OU d'un DN complet (<c>CN=x,OU=y,DC=z</c>).</summary>
        /// <param name="valeur">Le DN complet.</param>
        /// <returns>Le DN sans la première composante RDN, ou une chaîne vide.</returns>
        public static string RemainingAfterComma(string valeur)
        {
            // For example, "CN=x,OU=y,DC=z" splits at index 4 and returns "OU=y,DC=z". A DN with
            // no separator gives an empty string.
            int frontiere = FindFirstSeparator(valeur);
            if (frontiere >= 0)
            {
                // Only spaces right after the comma are dropped. Inner and trailing spaces are
                // kept.
                return valeur.Substring(frontiere + 1).TrimStart(' ');
            }

            return string.Empty;
        }

        /// <summary>
        /// Extrait la valeur du premier RDN en décodant ses échappements
        /// <c>\x</c> et les échappements hexadécimaux <c>\XX</c>.
        /// </summary>
        public static string UnescapeValue(string valeur)
        {
            // Only the first RDN is decoded; everything after its separator is ignored.
            int frontiere = FindFirstSeparator(valeur);
            string premiere = frontiere < 0 ? valeur : valeur.Substring(0, frontiere);

            // The attribute type is cut at the first '='. With no '=', the whole RDN is treated as
            // the value.
            int pos = premiere.IndexOf('=');
            string composante = pos < 0 ? premiere : premiere.Substring(pos + 1);

            StringBuilder builder = new StringBuilder(composante.Length);
            int i = 0;
            while (i < composante.Length)
            {
                char c = composante[i];
                // A lone backslash at the very end is not an escape and is copied as is.
                if (c == '\\' && i + 1 < composante.Length)
                {
                    char suivant = composante[i + 1];
                    // Échappement hexadécimal : deux chiffres hex consécutifs.
                    if (IsHexDigit(suivant) && i + 2 < composante.Length && IsHexDigit(composante[i + 2]))
                    {
                        string hex = composante.Substring(i + 1, 2);
                        // Each \XX pair becomes one char with that code. So "\c3\a9" yields two
                        // chars, not one UTF-8-decoded letter.
                        builder.Append((char)int.Parse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture));
                        i += 3;
                        continue;
                    }

                    // A backslash not followed by two hex digits makes the next character literal.
                    // For example, "\," gives ",".
                    builder.Append(suivant);
                    i += 2;
                    continue;
                }

                builder.Append(c);
                i++;
            }

            return builder.ToString();
        }

        /// <summary>Indique si un caractère est un hexadécimal ASCII.</summary>
        private static bool IsHexDigit(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        /// <summary>Vérifie qu'un DN se termine par une base DN donnée (borne DN-à-DN).</summary>
        /// <param name="valeur">Le DN complet.</param>
        /// <param name="baseDN">La base DN attendue (insensible à la casse).</param>
        public static bool EndsWithSuffix(string valeur, string baseDN)
        {
            if (string.IsNullOrEmpty(valeur) || string.IsNullOrEmpty(baseDN))
            {
                return false;
            }

            // Un DN qui n'est pas plus long que la base ne peut pas se trouver sous elle.
            if (valeur.Length <= baseDN.Length)
            {
                return false;
            }

            // The comparison is ordinal and ignores case, but decodes no escapes. So "\2c" and
            // "\," spellings of the same DN do not match.
            return valeur.EndsWith(Resources.Messages.n() + baseDN, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Compare deux DN en ignorant la casse, sans conversion d'échappements.</summary>
        public static bool AreEqualIgnoreCase(string premier, string deuxieme)
        {
            // Two nulls compare equal; null against any string does not.
            return string.Equals(premier, deuxieme, StringComparison.OrdinalIgnoreCase);
        }
    }
}
