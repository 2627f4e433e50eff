/*
 * Reads a workbook byte stream made of length-prefixed records and builds a PackageIndex of sheet
 * names and cell grids. OpenWorkbook pulls the stream out of a compound file and hands it to
 * ParseWorkbook. ParseWorkbook walks the records in order, joins continuation chunks onto the
 * record before them, and wraps each joined record in a RecordStream. Record handlers then decode
 * cells into the current CellGrid. The version, code page, shared string table, number formats and
 * cell-format list all come from earlier records and are shared with later handlers, so record
 * order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace App.Columns
{
    static class BiffReader
    {
        /// <summary>
        /// Cursor over one joined record: the record's own bytes followed by any continuation
        /// chunks. It carries the version and code page that ParseWorkbook had when the record was
        /// read.
        /// </summary>
        sealed class RecordStream
        {
            public readonly byte[] Data;
            /// <summary>
            /// Start offset of each joined chunk inside Data. Index 0 is always present for the
            /// record's own bytes. ReadChars treats any of these offsets as a point where a new
            /// one-byte wide/narrow flag appears.
            /// </summary>
            public readonly List<int> ContinueOffsets;

            /// <summary>
            /// Index of the next unread byte in Data. Each reader advances it by exactly the bytes
            /// it consumed.
            /// </summary>
            public int Position;
            /// <summary>
            /// Defaults to 8, which selects the flag-byte string layouts; values 2 to 5 switch the
            /// string readers to plain code-page bytes.
            /// </summary>
            public int BiffVersion = 8;
            /// <summary>
            /// 1200 means UTF-16 and is the only value DecodeChar passes through without
            /// StringDecoder.
            /// </summary>
            public int CodePage = 1200;

            public RecordStream(byte[] data, List<int> continueOffsets)
            {
                this.Data = data;
                this.ContinueOffsets = continueOffsets;
            }

            /// <summary>
            /// Every reader throws DocumentFormatException instead of reading past Data, so a short
            /// record ends parsing with an error rather than an index exception.
            /// </summary>
            public int ReadByte()
            {
                if (Position >= Data.Length)
                {
                    throw EndOfRecord();
                }
                return Data[Position++];
            }

            /// <summary>
            /// Little-endian: bytes 0x34, 0x12 give 0x1234.
            /// </summary>
            public int ReadUInt16()
            {
                if (Position + 2 > Data.Length)
                {
                    throw EndOfRecord();
                }
                var value = (Data[Position] | (Data[Position + 1] << 8));
                Position += 2;
                return value;
            }

            /// <summary>
            /// The four bytes are assembled as an int and then reinterpreted, so bytes FF FF FF FF
            /// give 4294967295 and not -1.
            /// </summary>
            public UInt32 ReadUInt32()
            {
                if (Position + 4 > Data.Length)
                {
                    throw EndOfRecord();
                }
                var value = (int)(Data[Position] | (Data[Position + 1] << 8) | (Data[Position + 2] << 16) | (Data[Position + 3] << 24));
                Position += 4;
                return (UInt32)value;
            }

            /// <summary>
            /// Unlike the other readers, this throws the record-too-short message.
            /// </summary>
            public double ReadDouble()
            {
                if (Position + 8 > Data.Length)
                {
                    throw new DocumentFormatException(Resources.Messages.RecordTooShort());
                }
                var value = BitConverter.ToDouble(Data, Position);
                Position += 8;
                return value;
            }

            private static DocumentFormatException EndOfRecord()
            {
                return new DocumentFormatException(Resources.Messages.UnexpectedEndOfRecord());
            }

            /// <summary>
            /// Turns one character code into a string. With UTF-16 the code is the char itself.
            /// Otherwise the low and high bytes are decoded in the current code page and only the
            /// first character is kept; for a narrow char the high byte is 0.
            /// </summary>
            public string DecodeChar(int code)
            {
                if (CodePage == 1200)
                {
                    return ((char)code).ToString();
                }
                return StringDecoder.Decode(CodePage, new byte[] { (byte)(code & 0xFF), (byte)(code >> 8) }).Substring(0, 1);
            }

            /// <summary>
            /// Reads count characters, each one byte when wide is false and two bytes when it is
            /// true. Before each character it checks whether offset sits on a chunk start. If it
            /// does, the byte there is a new wide flag: Position moves past it and the remaining
            /// count - i characters are read recursively with that width, then appended to what was
            /// already read. With no boundary, reading 3 narrow chars from Position 10 leaves
            /// Position at 13.
            /// </summary>
            public string ReadChars(int count, bool wide) {
                var offset = this.Position;
                var builder = new StringBuilder();

                for (int i = 0; i < count; i++)
                {
                    if (ContinueOffsets.IndexOf(offset) != -1)
                    {
                        if (offset >= Data.Length)
                        {
                            throw EndOfRecord();
                        }
                        var flag = Data[offset];
                        this.Position = offset + 1;
                        // The recursive call has already set Position past the rest of the string,
                        // so this call returns at once and skips its own Position update.
                        return builder + ReadChars(count - i, flag != 0);
                    }

                    if (wide)
                    {
                        if (offset + 2 > Data.Length)
                        {
                            throw EndOfRecord();
                        }
                        builder.Append(DecodeChar(Data[offset] | (Data[offset + 1] << 8)));
                        offset += 2;
                    }
                    else
                    {
                        if (offset + 1 > Data.Length)
                        {
                            throw EndOfRecord();
                        }
                        builder.Append(DecodeChar(Data[offset]));
                        offset++;
                    }
                }
                // Position has not moved inside the loop, which tracked bytes through offset
                // alone, so it is advanced here by the byte count of a single-width run.
                this.Position += wide ? 2 * count : count;
                return builder.ToString();
            }

            /// <summary>
            /// Reads count raw bytes and decodes them as one block in the current code page. Used
            /// for versions 2 to 5, which have no per-string width flag.
            /// </summary>
            public string ReadBytesAsString(int count)
            {
                if (Position + count > Data.Length)
                {
                    throw EndOfRecord();
                }
                var bytes = new byte[count];
                Array.Copy(Data, Position, bytes, 0, count);
                Position += count;
                return StringDecoder.Decode(CodePage, bytes);
            }

            /// <summary>
            /// For versions 2 to 5 the count is a number of code-page bytes. From version 6 on, a
            /// flag byte comes first and any nonzero value means two-byte characters.
            /// </summary>
            public string ReadVersionedString(int count)
            {
                if (BiffVersion >= 2 && BiffVersion <= 5)
                {
                    return ReadBytesAsString(count);
                }

                var flag = ReadByte();
                return ReadChars(count, flag != 0);
            }

            /// <summary>
            /// Length is one byte for version 2 and two bytes otherwise. A zero length still skips
            /// one byte, which is the flag byte in the later layouts, and returns the empty string.
            /// </summary>
            public string ReadXlsString()
            {
                var length = BiffVersion == 2 ? ReadByte() : ReadUInt16();
                if (length == 0)
                {
                    Position++;
                    return Resources.Messages.Empty();
                }
                return ReadVersionedString(length);
            }

            /// <summary>
            /// From version 6 on this is the same as ReadXlsString. Earlier versions use a one-byte
            /// length and narrow characters decoded through DecodeChar; a zero length also skips
            /// one byte.
            /// </summary>
            public string ReadHeaderString()
            {
                if (BiffVersion > 5)
                {
                    return ReadXlsString();
                }
                var length = ReadByte();
                if (length == 0)
                {
                    Position++;
                    return Resources.Messages.Empty();
                }
                return ReadChars(length, false);
            }

            /// <summary>
            /// Reads a string with a one-byte length. From version 8 on, the code page is forced to
            /// UTF-16 while reading, and the finally block restores the saved value even when a
            /// read throws. From version 6 on, the flag byte is consumed even when the length is
            /// zero.
            /// </summary>
            public string ReadPrefixedString()
            {
                var length = ReadByte();
                var savedCodePage = CodePage;
                if (BiffVersion >= 8)
                {
                    CodePage = 1200;
                }
                try
                {
                    if (BiffVersion >= 2 && BiffVersion <= 5)
                    {
                        return length > 0 ? ReadBytesAsString(length) : Resources.Messages.Empty();
                    }

                    var flag = ReadByte();
                    return length > 0 ? ReadChars(length, flag != 0) : Resources.Messages.Empty();
                }
                finally
                {
                    CodePage = savedCodePage;
                }
            }

            /// <summary>
            /// Reads one shared-string entry: a 2-byte length, an option byte, then optional
            /// run-count and extension-size fields. Next come the characters, then the skipped run
            /// and extension data. Option bit 1 selects wide characters, 4 marks extension data and
            /// 8 marks formatting runs. For example, options 0x09 with runCount 2 read a run count,
            /// wide characters, then skip 8 bytes.
            /// </summary>
            public string ReadRichTextString()
            {
                var savedCodePage = CodePage;
                CodePage = 1200;
                try
                {
                    var length = ReadUInt16();
                    var options = ReadByte();
                    var hasExtended = (options & 4) != 0;
                    var hasRuns = (options & 8) != 0;
                    var wide = (options & 1) != 0;
                    var runCount = 0;
                    var extendedSize = 0U;
                    if (hasRuns)
                    {
                        runCount = ReadUInt16();
                    }
                    if (hasExtended)
                    {
                        extendedSize = ReadUInt32();
                    }
                    var text = length == 0 ? Resources.Messages.Empty() : ReadChars(length, wide);
                    if (hasRuns)
                    {
                        Position += 4 * runCount;
                    }
                    if (hasExtended)
                    {
                        // The cap keeps the uint-to-int cast non-negative. Position may still move
                        // past Data, and the next read then throws.
                        Position += (int)Math.Min(extendedSize, 0x3FFFFFFF);
                    }
                    return text;
                }
                finally
                {
                    CodePage = savedCodePage;
                }
            }
        }

        #region Парсинг записей расчетного документа

        /// <summary>
        /// Reads row and column, then the format index. Version 2 data, or a record whose given
        /// length is 7, uses a one-byte index masked to its low 6 bits followed by 2 skipped bytes.
        /// Other records use a 2-byte index. Callers pass 6 when the record layout has a fixed
        /// 2-byte index, and the record's real length for label and shared-string cells.
        /// </summary>
        static CellAddress ReadCellAddress(RecordStream stream, int recordLength)
        {
            var row = stream.ReadUInt16();
            var column = stream.ReadUInt16();
            int xf;
            if (stream.BiffVersion == 2 || recordLength == 0x7)
            {
                xf = stream.ReadByte() & 0x3F;
                stream.Position += 2;
            }
            else
            {
                xf = stream.ReadUInt16();
            }

            return new CellAddress
            {
                Row = row,
                Column = column,
                Xf = xf
            };
        }

        /// <summary>
        /// Location and format-list index of one cell. The formula handler keeps this object in
        /// pendingFormula until a string record arrives.
        /// </summary>
        sealed class CellAddress
        {
            public int Row;
            public int Column;
            public int Xf;
        }

        /// <summary>
        /// Decodes a 4-byte compressed number. Bit 0 means divide by 100; bit 1 set means a signed
        /// 30-bit integer in the upper bits. Otherwise the upper 30 bits are the high bits of a
        /// double whose low 34 bits are zero. For example, bytes 0A 00 00 00 give 10 &gt;&gt; 2 =
        /// 2, bytes 0B 00 00 00 give 0.02, and bytes 00 00 F0 3F give the double 1.0.
        /// </summary>
        private static double ReadRkNumber(RecordStream stream)
        {
            if (stream.Position + 4 > stream.Data.Length)
            {
                throw new DocumentFormatException(Resources.Messages.RkValueTruncated());
            }
            var b0 = stream.Data[stream.Position];
            var b1 = stream.Data[stream.Position + 1];
            var b2 = stream.Data[stream.Position + 2];
            var b3 = stream.Data[stream.Position + 3];
            stream.Position += 4;
            var divideBy100 = (b0 & 1) != 0;
            double value;
            if ((b0 & 2) == 0)
            {
                value = BitConverter.Int64BitsToDouble(((long)(b0 & 0xFC) << 32) | ((long)b1 << 40) | ((long)b2 << 48) | ((long)b3 << 56));
            }
            else
            {
                // The cast to int before the shift makes it arithmetic, so negative integers keep
                // their sign.
                value = (int)(b0 | (b1 << 8) | (b2 << 16) | (b3 << 24)) >> 2;
            }
            if (!divideBy100)
            {
                return value;
            }

            return value / 100.0;
        }

        /// <summary>
        /// A null xf leaves the cell with no format text at all. Otherwise ReferenceText gets the
        /// format code for any kind of cell, but FallbackText is computed only for numbers. Index 0
        /// goes through FormatGeneral; other indices go through the table together with the
        /// workbook flag.
        /// </summary>
        private static void ApplyFormat(TypedValue cell, CellFormatRef xf, NumberFormatTable formats, bool enabled)
        {
            if (xf == null)
            {
                return;
            }

            var formatIndex = xf.FormatIndex;
            cell.ReferenceText = formats.GetFormatCode(formatIndex);
            if (cell.Kind != Resources.Messages.NumberKind())
            {
                return;
            }

            try
            {
                cell.FallbackText = formatIndex == 0 ? NumberFormatTable.FormatGeneral(cell.Number) : formats.Format(formatIndex, cell.Number, enabled);
            }
            catch (ImportException)
            {
                cell.FallbackText = null;
            }
        }

        /// <summary>
        /// Record types that ParseWorkbook appends to the record before them. 0x812 chunks lose 4
        /// more header bytes and 0x87d/0x887 chunks lose 12 more before their data.
        /// </summary>
        private static readonly int[] ContinueRecordTypes = new[] { 0x3C, 0x436, 0x812, 0x87d, 0x887 };

        /// <summary>
        /// Main loop over records. depth counts open substreams, and only the outermost one (depth
        /// 1) stores cells. sheetNames maps the stream offset of each sheet's opening record to its
        /// name, so the opening record can look up its own name by recordStart. Version and code
        /// page start at 8 and UTF-16 and are replaced as header records arrive.
        /// </summary>
        public static PackageIndex ParseWorkbook(byte[] data)
        {
            var position = 0;
            var depth = 0;
            var formats = new NumberFormatTable();
            var sheets = new Dictionary<string, CellGrid>(StringComparer.Ordinal);
            var sheetNames = new SortedDictionary<long, string>();
            var sharedStrings = new List<string>();
            var cellFormats = new List<CellFormatRef>();
            var result = new PackageIndex();

            CellGrid currentGrid = new CellGrid();
            CellGrid unnamedGrid = null;
            string currentSheetName = Resources.Messages.Empty();
            var shiftColumns = false;
            var biffVersion = 8;
            var codePage = 1200;
            var codePageSet = false;
            (CellAddress, bool)? pendingFormula = null;

            while (position < data.Length - 1)
            {
                // Checked once per record, so a long stream can be stopped between records.
                TimeoutScope.ThrowIfExpired();

                var recordStart = position;
                int recordType = data[position] | (data[position + 1] << 8);
                position += 2;
                // Near the end of data the length falls back to 0 when only the type bytes remain,
                // or to the single remaining byte when only one is left.
                var recordLength = position == data.Length ? 0 : position + 1 < data.Length ? data[position] | (data[position + 1] << 8) : data[position];
                if (position < data.Length)
                {
                    position += Math.Min(2, data.Length - position);
                }

                // Outside every substream only an opening record may appear. Anything else ends
                // the loop, which also stops at trailing bytes after the last substream closes.
                if (depth == 0 && recordType != 9 && recordType != 0x209 && recordType != 0x409 && recordType != 0x809)
                {
                    break;
                }

                // Unhandled records, and continuation records not directly after a handled one,
                // are skipped by their declared length.
                if (!IsHandledRecord(recordType))
                {
                    position += recordLength;
                    continue;
                }

                var chunks = new List<byte[]>();
                // Clamped so a record whose length runs past the data yields a short slice; the
                // length check below then reports it.
                var recordEnd = Math.Min(data.Length, position + recordLength);
                chunks.Add(Slice(data, position, recordEnd));
                position += recordLength;

                // Keeps taking continuation records while a full 4-byte header is present. For
                // example, a 20-byte record followed by a 0x3C chunk of 10 bytes gives offsets [0,
                // 20] and 30 joined bytes.
                while (position + 4 <= data.Length && Array.IndexOf(ContinueRecordTypes, (data[position] | (data[position + 1] << 8))) > -1)
                {
                    var nextType = data[position] | (data[position + 1] << 8);
                    var nextLength = data[position + 2] | (data[position + 3] << 8);
                    var chunkStart = position + 4;
                    if (nextType == 0x812)
                    {
                        chunkStart += 4;
                    }
                    else if (nextType == 0x87d || nextType == 0x887)
                    {
                        chunkStart += 12;
                    }

                    chunks.Add(Slice(data, Math.Min(chunkStart, data.Length), Math.Min(data.Length, position + 4 + nextLength)));
                    position += 4 + nextLength;
                }

                var offsets = new List<int>();
                var totalLength = 0;
                foreach (var chunk in chunks)
                {
                    offsets.Add(totalLength);
                    totalLength += chunk.Length;
                }

                var recordData = new byte[totalLength];
                var copied = 0;
                foreach (var chunk in chunks)
                {
                    Array.Copy(chunk, 0, recordData, copied, chunk.Length);
                    copied += chunk.Length;
                }

                // Compares the joined length with the declared length of the first record only. A
                // short result can only come from data ending early.
                if (recordData.Length < recordLength)
                {
                    throw new DocumentFormatException(Resources.Messages.RecordLengthPrefix() + recordType.ToString(Resources.Messages.HexFormat(), System.Globalization.CultureInfo.InvariantCulture) + Resources.Messages.RecordLengthMiddle() + recordData.Length.ToString() + Resources.Messages.RecordLengthSuffix() + recordLength.ToString());
                }

                // The stream takes the version and code page in effect before this record, so a
                // header record does not affect its own decoding.
                var stream = new RecordStream(recordData, offsets)
                {
                    BiffVersion = biffVersion,
                    CodePage = codePage,
                };

                switch (recordType)
                {
                    case 0x22:
                        // Read as two bytes when the record has them and as one byte otherwise.
                        // Only the value 1 sets the flag, which later goes to every ApplyFormat
                        // call.
                        result.IsEnabled = (stream.Data.Length >= 2 ? stream.ReadUInt16() : stream.ReadByte()) == 1;
                        break;
                    case 0x2f:
                        throw new DocumentFormatException(Resources.Messages.EncryptedWorkbook());
                    // Stored code-page identifiers are mapped to code pages; any other value is
                    // used as is. StringDecoder accepts only 1200, 1252 and 28591, so other pages
                    // throw once a string has to be decoded.
                    case 0x42:
                        var mappedCodePage = stream.ReadUInt16();
                        switch (mappedCodePage)
                        {
                            case 0x520A:
                                mappedCodePage = 1200;
                                break;
                            case 0x8000:
                                mappedCodePage = 10000;
                                break;
                            case 0x8001:
                                mappedCodePage = 1252;
                                break;
                        }
                        codePage = mappedCodePage;
                        codePageSet = true;
                        break;
                    case 0x85:
                        if (biffVersion == 4)
                        {
                            throw new DocumentFormatException(Resources.Messages.Biff4WorkbookUnsupported());
                        }

                        // The 4-byte offset points to the sheet's opening record and becomes the
                        // key that the opening handler looks up. The next two bytes are read and
                        // dropped.
                        var sheetOffset = stream.ReadUInt32();
                        stream.ReadByte();
                        stream.ReadByte();
                        var sheetName = stream.ReadPrefixedString();
                        if (sheetName.Length == 0)
                        {
                            sheetName = Resources.Messages.DefaultSheetName();
                        }

                        // A later record for the same offset replaces the name. Because the
                        // dictionary is sorted, names come out in stream order at the end.
                        sheetNames[sheetOffset] = sheetName;
                        break;
                    case 0x9:
                    case 0x209:
                    case 0x409:
                    case 0x809:
                        var version = stream.ReadUInt16();
                        var sheetType = recordLength >= 4 ? stream.ReadUInt16() : 0;
                        // The version is decided only while it still has its starting value of 8.
                        // The older opening record types fix it directly; the 0x809 type decides
                        // it from its version field, and unknown values stay at 8.
                        if (biffVersion == 8)
                        {
                            biffVersion = recordType == 0x409 ? 4 : recordType == 0x209 ? 3 : recordType == 0x9 ? 2 :
                                version == 0x200 ? 2 : version == 0x300 ? 3 : version == 0x400 ? 4 : version == 0x500 ? 5 : version == 0x600 ? 8 : version == 0x2 ? 2 : version == 0x7 ? 2 :
                                8;
                        }

                        if (version == 0 && sheetType == 0x1000)
                        {
                            throw new DocumentFormatException(Resources.Messages.Biff4WorkbookGlobals());
                        }
                        if (biffVersion < 5)
                        {
                            throw new DocumentFormatException(Resources.Messages.UnsupportedVersionPrefix() + biffVersion.ToString() + Resources.Messages.UnsupportedVersionSuffix());
                        }

                        // A nested opening record only raises depth. The current grid stays, and
                        // StoreCell drops cells read at depth above 1.
                        if (depth++ > 0)
                        {
                            break;
                        }

                        currentGrid = new CellGrid();
                        // Older versions with no earlier code-page record fall back to 1252.
                        // codePageSet keeps this from overriding a code page that was read from
                        // the file.
                        if (biffVersion < 8 && !codePageSet)
                        {
                            codePageSet = true;
                            codePage = 1252;
                        }
                        currentSheetName = sheetNames.TryGetValue(recordStart, out var knownName) ? knownName : Resources.Messages.Empty();
                        // In such a substream, a number cell that lands on an occupied position is
                        // moved one column to the right.
                        shiftColumns = sheetType == 0x20;
                        break;
                    case 0xA:
                        // Only the close that brings depth back to 0 stores the grid. A sheet with
                        // no known name becomes the unnamed grid, and the last such one wins. A
                        // repeated name replaces the earlier grid.
                        if (--depth != 0)
                        {
                            break;
                        }

                        if (currentSheetName.Length == 0)
                        {
                            unnamedGrid = currentGrid;
                        }
                        else
                        {
                            sheets[currentSheetName] = currentGrid;
                        }
                        currentGrid = new CellGrid();
                        break;
                    // Number cell: address with a 2-byte format index, then an 8-byte double.
                    case 0x203:
                        {
                            CellAddress address = ReadCellAddress(stream, 6);
                            var number = stream.ReadDouble();
                            if (shiftColumns && currentGrid.GetCell(address.Row, address.Column) != null)
                            {
                                address.Column++;
                            }
                            var cell = TypedValue.CreateNumber(number);
                            // An out-of-range format index here gives a default format (index 0),
                            // so the number still gets General fallback text. The other cell
                            // handlers pass null and skip formatting.
                            ApplyFormat(cell, address.Xf < cellFormats.Count ? cellFormats[address.Xf] : new CellFormatRef { }, formats, result.IsEnabled);
                            StoreCell(currentGrid, depth, address, cell);
                        }
                        break;
                    // Byte value then a type byte. Type 1 makes an error cell whose code is the
                    // value; any other type makes a boolean that is true only when the value is 1.
                    case 0x205:
                        {
                            CellAddress address = ReadCellAddress(stream, 6);
                            int value = stream.ReadByte();
                            TypedValue cell;
                            if (stream.ReadByte() == 1)
                            {
                                cell = new TypedValue
                                {
                                    Kind = Resources.Messages.ErrorKind(),
                                    Number = value,
                                };
                            }
                            else
                            {
                                cell = new TypedValue
                                {
                                    Kind = Resources.Messages.BooleanKind(),
                                    Flag = value == 1,
                                };
                            }
                            ApplyFormat(cell, address.Xf < cellFormats.Count ? cellFormats[address.Xf] : null, formats, result.IsEnabled);
                            StoreCell(currentGrid, depth, address, cell);
                        }
                        break;
                    // Single compressed-number cell: row, column and format index, each 2 bytes,
                    // then 4 RK bytes.
                    case 0x27e:
                        {
                            var row = stream.ReadUInt16();
                            var column = stream.ReadUInt16();
                            var xf = stream.ReadUInt16();
                            var cell = TypedValue.CreateNumber(ReadRkNumber(stream));
                            ApplyFormat(cell, xf < cellFormats.Count ? cellFormats[xf] : null, formats, result.IsEnabled);
                            StoreCell(currentGrid, depth, new CellAddress
                            {
                                Row = row,
                                Column = column,
                                Xf = xf,
                            }, cell);
                        }
                        break;
                    // Row and first column, then 6-byte (format, RK) pairs until 2 bytes remain,
                    // then the last column. For example, columns 2 to 4 need 3 pairs, a 24-byte
                    // record, and the loop stops exactly at offset 22.
                    case 0xbd:
                        {
                            var lastOffset = stream.Data.Length - 2;
                            var row = stream.ReadUInt16();
                            var firstColumn = stream.ReadUInt16();
                            var values = new List<(int, double)>();

                            while (stream.Position < lastOffset)
                            {
                                var xf = stream.ReadUInt16();
                                values.Add((xf, ReadRkNumber(stream)));
                            }

                            // A leftover odd byte count means the pairs did not fill the space
                            // before the last column.
                            if (stream.Position != lastOffset)
                            {
                                throw new DocumentFormatException(Resources.Messages.MulRkLengthMismatch());
                            }

                            var lastColumn = stream.ReadUInt16();

                            // The number of pairs must match the column span, so values[i -
                            // firstColumn] below is always in range.
                            if (values.Count != lastColumn - firstColumn + 1)
                            {
                                throw new DocumentFormatException(Resources.Messages.MulRkCountMismatch());
                            }

                            for (var i = firstColumn; i <= lastColumn; i++)
                            {
                                var item = values[i - firstColumn];
                                var xf = item.Item1;
                                var cell = TypedValue.CreateNumber(item.Item2);
                                ApplyFormat(cell, xf < cellFormats.Count ? cellFormats[xf] : null, formats, result.IsEnabled);
                                StoreCell(currentGrid, depth, new CellAddress
                                {
                                    Row = row,
                                    Column = i,
                                    Xf = xf,
                                }, cell);
                            }
                        }
                        break;
                    // Formula cell: the 8-byte result follows the address. When bytes 6 and 7 are
                    // not 0xFFFF the result is a plain double. Otherwise byte 0 selects the kind:
                    // 0 means a string follows in the next string record, 1 is a boolean and 2 is
                    // an error code (both stored in byte 2), and 3 is empty text. Any other value
                    // gives an empty kind.
                    case 0x6:
                    case 0x206:
                    case 0x406:
                        {
                            CellAddress address = ReadCellAddress(stream, 6);
                            TypedValue cell = null;
                            var pendingString = false;
                            if (stream.Position + 8 > stream.Data.Length)
                            {
                                throw new DocumentFormatException(Resources.Messages.RecordTooShort());
                            }
                            if ((stream.Data[stream.Position + 6] | (stream.Data[stream.Position + 7] << 8)) != 0xFFFF)
                            {
                                cell = TypedValue.CreateNumber(stream.ReadDouble());
                            }
                            else
                            {
                                switch (stream.Data[stream.Position])
                                {
                                    case 0:
                                        pendingString = true;
                                        break;
                                    case 1:
                                        cell = new TypedValue
                                        {
                                            Kind = Resources.Messages.BooleanKind(),
                                            Flag = stream.Data[stream.Position + 2] == 1,
                                        };
                                        break;
                                    case 2:
                                        cell = new TypedValue
                                        {
                                            Kind = Resources.Messages.ErrorKind(),
                                            Number = stream.Data[stream.Position + 2],
                                        };
                                        break;
                                    case 3:
                                        cell = TypedValue.CreateText(Resources.Messages.Empty());
                                        break;
                                    default:
                                        cell = new TypedValue
                                        {
                                            Kind = Resources.Messages.Empty(),
                                        };
                                        break;
                                }
                                stream.Position += 8;
                            }

                            // A string result is not stored yet; the 0x207 handler stores it under
                            // the remembered address.
                            if (pendingString)
                            {
                                pendingFormula = (address, true);
                            }
                            else
                            {
                                ApplyFormat(cell, address.Xf < cellFormats.Count ? cellFormats[address.Xf] : null, formats, result.IsEnabled);
                                StoreCell(currentGrid, depth, address, cell);
                                pendingFormula = (address , false);
                            }
                        }
                        break;
                    // Needs an earlier formula record. It takes that formula's address and clears
                    // it, so a second string record with no new formula throws.
                    case 0x207:
                        {
                            var text = stream.ReadXlsString();
                            if (!pendingFormula.HasValue)
                            {
                                throw new DocumentFormatException(Resources.Messages.StringWithoutFormula());
                            }
                            var address = pendingFormula.Value.Item1;
                            var cell = TypedValue.CreateText(text);
                            ApplyFormat(cell, address.Xf < cellFormats.Count ? cellFormats[address.Xf] : null, formats, result.IsEnabled);
                            StoreCell(currentGrid, depth, address, cell);
                            pendingFormula = null;
                        }
                        break;
                    // Shared-string table: the first count is skipped and the second bounds the
                    // loop. Reading also stops when the record's bytes run out. Clearing first
                    // means a later table replaces an earlier one.
                    case 0xfc:
                        stream.ReadUInt32();
                        var stringCount = stream.ReadUInt32();
                        sharedStrings.Clear();
                        for (var i = 0U; i != stringCount && stream.Position < stream.Data.Length; i++)
                        {
                            sharedStrings.Add(stream.ReadRichTextString());
                        }
                        break;
                    case 0xfd:
                        {
                            CellAddress address = ReadCellAddress(stream, stream.Data.Length);
                            var index = stream.ReadUInt32();
                            // Indices are checked against the table as read so far, so a cell that
                            // appears before its table throws.
                            if (index >= sharedStrings.Count)
                            {
                                throw new DocumentFormatException(Resources.Messages.SharedStringIndexOutOfRange());
                            }
                            var cell = TypedValue.CreateText(sharedStrings[(int)index]);
                            ApplyFormat(cell, address.Xf < cellFormats.Count ? cellFormats[address.Xf] : null, formats, result.IsEnabled);
                            StoreCell(currentGrid, depth, address, cell);
                        }
                        break;
                    // Label cell with a length-prefixed string. Its address layout depends on the
                    // record's actual length.
                    case 0x204:
                        {
                            CellAddress address = ReadCellAddress(stream, stream.Data.Length);
                            var cell = TypedValue.CreateText(stream.ReadXlsString());
                            ApplyFormat(cell, address.Xf < cellFormats.Count ? cellFormats[address.Xf] : null, formats, result.IsEnabled);
                            StoreCell(currentGrid, depth, address, cell);
                        }
                        break;
                    // Length-prefixed text whose layout follows ReadVersionedString.
                    case 0xd6:
                        {
                            CellAddress address = ReadCellAddress(stream, 6);
                            var length = stream.ReadUInt16();
                            var cell = TypedValue.CreateText(stream.ReadVersionedString(length));
                            ApplyFormat(cell, address.Xf < cellFormats.Count ? cellFormats[address.Xf] : null, formats, result.IsEnabled);
                            StoreCell(currentGrid, depth, address, cell);
                        }
                        break;
                    // Registers a format code under its index. Number cells read later format
                    // through it.
                    case 0x41e:
                        var formatIndex = stream.ReadUInt16();
                        var formatCode = stream.ReadHeaderString();
                        formats.Register(formatCode, formatIndex);
                        break;
                    // Skips 2 bytes and keeps the next 2 as the format index. The list position is
                    // the index that cell records refer to, so these records must come before the
                    // cells.
                    case 0xe0:
                        stream.ReadUInt16();
                        cellFormats.Add(new CellFormatRef { FormatIndex = stream.ReadUInt16() });
                        break;
                }
            }

            // Names come out in stream-offset order, including any name whose substream never
            // closed and has no grid in Lookup.
            foreach (var entry in sheetNames)
            {
                result.Names.Add(entry.Value);
            }

            foreach (var sheet in sheets)
            {
                result.Lookup[sheet.Key] = sheet.Value;
            }

            // The unnamed grid is published under the default name only when no sheet names were
            // read and it holds at least one row.
            if (result.Names.Count == 0 && unnamedGrid != null && unnamedGrid.RowCount > 0)
            {
                result.Names.Add(Resources.Messages.DefaultSheetName());
                result.Lookup[Resources.Messages.DefaultSheetName()] = unnamedGrid;
            }

            return result;
        }

        /// <summary>
        /// Must list every type the switch handles plus the substream openers, since unlisted types
        /// are skipped before the switch is reached.
        /// </summary>
        private static bool IsHandledRecord(int recordType)
        {
            switch (recordType)
            {
                case 6:
                case 9:
                case 10:
                case 0x22:
                case 0x2F:
                case 0x42:
                case 0x85:
                case 0xbd:
                case 0xd6:
                case 0xe0:
                case 0xfc:
                case 0xfd:
                case 0x203:
                case 0x204:
                case 0x205:
                case 0x206:
                case 0x207:
                case 0x209:
                case 0x27e:
                case 0x406:
                case 0x409:
                case 0x41e:
                case 0x809:
                    return true;
            }
            return false;
        }

        sealed class CellFormatRef
        {
            public int FormatIndex;
        }

        /// <summary>
        /// Cells found inside nested substreams (depth above 1) are dropped; cells at depth 0 or 1
        /// are stored.
        /// </summary>
        private static void StoreCell(CellGrid grid, int depth, CellAddress address, TypedValue cell)
        {
            if (depth > 1)
            {
                return;
            }

            grid.SetCell(address.Row, address.Column, cell);
        }

        /// <summary>
        /// Copies bytes [start, end). An empty or inverted range gives an empty array, which
        /// happens when clamped bounds meet at the end of data.
        /// </summary>
        private static byte[] Slice(byte[] data, int start, int end)
        {
            if (end <= start)
            {
                return new byte[0];
            }
            var bytes = new byte[end - start];
            Array.Copy(data, start, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Refuses files that have an encryption stream, then uses the first of the two workbook
        /// stream names that exists. Throws when neither is present.
        /// </summary>
        public static PackageIndex OpenWorkbook(CompoundFileReader reader)
        {
            if (reader.Exists(Resources.Messages.EncryptionInfoStream()))
            {
                throw new DocumentFormatException(Resources.Messages.EncryptedWorkbook());
            }
            var workbookData = reader.ReadEntryBytes(Resources.Messages.WorkbookStream()) ?? reader.ReadEntryBytes(Resources.Messages.BookStream());
            if (workbookData == null)
            {
                throw new DocumentFormatException(Resources.Messages.WorkbookStreamMissing());
            }
            return ParseWorkbook(workbookData);
        }

        /// <summary>
        /// Supports exactly three code pages and throws for any other, naming the page in the
        /// message.
        /// </summary>
        private static class StringDecoder
        {
            public static string Decode(int codePage, byte[] bytes)
            {
                switch (codePage)
                {
                    case 1200:
                        return Encoding.Unicode.GetString(bytes);
                    case 1252:
                        return Core.Encodings.Windows1252().GetString(bytes);
                    case 28591:
                        return Core.Encodings.Latin1().GetString(bytes);
                }
                throw new DocumentFormatException(Resources.Messages.UnsupportedCodePagePrefix() + codePage.ToString() + Resources.Messages.UnsupportedCodePageSuffix());
            }
        }

        #endregion
    }
}
