using System;
using System.Collections.Generic;
using System.Globalization;
using Core;
using Messages = Resources.Messages;

namespace Directory
{
    /// <summary>
    /// Une entrée d'annuaire LDAP, avec ses attributs multivalués et le GUID de l'objet.
    /// </summary>
    public sealed class SearchEntry
    {
        private readonly Dictionary<string, IReadOnlyList<object?>> attributes;
        private readonly string distinguishedName;

        /// <summary>
        /// Le chemin LDAP absolu d'origine de cette entrée.
        /// </summary>
        public string DistinguishedName() => distinguishedName;

        /// <summary>Accole la liste d'attributs.</summary>
        public SearchEntry(string distinguishedName, IEnumerable<KeyValuePair<string, IReadOnlyList<object?>>> attributs)
        {
            this.distinguishedName = distinguishedName;
            // Attribute names are matched case-insensitively. When two keys differ only in case,
            // the later pair wins.
            attributes = new Dictionary<string, IReadOnlyList<object?>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, IReadOnlyList<object?>> pair in attributs)
            {
                attributes[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Le GUID de l'objet, ou <see cref="Guid.Empty"/> si absent.
        /// </summary>
        public Guid ObjectGuid()
        {
            byte[]? bytes = this.GetBytes(Messages.lw());
            // The Guid(byte[]) constructor throws unless given exactly 16 bytes, so any other
            // length maps to Guid.Empty. That constructor reads the first three fields
            // little-endian.
            if (bytes is null || bytes.Length != 16)
            {
                return Guid.Empty;
            }

            return new Guid(bytes);
        }

        /// <summary>
        /// Les noms d'attributs présents sur l'entrée.
        /// </summary>
        public IEnumerable<string> AttributeNames() => attributes.Keys;

        /// <summary>
        /// Indique si un attribut est présent et possède au moins une valeur.
        /// </summary>
        public bool HasAttribute(string name)
            => attributes.TryGetValue(name, out IReadOnlyList<object?>? values) && values.Count > 0;

        /// <summary>
        /// Les valeurs brutes d'un attribut, ou une liste vide si absent.
        /// </summary>
        public IReadOnlyList<object?> GetValues(string name)
            => attributes.TryGetValue(name, out IReadOnlyList<object?>? values) ? values : Array.Empty<object?>();

        /// <summary>
        /// La première valeur d'un attribut sous forme de texte, ou <c>null</c> si elle est absente.
        /// </summary>
        public string? GetFirstString(string name)
        {
            IReadOnlyList<object?> values = this.GetValues(name);
            if (values.Count == 0)
            {
                return null;
            }

            return ToText(values[0]);
        }

        private static string ToText(object? value)
            => value is string text ? text : value is byte[] bytes ? Encodings.Utf8.GetString(bytes) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? Messages.a();

        /// <summary>
        /// Toutes les valeurs d'un attribut sous forme de texte.
        /// </summary>
        public IReadOnlyList<string> GetStringValues(string name)
        {
            IReadOnlyList<object?> values = this.GetValues(name);
            string[] result = new string[values.Count];
            for (int index = 0; index < values.Count; index++)
            {
                result[index] = ToText(values[index]);
            }

            return result;
        }

        /// <summary>
        /// La première valeur d'un attribut sous forme d'octets, ou <c>null</c> si elle est absente.
        /// </summary>
        public byte[]? GetBytes(string name)
        {
            IReadOnlyList<object?> values = this.GetValues(name);
            if (values.Count == 0)
            {
                return null;
            }

            // A non-byte value is returned as the UTF-8 encoding of its text form.
            return values[0] is byte[] bytes ? bytes : Encodings.Utf8.GetBytes(ToText(values[0]));
        }

        /// <summary>
        /// La première valeur d'un attribut interprétée comme un nombre entier.
        /// </summary>
        public int? GetInt32(string name)
        {
            string? text = this.GetFirstString(name);
            // Only a leading sign is allowed, so whitespace, separators and out-of-range numbers
            // give null.
            return text is not null && int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int number) ? number : null;
        }

        /// <summary>
        /// La première valeur d'un attribut interprétée comme un nombre entier long.
        /// </summary>
        public long? GetInt64(string name)
        {
            string? text = this.GetFirstString(name);
            return text is not null && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long number) ? number : null;
        }

        /// <summary>
        /// Le SID de l'objet (ou d'un attribut au choix) sous forme de texte.
        /// </summary>
        public string? GetSidString(string name = "objectSid")
        {
            IReadOnlyList<object?> values = this.GetValues(name);
            if (values.Count == 0)
            {
                return null;
            }

            return values[0] is string text ? text : FormatSid((byte[])values[0]!);
        }

        /// <summary>
        /// Décode les octets bruts d'un SID en sa forme canonique S-1-x-y-...
        /// </summary>
        public static string? FormatSid(byte[]? bytes)
        {
            if (bytes is null || bytes.Length < 8)
            {
                return null;
            }

            int revision = bytes[0];
            int count = bytes[1];
            // The count byte says how many four-byte sub-authorities follow the 8-byte header. A
            // buffer too short for them yields null instead of reading past the end.
            if (bytes.Length < 8 + (4 * count))
            {
                return null;
            }

            // The security identifier authority is six big-endian bytes (2 to 7), but each
            // sub-authority that follows is four little-endian bytes. For example, revision 1,
            // count 2, authority bytes 00 00 00 00 00 05 and sub-authority bytes 20 00 00 00, 20
            // 02 00 00 give 1-5-32-544 after the prefix.
            ulong authority = 0UL;
            for (int index = 2; index < 8; index++)
            {
                authority = (authority << 8) | bytes[index];
            }

            System.Text.StringBuilder builder = new(Messages.lX());
            builder.Append(revision.ToString(CultureInfo.InvariantCulture)).Append('-').Append(authority.ToString(CultureInfo.InvariantCulture));
            for (int part = 0; part < count; part++)
            {
                uint subAuthority = (uint)(bytes[8 + (4 * part)] | (bytes[9 + (4 * part)] << 8) | (bytes[10 + (4 * part)] << 16) | (bytes[11 + (4 * part)] << 24));
                builder.Append('-').Append(subAuthority.ToString(CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Convertit une forme canonique S-1-x-y-... de SID en ses octets bruts.
        /// </summary>
        public static byte[] ParseSid(string sid)
        {
            string[] parts = sid.Split('-');
            if (parts.Length < 3 || !string.Equals(parts[0], Messages.lx(), StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException(Messages.lY() + sid);
            }

            // The first three parts are the prefix, the revision and the authority, and every
            // later part is one sub-authority. For example, five parts give 2 sub-authorities and
            // a 16-byte buffer.
            int count = parts.Length - 3;
            byte[] bytes = new byte[8 + (4 * count)];
            bytes[0] = byte.Parse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture);
            bytes[1] = (byte)count;
            ulong authority = ulong.Parse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture);
            // This writes the authority low byte first into bytes 7 down to 2, so it is stored
            // big-endian. Only its low six bytes are kept.
            for (int index = 0; index < 6; index++)
            {
                bytes[7 - index] = (byte)(authority & 0xFF);
                authority >>= 8;
            }

            for (int part = 0; part < count; part++)
            {
                uint subAuthority = uint.Parse(parts[3 + part], NumberStyles.None, CultureInfo.InvariantCulture);
                bytes[8 + (4 * part)] = (byte)(subAuthority & 0xFF);
                bytes[9 + (4 * part)] = (byte)((subAuthority >> 8) & 0xFF);
                bytes[10 + (4 * part)] = (byte)((subAuthority >> 16) & 0xFF);
                bytes[11 + (4 * part)] = (byte)((subAuthority >> 24) & 0xFF);
            }

            return bytes;
        }

        /// <summary>
        /// Interprète un attribut en temps de fichier Windows comme une date.
        /// </summary>
        public CalendarDate? GetFileTime(string name)
        {
            long? fileTime = this.GetInt64(name);
            // This rejects null, zero and negative values as well as long.MaxValue.
            if (fileTime is not > 0 || fileTime == long.MaxValue)
            {
                return null;
            }

            // DateTime.FromFileTime converts to local time and throws for values beyond DateTime's
            // range. Such values give null instead of an exception.
            try
            {
                return CalendarDate.FromDateTime(DateTime.FromFileTime(fileTime.Value));
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// Interprète un attribut GeneralizedTime, supposé UTC en l'absence de fuseau explicite.
        /// </summary>
        public DateTimeOffset? GetGeneralizedTime(string name)
        {
            string? text = this.GetFirstString(name);
            // A text without an explicit offset is read as UTC.
            return text is not null
                && DateTimeOffset.TryParseExact(
                    text,
                    new[] { Messages.ly(), Messages.lZ(), Messages.lz() },
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out DateTimeOffset moment)
                ? moment
                : null;
        }
    }

    /// <summary>
    /// Erreur remontée de l'annuaire Active Directory.
    /// </summary>
    public sealed class DirectoryException : Exception
    {
        private readonly int? resultCode;
        private readonly int? subCode;
        private readonly bool isRetryable;

        /// <summary>
        /// Le code de résultat LDAP, s'il est connu.
        /// </summary>
        public int? ResultCode() => resultCode;

        /// <summary>
        /// Le sous-code d'erreur, s'il est connu.
        /// </summary>
        public int? SubCode() => subCode;

        /// <summary>
        /// Vrai si l'opération peut être retentée.
        /// </summary>
        public bool IsRetryable() => isRetryable;

        public DirectoryException(string message, int? resultCode = null, int? subCode = null, bool isRetryable = false, Exception? interne = null)
            : base(message, interne)
        {
            this.resultCode = resultCode;
            this.subCode = subCode;
            this.isRetryable = isRetryable;
        }

        /// <summary>
        /// Le code de résultat mis en forme, ou <c>null</c> si aucun code n'est connu.
        /// </summary>
        public string? ResultCodeText() => this.ResultCode() is int code ? code.ToString(Messages.MA(), CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Les informations publiées par un serveur d'annuaire.
    /// </summary>
    public sealed class DirectoryServerInfo
    {
        private readonly string defaultNamingContext;
        private readonly string schemaNamingContext;
        private readonly string configurationNamingContext;
        private readonly string dnsHostName;
        private readonly string serverName;
        private readonly IReadOnlyList<string> supportedControls;
        private readonly bool isFunctional;
        private readonly long highestCommittedUsn;

        public const string SupportedControlOid = "1.2.840.113556.1.4.1920";

        /// <summary>
        /// Le contexte de nommage par défaut.
        /// </summary>
        public string DefaultNamingContext() => defaultNamingContext;

        /// <summary>
        /// Le contexte de nommage du schéma.
        /// </summary>
        public string SchemaNamingContext() => schemaNamingContext;

        /// <summary>
        /// Le contexte de nommage de la configuration.
        /// </summary>
        public string ConfigurationNamingContext() => configurationNamingContext;

        /// <summary>
        /// Le nom DNS de l'hôte.
        /// </summary>
        public string DnsHostName() => dnsHostName;

        /// <summary>
        /// Le nom du serveur.
        /// </summary>
        public string ServerName() => serverName;

        /// <summary>
        /// Les OIDs des contrôles pris en charge par le serveur.
        /// </summary>
        public IReadOnlyList<string> SupportedControls() => supportedControls;

        /// <summary>
        /// Vrai si le serveur est opérationnel.
        /// </summary>
        public bool IsFunctional() => isFunctional;

        /// <summary>
        /// Le plus grand USN validé par le serveur.
        /// </summary>
        public long HighestCommittedUsn() => highestCommittedUsn;

        /// <summary>
        /// Crée les informations d'un serveur d'annuaire.
        /// </summary>
        public DirectoryServerInfo(
            string defaultNamingContext,
            string schemaNamingContext,
            string configurationNamingContext,
            string dnsHostName,
            string serverName,
            IReadOnlyList<string> supportedControls,
            bool isFunctional,
            long highestCommittedUsn)
        {
            this.defaultNamingContext = defaultNamingContext;
            this.schemaNamingContext = schemaNamingContext;
            this.configurationNamingContext = configurationNamingContext;
            this.dnsHostName = dnsHostName;
            this.serverName = serverName;
            this.supportedControls = supportedControls;
            this.isFunctional = isFunctional;
            this.highestCommittedUsn = highestCommittedUsn;
        }

        /// <summary>
        /// Vrai si le serveur annonce le contrôle recherché parmi ses contrôles pris en charge.
        /// </summary>
        public bool HasPagingControl()
        {
            foreach (string control in this.SupportedControls())
            {
                if (string.Equals(control, Messages.Ma(), StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }

	/// <summary>
	/// None is 0, the default for an unset AdjustmentKind field, so an uninitialized value reads as
	/// None.
	/// </summary>
	public enum AdjustmentKind {
		None,
		Primary,
		Secondary
	}

	/// <summary>
	/// Values run from 0 to 2 in declared order, so reordering changes any value already stored or
	/// compared numerically.
	/// </summary>
	public enum ResultCode {
		Success,
		Warning,
		Failure
	}
}
