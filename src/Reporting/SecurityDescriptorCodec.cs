/*
 * Reads and rewrites Windows self-relative security descriptors, mainly to add or remove an
 * explicit deny ACE for the Everyone SID with a given access mask. Parse splits a blob into header
 * fields, owner and group SIDs, a raw SACL copy and DACL entries that keep their raw bytes.
 * Serialize packs these parts again and recomputes every offset and length. Each public codec
 * method parses first, so malformed input surfaces as FormatException. ErrorDetails is an
 * immutable error record, and LdapErrorMapper turns System.DirectoryServices.Protocols exceptions
 * into DirectoryException values with parsed codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Reporting
{
    public static class SecurityDescriptorCodec
    {
        private const byte AccessAllowedAceType = 0;

        private const byte AccessDeniedAceType = 1;

        private const byte AccessAllowedObjectAceType = 5;

        private const byte AccessDeniedObjectAceType = 6;

        private const byte InheritedAceFlag = 16;

        private const ushort SelfRelativeControl = 32768;

        private const ushort DaclPresentControl = 4;

        private const int HeaderLength = 20;

        private const int AclHeaderLength = 8;

        private const byte DefaultAclRevision = 4;

        /// <summary>
        /// Compared byte for byte against parsed SIDs and copied into new deny entries. Its 12
        /// bytes match the length ReadSid computes from its second byte, 8 + 4 * 1.
        /// </summary>
        private static readonly byte[] EveryoneSidBytes = new byte[12]
        {
            1,
            1,
            0,
            0,
            0,
            0,
            0,
            1,
            0,
            0,
            0,
            0
        };

        public const int MaxBlobLength = 65536;

        public const int ExtendedFlagBits = 64;

        public const int DaclSecurityFlag = 2;

        /// <summary>
        /// 65600 is 0x10040, the bits 64 and 65536 together. HasDenyEveryone requires every bit of
        /// the mask to be present.
        /// </summary>
        public const int AllSecurityFlags = 65600;

        public const string WorldSid = "S-1-1-0";

        /// <summary>
        /// One ACE as found in the DACL. RawBytes holds the whole entry including its 4-byte
        /// header, so the access mask sits at offset 4 and, for object ACE types, the object flags
        /// sit at offset 8. Sid is a separate copy and stays null for types the parser does not
        /// decode.
        /// </summary>
        private sealed class AccessControlEntry
        {
            public byte AceType;

            public byte AceFlags;

            public byte[] RawBytes = Array.Empty<byte>();

            public byte[] Sid;

            /// <summary>
            /// True for types 0, 1, 5 and 6, the only types whose mask is read or written. Other
            /// types report mask 0 and ignore SetAccessMask.
            /// </summary>
            public bool CarriesAccessMask()
            {
                if (AceType != 0 && AceType != 1 && AceType != 5)
                {
                    return AceType == 6;
                }
                return true;
            }

            public int GetAccessMask()
            {
                if (!CarriesAccessMask())
                {
                    return 0;
                }
                return ReadInt32(RawBytes, 4);
            }

            /// <summary>
            /// Writes straight into RawBytes, which Serialize copies out verbatim, so the change
            /// reaches the output without rebuilding the entry.
            /// </summary>
            public void SetAccessMask(int mask)
            {
                if (CarriesAccessMask())
                {
                    WriteInt32(RawBytes, 4, mask);
                }
            }

            public bool IsInherited()
            {
                return (AceFlags & 0x10) != 0;
            }

            /// <summary>
            /// Matches a plain deny ACE (type 1), or an object deny ACE (type 6) whose object flags
            /// are 0 so no object-type GUID narrows it. In both cases the SID must equal the
            /// Everyone bytes.
            /// </summary>
            public bool IsDeniedEveryone()
            {
                if ((AceType == 1 || (AceType == 6 && ReadInt32(RawBytes, 8) == 0)) && Sid != null)
                {
                    return BytesEqual(Sid, EveryoneSidBytes);
                }
                return false;
            }
        }

        /// <summary>
        /// Parsed descriptor. A null AccessEntries means the blob has no DACL, because the flag is
        /// clear or the offset is zero; the public methods treat this apart from an empty DACL.
        /// </summary>
        private sealed class SecurityDescriptorData
        {
            public byte Revision;

            public byte ReservedByte;

            public ushort Control;

            public byte[] OwnerSid;

            public byte[] GroupSid;

            public byte[] Sacl;

            public byte AclRevision;

            public List<AccessControlEntry> AccessEntries;
        }

        /// <summary>
        /// Little-endian readers: the bytes 0x00, 0x80 give 0x8000. ReadInt32 returns a negative
        /// int when the top byte is 0x80 or more, and the offset checks reject such values.
        /// </summary>
        private static ushort ReadUInt16(byte[] bytes, int offset) => (ushort)(bytes[offset] | (bytes[offset + 1] << 8));

        private static int ReadInt32(byte[] bytes, int offset) => bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24);

        private static void WriteUInt16(byte[] bytes, int offset, int value)
        {
            bytes[offset] = (byte)((uint)value & 0xFFu);
            bytes[offset + 1] = (byte)((uint)(value >> 8) & 0xFFu);
        }

        private static void WriteInt32(byte[] bytes, int offset, int value)
        {
            bytes[offset] = (byte)((uint)value & 0xFFu);
            bytes[offset + 1] = (byte)((uint)(value >> 8) & 0xFFu);
            bytes[offset + 2] = (byte)((uint)(value >> 16) & 0xFFu);
            bytes[offset + 3] = (byte)((uint)(value >> 24) & 0xFFu);
        }

        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
            {
                return false;
            }
            for (int index = 0; index < left.Length; index++)
            {
                if (left[index] != right[index])
                {
                    return false;
                }
            }
            return true;
        }

        private static FormatException CreateFormatError(string detail) => new FormatException(Resources.Messages.Qt() + detail + Resources.Messages.jW());

        /// <summary>
        /// Returns a copy of the SID at offset after three checks: the 8-byte fixed part fits, the
        /// sub-authority count in the second byte is at most 15, and the total 8 + 4 * count fits.
        /// For example, two sub-authorities give 16 bytes.
        /// </summary>
        private static byte[] ReadSid(byte[] bytes, int offset)
        {
            if (offset < 0 || offset + 8 > bytes.Length)
            {
                throw CreateFormatError(Resources.Messages.QU());
            }
            int subAuthorityCount = bytes[offset + 1];
            if (subAuthorityCount > 15)
            {
                throw CreateFormatError(Resources.Messages.Qu());
            }
            int length = 8 + 4 * subAuthorityCount;
            if (offset + length > bytes.Length)
            {
                throw CreateFormatError(Resources.Messages.QV());
            }
            byte[] sid = new byte[length];
            Array.Copy(bytes, offset, sid, 0, length);
            return sid;
        }

        /// <summary>
        /// Requires the 20-byte header, revision 1 and the self-relative control bit 0x8000. The
        /// four offsets at bytes 4, 8, 12 and 16 locate owner, group, SACL and DACL, and an offset
        /// of zero means that part is absent.
        /// </summary>
        private static SecurityDescriptorData Parse(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(Resources.Messages.z());
            }
            if (bytes.Length < 20)
            {
                throw CreateFormatError(Resources.Messages.Qv());
            }
            SecurityDescriptorData descriptor = new SecurityDescriptorData
            {
                Revision = bytes[0],
                ReservedByte = bytes[1],
                Control = ReadUInt16(bytes, 2)
            };
            if (descriptor.Revision != 1)
            {
                throw CreateFormatError(Resources.Messages.QW() + descriptor.Revision.ToString(CultureInfo.InvariantCulture));
            }
            if ((descriptor.Control & 0x8000) == 0)
            {
                throw CreateFormatError(Resources.Messages.Qw());
            }
            int ownerOffset = ReadInt32(bytes, 4);
            int groupOffset = ReadInt32(bytes, 8);
            int saclOffset = ReadInt32(bytes, 12);
            int daclOffset = ReadInt32(bytes, 16);
            if (ownerOffset != 0)
            {
                descriptor.OwnerSid = ReadSid(bytes, ownerOffset);
            }
            if (groupOffset != 0)
            {
                descriptor.GroupSid = ReadSid(bytes, groupOffset);
            }
            // The SACL is kept as opaque bytes so Serialize can write it back unchanged.
            if (saclOffset != 0)
            {
                descriptor.Sacl = ReadAcl(bytes, saclOffset);
            }
            // Entries are parsed only when the DACL-present bit (4) is set and the offset is
            // non-zero; otherwise AccessEntries stays null. The ACL revision byte is kept for
            // Serialize.
            if ((descriptor.Control & 4) != 0 && daclOffset != 0)
            {
                byte[] dacl = ReadAcl(bytes, daclOffset);
                descriptor.AclRevision = dacl[0];
                descriptor.AccessEntries = ParseEntries(dacl);
            }
            return descriptor;
        }

        /// <summary>
        /// An ACL starts with an 8-byte header whose bytes 2 and 3 give the total length, entries
        /// included. The copy is cut to that length, so bytes beyond it are never parsed.
        /// </summary>
        private static byte[] ReadAcl(byte[] bytes, int offset)
        {
            if (offset < 0 || offset + 8 > bytes.Length)
            {
                throw CreateFormatError(Resources.Messages.QX());
            }
            int length = ReadUInt16(bytes, offset + 2);
            if (length < 8 || offset + length > bytes.Length)
            {
                throw CreateFormatError(Resources.Messages.Qx());
            }
            byte[] acl = new byte[length];
            Array.Copy(bytes, offset, acl, 0, length);
            return acl;
        }

        /// <summary>
        /// Reads the ACE count from ACL bytes 4 and 5, starts after the header, and advances by
        /// each ACE's own size field. Every entry must be at least its 4-byte header and must fit
        /// inside the ACL.
        /// </summary>
        private static List<AccessControlEntry> ParseEntries(byte[] acl)
        {
            int count = ReadUInt16(acl, 4);
            List<AccessControlEntry> list = new List<AccessControlEntry>(count);
            int offset = 8;
            for (int i = 0; i < count; i++)
            {
                if (offset + 4 > acl.Length)
                {
                    throw CreateFormatError(Resources.Messages.QY());
                }
                AccessControlEntry entry = new AccessControlEntry
                {
                    AceType = acl[offset],
                    AceFlags = acl[offset + 1]
                };
                int size = ReadUInt16(acl, offset + 2);
                if (size < 4 || offset + size > acl.Length)
                {
                    throw CreateFormatError(Resources.Messages.Qy());
                }
                entry.RawBytes = new byte[size];
                Array.Copy(acl, offset, entry.RawBytes, 0, size);
                if (entry.AceType == 0 || entry.AceType == 1)
                {
                    if (size < 16)
                    {
                        throw CreateFormatError(Resources.Messages.QZ());
                    }
                    // Plain ACEs hold type, flags, size and a 4-byte mask before the SID, so the
                    // SID starts at 8 and the entry must be at least 16 bytes.
                    entry.Sid = ReadSid(entry.RawBytes, 8);
                }
                else if (entry.AceType == 5 || entry.AceType == 6)
                {
                    if (size < 12)
                    {
                        throw CreateFormatError(Resources.Messages.Qz());
                    }
                    // Object ACEs add 4 flag bytes at 8, then an optional 16-byte object type GUID
                    // (flag bit 1) and an optional 16-byte inherited object type GUID (flag bit
                    // 2). With both bits set, the SID starts at 12 + 16 + 16 = 44.
                    int objectFlags = ReadInt32(entry.RawBytes, 8);
                    int sidOffset = 12 + (((objectFlags & 1) != 0) ? 16 : 0) + (((objectFlags & 2) != 0) ? 16 : 0);
                    entry.Sid = ReadSid(entry.RawBytes, sidOffset);
                }
                // Entries of other types keep a null Sid but retain their raw bytes, so Serialize
                // writes them back unchanged.
                list.Add(entry);
                offset += size;
            }
            return list;
        }

        /// <summary>
        /// Packs header, owner, group, SACL and DACL in that order with no gaps, so output offsets
        /// can differ from the input's while the content stays the same. Example: a 28-byte owner
        /// SID, no group or SACL, and one 20-byte ACE give a 28-byte ACL, owner offset 20, DACL
        /// offset 48 and a 76-byte result.
        /// </summary>
        private static byte[] Serialize(SecurityDescriptorData descriptor)
        {
            if (descriptor.AccessEntries == null)
            {
                throw CreateFormatError(Resources.Messages.qA());
            }
            int aclLength = 8;
            foreach (AccessControlEntry entry in descriptor.AccessEntries)
            {
                aclLength += entry.RawBytes.Length;
            }
            // Both values go into 16-bit fields, so anything over 65535 cannot be encoded.
            if (aclLength > 65535 || descriptor.AccessEntries.Count > 65535)
            {
                throw CreateFormatError(Resources.Messages.qa());
            }
            byte[] result = new byte[20 + (descriptor.OwnerSid?.Length ?? 0) + (descriptor.GroupSid?.Length ?? 0) + (descriptor.Sacl?.Length ?? 0) + aclLength];
            result[0] = 1;
            result[1] = descriptor.ReservedByte;
            // The self-relative and DACL-present bits are forced on because a DACL is always
            // written. An absent owner, group or SACL leaves its offset field zero, since the new
            // array starts zeroed.
            WriteUInt16(result, 2, descriptor.Control | 0x8000 | 4);
            int position = 20;
            if (descriptor.OwnerSid != null)
            {
                WriteInt32(result, 4, position);
                Array.Copy(descriptor.OwnerSid, 0, result, position, descriptor.OwnerSid.Length);
                position += descriptor.OwnerSid.Length;
            }
            if (descriptor.GroupSid != null)
            {
                WriteInt32(result, 8, position);
                Array.Copy(descriptor.GroupSid, 0, result, position, descriptor.GroupSid.Length);
                position += descriptor.GroupSid.Length;
            }
            if (descriptor.Sacl != null)
            {
                WriteInt32(result, 12, position);
                Array.Copy(descriptor.Sacl, 0, result, position, descriptor.Sacl.Length);
                position += descriptor.Sacl.Length;
            }
            WriteInt32(result, 16, position);
            // A zero ACL revision falls back to 4.
            result[position] = ((descriptor.AclRevision != 0) ? descriptor.AclRevision : ((byte)4));
            result[position + 1] = 0;
            WriteUInt16(result, position + 2, aclLength);
            WriteUInt16(result, position + 4, descriptor.AccessEntries.Count);
            WriteUInt16(result, position + 6, 0);
            position += 8;
            foreach (AccessControlEntry entry in descriptor.AccessEntries)
            {
                Array.Copy(entry.RawBytes, 0, result, position, entry.RawBytes.Length);
                position += entry.RawBytes.Length;
            }
            return result;
        }

        /// <summary>
        /// Builds a 20-byte explicit type 1 ACE for Everyone. Flags 0 mark it as not inherited, so
        /// ModifyAccessEntries can later remove it. The SID is cloned so no entry shares the static
        /// array.
        /// </summary>
        private static AccessControlEntry CreateDenyEveryoneEntry(int mask)
        {
            byte[] raw = new byte[8 + EveryoneSidBytes.Length];
            raw[0] = 1;
            raw[1] = 0;
            WriteUInt16(raw, 2, raw.Length);
            WriteInt32(raw, 4, mask);
            Array.Copy(EveryoneSidBytes, 0, raw, 8, EveryoneSidBytes.Length);
            return new AccessControlEntry
            {
                AceType = 1,
                AceFlags = 0,
                RawBytes = raw,
                Sid = (byte[])EveryoneSidBytes.Clone()
            };
        }

        /// <summary>
        /// True when any entry, inherited or not, denies Everyone every bit of mask. For example,
        /// an entry with mask 65602 satisfies both 2 and 65600, while one with only 64 satisfies
        /// neither.
        /// </summary>
        private static bool HasDenyEveryone(List<AccessControlEntry> entries, int mask)
        {
            foreach (AccessControlEntry item in entries)
            {
                if (item.IsDeniedEveryone() && (item.GetAccessMask() & mask) == mask)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A descriptor without a DACL reports false.
        /// </summary>
        public static bool HasAllSecurityFlags(byte[] bytes)
        {
            SecurityDescriptorData descriptor = Parse(bytes);
            if (descriptor.AccessEntries != null)
            {
                return HasDenyEveryone(descriptor.AccessEntries, 65600);
            }
            return false;
        }

        public static bool HasDaclSecurityFlag(byte[] bytes)
        {
            SecurityDescriptorData descriptor = Parse(bytes);
            if (descriptor.AccessEntries != null)
            {
                return HasDenyEveryone(descriptor.AccessEntries, 2);
            }
            return false;
        }

        public static bool HasAccessEntries(byte[] bytes) => Parse(bytes).AccessEntries != null;

        /// <summary>
        /// Protecting inserts a deny-Everyone ACE at the front, where explicit deny entries belong
        /// in canonical order, unless some entry, inherited included, already covers the mask.
        /// Unprotecting touches only non-inherited deny-Everyone entries that cover the whole mask.
        /// Throws InvalidOperationException when there is no DACL.
        /// </summary>
        public static byte[] ModifyAccessEntries(byte[] bytes, bool protect, bool daclOnly)
        {
            SecurityDescriptorData descriptor = Parse(bytes);
            if (descriptor.AccessEntries == null)
            {
                throw new InvalidOperationException(Resources.Messages.qB());
            }
            int mask = (daclOnly ? 2 : 65600);
            if (protect)
            {
                if (!HasDenyEveryone(descriptor.AccessEntries, mask))
                {
                    descriptor.AccessEntries.Insert(0, CreateDenyEveryoneEntry(mask));
                }
            }
            else
            {
                // Runs backwards so RemoveAt does not shift entries still to be visited.
                for (int index = descriptor.AccessEntries.Count - 1; index >= 0; index--)
                {
                    AccessControlEntry entry = descriptor.AccessEntries[index];
                    if (entry.IsInherited() || !entry.IsDeniedEveryone() || (entry.GetAccessMask() & mask) != mask)
                    {
                        continue;
                    }
                    // An entry holding only the mask bits is removed; otherwise just those bits
                    // are cleared, so mask 2 on an entry with 65602 leaves 65600. Entries holding
                    // only part of the mask were skipped above and stay as they are.
                    if ((entry.GetAccessMask() & ~mask) == 0)
                    {
                        descriptor.AccessEntries.RemoveAt(index);
                    }
                    else
                    {
                        entry.SetAccessMask(entry.GetAccessMask() & ~mask);
                    }
                }
            }
            return Serialize(descriptor);
        }

        /// <summary>
        /// Returns one line per ACE with type name, SID text, mask and flags, or a single line when
        /// there is no DACL. Unknown types print their number, and a SID that is null or cannot be
        /// formatted uses the qe text.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> DescribeAccessEntries(byte[] bytes)
        {
            SecurityDescriptorData descriptor = Parse(bytes);
            List<string> list = new List<string>();
            if (descriptor.AccessEntries == null)
            {
                list.Add(Resources.Messages.qb());
                return list;
            }
            foreach (AccessControlEntry entry in descriptor.AccessEntries)
            {
                string typeText = entry.AceType switch
                {
                    0 => Resources.Messages.qE(),
                    1 => Resources.Messages.qd(),
                    5 => Resources.Messages.qD(),
                    6 => Resources.Messages.qc(),
                    _ => Resources.Messages.qC() + entry.AceType.ToString(CultureInfo.InvariantCulture),
                };
                object sidValue;
                if (entry.Sid == null)
                {
                    sidValue = Resources.Messages.qe();
                }
                else
                {
                    string formatted = global::Directory.SearchEntry.FormatSid(entry.Sid);
                    sidValue = formatted ?? Resources.Messages.qe();
                }
                string sidText = (string)sidValue;
                list.Add(typeText + Resources.Messages.EF() + sidText + Resources.Messages.qF() + entry.GetAccessMask().ToString(Resources.Messages.MA(), CultureInfo.InvariantCulture) + Resources.Messages.qf() + entry.AceFlags.ToString(Resources.Messages.qG(), CultureInfo.InvariantCulture));
            }
            return list;
        }

        /// <summary>
        /// Builds a new descriptor with no owner, group or SACL and a DACL holding one
        /// non-inherited ACE per pair, in input order. Each key is a SID string parsed by ParseSid
        /// and each value is the access mask; the type is 1 when deny is set and 0 otherwise.
        /// Control 32772 is 0x8004, self-relative plus DACL present. An empty sequence yields an
        /// empty DACL and a 28-byte descriptor.
        /// </summary>
        public static byte[] BuildDescriptor(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, int>> aces, bool deny)
        {
            SecurityDescriptorData descriptor = new SecurityDescriptorData
            {
                Revision = 1,
                Control = 32772,
                AclRevision = 4,
                AccessEntries = new List<AccessControlEntry>()
            };
            foreach (System.Collections.Generic.KeyValuePair<string, int> ace in aces)
            {
                byte[] sid = global::Directory.SearchEntry.ParseSid(ace.Key);
                // Each ACE is the 8-byte header and mask followed by the SID, so an n-byte SID
                // gives an ACE of 8 + n bytes.
                byte[] raw = new byte[8 + sid.Length];
                raw[0] = (byte)(deny ? 1 : 0);
                WriteUInt16(raw, 2, raw.Length);
                WriteInt32(raw, 4, ace.Value);
                Array.Copy(sid, 0, raw, 8, sid.Length);
                descriptor.AccessEntries.Add(new AccessControlEntry
                {
                    AceType = raw[0],
                    AceFlags = 0,
                    RawBytes = raw,
                    Sid = sid
                });
            }
            return Serialize(descriptor);
        }
    }

    /// <summary>
    /// Immutable error record. The message must be non-null; code, category and severity are stored
    /// as given.
    /// </summary>
    public sealed class ErrorDetails
    {
        private readonly string message;

        private readonly int code;

        private readonly int category;

        private readonly int severity;

        public string GetMessage() => message;

        public int GetCode() => code;

        public int GetCategory() => category;

        public int GetSeverity() => severity;

        public ErrorDetails(string message, int code, int category, int severity)
        {
            this.message = message ?? throw new ArgumentNullException(Resources.Messages.qg());
            this.code = code;
            this.category = category;
            this.severity = severity;
        }
    }

    public static class LdapErrorMapper
    {
        private static readonly System.Text.RegularExpressions.Regex HexCodePattern = new System.Text.RegularExpressions.Regex(Resources.Messages.qI(), System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Reads the first capture group of HexCodePattern as hexadecimal, so "1F" gives 31. Empty
        /// input, no match, unparsable text, or a value above int.MaxValue such as FFFFFFFF gives
        /// null.
        /// </summary>
        public static int? ParseHexErrorCode(string serverMessage)
        {
            if (string.IsNullOrEmpty(serverMessage))
            {
                return null;
            }
            System.Text.RegularExpressions.Match match = HexCodePattern.Match(serverMessage);
            if (!match.Success)
            {
                return null;
            }
            if (uint.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var result) && result <= int.MaxValue)
            {
                return (int)result;
            }
            return null;
        }

        /// <summary>
        /// The hex code found in the server text becomes the first code of the DirectoryException
        /// and the LDAP code the second, with retryable set for the codes IsTransientCode accepts.
        /// The displayed detail prefers the server text, then the inner exception's message, then
        /// a(). A null code or an empty detail is formatted as a() as well.
        /// </summary>
        public static global::Directory.DirectoryException CreateDirectoryError(string operation, int? code, string messageServeur, Exception interne)
        {
            int? win32Code = ParseHexErrorCode(messageServeur);
            bool retryable = global::Advisor.AdErrorMessages.IsTransientCode(code);
            string text = (string.IsNullOrEmpty(messageServeur) ? (interne?.Message ?? Resources.Messages.a()) : messageServeur);
            return new global::Directory.DirectoryException(global::App.Commands.Localizer.Format(Resources.Messages.qH(), new object[] { operation, code.HasValue ? global::App.Commands.Localizer.Format(Resources.Messages.qh(), new object[] { code.Value.ToString(CultureInfo.InvariantCulture) }) : Resources.Messages.a(), string.IsNullOrEmpty(text) ? Resources.Messages.a() : (Resources.Messages.Ei() + text) }), win32Code, code, retryable, interne);
        }

        public static global::Directory.DirectoryException FromOperationException(System.DirectoryServices.Protocols.DirectoryOperationException exception, string operation)
        {
            // Response may be null, in which case no result code is passed on, and the message
            // falls back to the exception's own text.
            int? code = (exception.Response != null) ? (int)exception.Response.ResultCode : (int?)null;
            string message = exception.Response?.ErrorMessage;
            if (string.IsNullOrEmpty(message))
            {
                message = exception.Message;
            }
            return CreateDirectoryError(operation, code, message, (Exception)exception);
        }

        public static global::Directory.DirectoryException FromLdapException(System.DirectoryServices.Protocols.LdapException exception, string operation)
        {
            string text = exception.ServerErrorMessage;
            if (string.IsNullOrEmpty(text))
            {
                text = exception.Message;
            }
            return CreateDirectoryError(operation, exception.ErrorCode, text, (Exception)exception);
        }

        /// <summary>
        /// Only the two protocol exception types are converted. Any other exception returns false
        /// with erreur set to null, leaving the caller to handle it.
        /// </summary>
        public static bool TryConvertError(Exception exception, string operation, out global::Directory.DirectoryException erreur)
        {
            if (exception is System.DirectoryServices.Protocols.DirectoryOperationException operationException)
            {
                erreur = FromOperationException(operationException, operation);
                return true;
            }
            if (exception is System.DirectoryServices.Protocols.LdapException ldapException)
            {
                erreur = FromLdapException(ldapException, operation);
                return true;
            }
            erreur = null;
            return false;
        }
    }
}
