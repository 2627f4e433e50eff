using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace App.Columns
{
    /// <summary>
    /// Reads the streams of a compound file ([MS-CFB]), the container of .xls workbooks. Only the
    /// streams directly under the root storage are looked up.
    /// </summary>
    internal sealed class CompoundFileReader
    {
        private const int EndOfChain = -2;

        private static readonly byte[] Signature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        private readonly byte[] data;

        private readonly int sectorSize;

        private readonly int miniSectorSize;

        private readonly int miniStreamCutoff;

        private readonly List<int> fat = new List<int>();

        private readonly List<int> miniFat = new List<int>();

        private readonly List<DirectoryEntry> entries = new List<DirectoryEntry>();

        private byte[] miniStream;

        private sealed class DirectoryEntry
        {
            public string Name;
            public int Type;
            public int Left;
            public int Right;
            public int Child;
            public int Start;
            public long Size;
        }

        /// <summary>Throws DocumentFormatException when the data is no readable compound file.</summary>
        public CompoundFileReader(byte[] data)
        {
            this.data = data;
            if (data.Length < 512 || !ImportHelpers.StartsWithSignature(data, Signature))
            {
                throw Malformed();
            }
            int sectorShift = BitConverter.ToUInt16(data, 30);
            int miniSectorShift = BitConverter.ToUInt16(data, 32);
            if ((sectorShift != 9 && sectorShift != 12) || miniSectorShift != 6)
            {
                throw Malformed();
            }
            sectorSize = 1 << sectorShift;
            miniSectorSize = 1 << miniSectorShift;
            miniStreamCutoff = BitConverter.ToInt32(data, 56);

            // The FAT sectors: 109 in the header, the rest in the DIFAT sector chain.
            List<int> fatSectors = new List<int>();
            for (int i = 0; i < 109; i++)
            {
                fatSectors.Add(BitConverter.ToInt32(data, 76 + 4 * i));
            }
            int difat = BitConverter.ToInt32(data, 68);
            HashSet<int> seen = new HashSet<int>();
            while (difat >= 0)
            {
                if (!seen.Add(difat))
                {
                    throw Malformed();
                }
                int offset = SectorOffset(difat);
                for (int i = 0; i < sectorSize / 4 - 1; i++)
                {
                    fatSectors.Add(BitConverter.ToInt32(data, offset + 4 * i));
                }
                difat = BitConverter.ToInt32(data, offset + sectorSize - 4);
            }
            foreach (int sector in fatSectors)
            {
                if (sector < 0)
                {
                    continue;
                }
                int offset = SectorOffset(sector);
                for (int i = 0; i < sectorSize / 4; i++)
                {
                    fat.Add(BitConverter.ToInt32(data, offset + 4 * i));
                }
            }

            byte[] directory = ReadChain(BitConverter.ToInt32(data, 48), -1);
            for (int offset = 0; offset + 128 <= directory.Length; offset += 128)
            {
                int nameLength = Math.Min((int)BitConverter.ToUInt16(directory, offset + 64), 64);
                entries.Add(new DirectoryEntry
                {
                    Name = nameLength >= 2 ? Encoding.Unicode.GetString(directory, offset, nameLength - 2) : string.Empty,
                    Type = directory[offset + 66],
                    Left = BitConverter.ToInt32(directory, offset + 68),
                    Right = BitConverter.ToInt32(directory, offset + 72),
                    Child = BitConverter.ToInt32(directory, offset + 76),
                    Start = BitConverter.ToInt32(directory, offset + 116),
                    Size = sectorShift == 9 ? BitConverter.ToUInt32(directory, offset + 120) : BitConverter.ToInt64(directory, offset + 120),
                });
            }
            if (entries.Count == 0 || entries[0].Type != 5)
            {
                throw Malformed();
            }
            byte[] miniFatBytes = ReadChain(BitConverter.ToInt32(data, 60), -1);
            for (int offset = 0; offset + 4 <= miniFatBytes.Length; offset += 4)
            {
                miniFat.Add(BitConverter.ToInt32(miniFatBytes, offset));
            }
        }

        private static DocumentFormatException Malformed()
        {
            return new DocumentFormatException(Resources.Messages.CompoundFileUnreadable());
        }

        private int SectorOffset(int sector)
        {
            long offset = (long)(sector + 1) * sectorSize;
            if (sector < 0 || offset + sectorSize > data.Length)
            {
                throw Malformed();
            }
            return (int)offset;
        }

        /// <summary>The sectors of a FAT chain joined, cut to size when size is not negative.</summary>
        private byte[] ReadChain(int start, long size)
        {
            if (size > ImportHelpers.MaxFileBytes)
            {
                throw Malformed();
            }
            MemoryStream content = new MemoryStream();
            int sector = start;
            int count = 0;
            while (sector >= 0)
            {
                if (sector >= fat.Count || ++count > fat.Count)
                {
                    throw Malformed();
                }
                content.Write(data, SectorOffset(sector), sectorSize);
                sector = fat[sector];
            }
            if (sector != EndOfChain && start >= 0)
            {
                throw Malformed();
            }
            return Cut(content, size);
        }

        /// <summary>The mini sectors of a mini FAT chain joined, cut to size.</summary>
        private byte[] ReadMiniChain(int start, long size)
        {
            miniStream ??= ReadChain(entries[0].Start, entries[0].Size);
            MemoryStream content = new MemoryStream();
            int sector = start;
            int count = 0;
            while (sector >= 0)
            {
                long offset = (long)sector * miniSectorSize;
                if (sector >= miniFat.Count || ++count > miniFat.Count || offset + miniSectorSize > miniStream.Length)
                {
                    throw Malformed();
                }
                content.Write(miniStream, (int)offset, miniSectorSize);
                sector = miniFat[sector];
            }
            return Cut(content, size);
        }

        private static byte[] Cut(MemoryStream content, long size)
        {
            if (size < 0)
            {
                return content.ToArray();
            }
            if (size > content.Length)
            {
                throw Malformed();
            }
            byte[] bytes = new byte[size];
            Array.Copy(content.GetBuffer(), bytes, size);
            return bytes;
        }

        /// <summary>The stream of that name among the root storage's children (names ignore case), or null.</summary>
        private DirectoryEntry Find(string name)
        {
            Stack<int> pending = new Stack<int>();
            HashSet<int> visited = new HashSet<int>();
            pending.Push(entries[0].Child);
            while (pending.Count > 0)
            {
                int index = pending.Pop();
                if (index < 0 || index >= entries.Count || !visited.Add(index))
                {
                    continue;
                }
                DirectoryEntry entry = entries[index];
                if (entry.Type == 2 && string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
                pending.Push(entry.Left);
                pending.Push(entry.Right);
            }
            return null;
        }

        public bool Exists(string name)
        {
            return Find(name) != null;
        }

        public byte[] ReadEntryBytes(string name)
        {
            DirectoryEntry entry = Find(name);
            if (entry == null)
            {
                return null;
            }
            return entry.Size < miniStreamCutoff ? ReadMiniChain(entry.Start, entry.Size) : ReadChain(entry.Start, entry.Size);
        }
    }
}
