/*
 * Writes and reads binary self-relative security descriptors whose DACL holds only access-denied
 * ACEs, for the deletion-protection builders. BuildDescriptor lays out the header, ACL and ACEs in
 * little-endian order using the helpers at the end. ReadDenials walks the same layout back into
 * SID and mask pairs. HasDenial and IsProtectedFromDeletion then test those pairs against the SID
 * from Messages.mu().
 */
using System;
using System.Collections.Generic;
using Directory;
using Messages = Resources.Messages;

namespace Reporting
{
    public static class ValueCodec
    {
        public const uint DeleteRight = 65536u;
        public const uint DeleteTreeRight = 64u;
        public const uint DeleteChildRight = 2u;
        public const string EveryoneSid = "S-1-1-0";
        private const int AccessDeniedAceType = 1;

        /// <summary>
        /// 65600 is DeleteRight | DeleteTreeRight (65536 + 64). When protection is disabled the
        /// result is still a valid descriptor with an empty DACL.
        /// </summary>
        public static byte[] BuildDeletionProtection(bool enabled)
        {
            return BuildDescriptor(enabled ? new KeyValuePair<string, uint>[1]
            {
                new KeyValuePair<string, uint>(Messages.mu(), 65600u)
            } : Array.Empty<KeyValuePair<string, uint>>());
        }

        public static byte[] BuildChildDeletionProtection(bool enabled)
        {
            // Denies only DeleteChildRight (2) to the same SID.
            return BuildDescriptor(enabled ? new KeyValuePair<string, uint>[1]
            {
                new KeyValuePair<string, uint>(Messages.mu(), 2u)
            } : Array.Empty<KeyValuePair<string, uint>>());
        }

        public static byte[] BuildDescriptor(IReadOnlyList<KeyValuePair<string, uint>> refus)
        {
            List<byte[]> aces = new List<byte[]>();
            int acesLength = 0;
            foreach (KeyValuePair<string, uint> denial in refus)
            {
                byte[] sid = SearchEntry.ParseSid(denial.Key);
                // Each ACE is an 8-byte header (type, flags, size, mask) followed by the SID, so a
                // 12-byte SID gives a 20-byte ACE.
                byte[] ace = new byte[8 + sid.Length];
                ace[0] = 1;
                ace[1] = 0;
                WriteUInt16(ace, 2, (ushort)ace.Length);
                WriteUInt32(ace, 4, denial.Value);
                sid.CopyTo(ace, 8);
                aces.Add(ace);
                acesLength += ace.Length;
            }
            // The ACL header adds 8 bytes and the descriptor header 20. With one 20-byte ACE the
            // ACL is 28 bytes and the descriptor 48; with no denials the descriptor is 28 bytes
            // and holds an empty ACL.
            int aclLength = 8 + acesLength;
            byte[] descriptor = new byte[20 + aclLength];
            descriptor[0] = 1;
            descriptor[1] = 0;
            // 32772 is 0x8004, the self-relative and DACL-present control bits. The owner, group
            // and SACL offsets stay zero, and the DACL starts right after the 20-byte header.
            WriteUInt16(descriptor, 2, (ushort)32772);
            WriteUInt32(descriptor, 4, 0u);
            WriteUInt32(descriptor, 8, 0u);
            WriteUInt32(descriptor, 12, 0u);
            WriteUInt32(descriptor, 16, 20u);
            // The ACL header is revision 4, a reserved byte, the total ACL size, the ACE count and
            // two reserved bytes, so the ACEs begin at offset 28.
            descriptor[20] = 4;
            descriptor[21] = 0;
            WriteUInt16(descriptor, 22, (ushort)aclLength);
            WriteUInt16(descriptor, 24, (ushort)aces.Count);
            WriteUInt16(descriptor, 26, (ushort)0);
            int offset = 28;
            foreach (byte[] ace in aces)
            {
                ace.CopyTo(descriptor, offset);
                offset += ace.Length;
            }
            return descriptor;
        }

        public static bool IsProtectedFromDeletion(byte[] descriptor)
        {
            return HasDenial(descriptor, 65600u);
        }

        public static bool HasDenial(byte[] descriptor, uint mask)
        {
            // A match needs every bit of mask inside one ACE for that SID, with the SID compared
            // case-insensitively. For example, one ACE with 65536 and another with 64 do not
            // together satisfy 65600.
            foreach (KeyValuePair<string, uint> denial in ReadDenials(descriptor))
            {
                if (string.Equals(denial.Key, Messages.mu(), StringComparison.OrdinalIgnoreCase) && (denial.Value & mask) == mask)
                {
                    return true;
                }
            }
            return false;
        }

        public static IReadOnlyList<KeyValuePair<string, uint>> ReadDenials(byte[] descriptor)
        {
            List<KeyValuePair<string, uint>> denials = new List<KeyValuePair<string, uint>>();
            // A descriptor that is not revision 1, is shorter than the header or lacks the
            // DACL-present bit (4) yields an empty list instead of an exception.
            if (descriptor == null || descriptor.Length < 20 || descriptor[0] != 1)
            {
                return denials;
            }
            if ((ReadUInt16(descriptor, 2) & 4) == 0)
            {
                return denials;
            }
            int aclOffset = (int)ReadUInt32(descriptor, 16);
            // A DACL offset that reads as a negative int, or that leaves no room for the 8-byte
            // ACL header, is treated as no DACL.
            if (aclOffset <= 0 || aclOffset + 8 > descriptor.Length)
            {
                return denials;
            }
            int aceCount = ReadUInt16(descriptor, aclOffset + 4);
            int offset = aclOffset + 8;
            // Stops at the first ACE whose header or declared size runs past the buffer, and
            // returns what was read so far. A size below 8 also stops the loop, because such an
            // ACE could not advance past its own header.
            for (int index = 0; index < aceCount; index++)
            {
                if (offset + 8 > descriptor.Length)
                {
                    break;
                }
                int aceType = descriptor[offset];
                int aceSize = ReadUInt16(descriptor, offset + 2);
                if (aceSize < 8 || offset + aceSize > descriptor.Length)
                {
                    break;
                }
                // Only access-denied ACEs are collected, and other ACE types are skipped by their
                // size. SIDs that FormatSid cannot render are left out.
                if (aceType == 1)
                {
                    uint mask = ReadUInt32(descriptor, offset + 4);
                    byte[] sid = new byte[aceSize - 8];
                    Array.Copy(descriptor, offset + 8, sid, 0, sid.Length);
                    string sidText = SearchEntry.FormatSid(sid);
                    if (sidText != null)
                    {
                        denials.Add(new KeyValuePair<string, uint>(sidText, mask));
                    }
                }
                offset += aceSize;
            }
            return denials;
        }

        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            // Writes the low byte first, matching the byte order that ReadUInt16 and ReadUInt32
            // expect.
            buffer[offset] = (byte)(value & 0xFF);
            buffer[offset + 1] = (byte)(value >> 8);
        }

        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value & 0xFFu);
            buffer[offset + 1] = (byte)((value >> 8) & 0xFFu);
            buffer[offset + 2] = (byte)((value >> 16) & 0xFFu);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        private static ushort ReadUInt16(byte[] buffer, int offset)
        {
            return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
        }

        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            return buffer[offset] | (uint)(buffer[offset + 1] << 8) | (uint)(buffer[offset + 2] << 16) | (uint)(buffer[offset + 3] << 24);
        }
    }
}
