using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using App.Accounts;
using App.Columns;
using App.Commands;
using App.Models;
using Core;
using Models;
using Xunit;
using Document = App.Accounts.Document;
using M = Resources.Messages;

namespace ComptesAD.Tests
{
    /// <summary>
    /// Import: each kind of input read into its Document by the program's readers, its columns
    /// mapped by TableBuilder and its rows turned into accounts by CandidateBuilder.
    /// </summary>
    public class ImportTests
    {
        private static readonly ProgressReporter Clock = new Reporting2.ElapsedClock(new DateTimeOffset(2025, 9, 1, 8, 0, 0, TimeSpan.Zero));

        // The header spellings a school would ship (DonneesEmbarquees ships none), in the form
        // ImportHelpers.NormalizeKey gives them.
        private static readonly KeyedLists Headers = new KeyedLists(new Dictionary<string, IReadOnlyList<string>>
        {
            [M.dX()] = new[] { "nom" },
            [M.dx()] = new[] { "prenom" },
            [M.dY()] = new[] { "classe" },
        });

        private static readonly string[][] Pupils =
        {
            new[] { "Nom", "Prenom", "Classe" },
            new[] { "Martin", "Anne", "6A" },
            new[] { "Durand", "Paul", "6B" },
        };

        private static Document Read(Section section)
        {
            return new DocumentReader(Clock).ReadDocument(section);
        }

        private static Document ReadFile(string name, byte[] content)
        {
            return Read(new EncryptedBlob(name, content.Length, content));
        }

        /// <summary>
        /// Maps the columns and builds the accounts, as the server does after reading: the last
        /// name, first name and class fields are found, and each pupil row gives one account.
        /// </summary>
        private static void AssertAnalysed(Document document, int pupils)
        {
            SheetDefinition sheet = TableBuilder.BuildResult(document, null, Headers, Clock);
            string[] fields = sheet.Columns.Select(c => c.Key).ToArray();
            Assert.Contains(M.LastNameColumn(), fields);
            Assert.Contains(M.FirstNameColumn(), fields);
            Assert.Contains(M.ClassColumn(), fields);
            using (SigningKey key = SigningKey.FromRandom(new Reporting2.SecureRandom()))
            {
                AccountGroup group = CandidateBuilder.BuildResult(document, sheet, null, key, Clock.CurrentDate());
                Assert.Equal(pupils, group.Items().Count);
                Assert.Equal(pupils, group.Policy().Value1);
            }
        }

        private static void AssertRows(Table table, params string[][] rows)
        {
            Assert.Equal(rows, table.Rows().ToArray());
        }

        private static string ErrorOf(Action action)
        {
            return Assert.Throws<ServiceException>(action).ErrorCode();
        }

        private static byte[] Csv(string text, Encoding encoding, bool bom)
        {
            byte[] body = encoding.GetBytes(text);
            return bom ? encoding.GetPreamble().Concat(body).ToArray() : body;
        }

        private static byte[] Zip(params (string Name, string Text)[] entries)
        {
            MemoryStream stream = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach ((string name, string text) in entries)
                {
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)))
                    {
                        writer.Write(text);
                    }
                }
            }
            return stream.ToArray();
        }

        private static string Element(string name, string text)
        {
            return "<" + name + ">" + text + "</" + name + ">";
        }

        /// <summary>
        /// An XML export in the shape XmlDocumentReader reads (its element names are Messages
        /// members): one entry per pupil and the class codes of each, by id.
        /// </summary>
        private static byte[] XmlExport(params string[][] pupils)
        {
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + M.Xp() + " " + M.hb() + "=\"" + M.Xr() + "\">");
            for (int i = 0; i < pupils.Length; i++)
            {
                xml.Append("<" + M.XV() + " " + M.Xv() + "=\"" + i + "\">" + Element(M.XW(), Element(M.Xw(), pupils[i][2]) + Element(M.XX(), M.aa().ToLowerInvariant())) + "</" + M.XV() + ">");
            }
            for (int i = 0; i < pupils.Length; i++)
            {
                xml.Append("<" + M.XY() + " " + M.Xv() + "=\"" + i + "\">" + Element(M.Xy(), pupils[i][0]) + Element(M.xA(), pupils[i][1]) + "</" + M.XY() + ">");
            }
            return Encoding.UTF8.GetBytes(xml.Append("</" + M.Xp() + ">").ToString());
        }

        /// <summary>
        /// A worksheet part: text cells through the shared strings and inline, a number in a custom
        /// format and a date in the built-in format 14 on the second row, through the styles part.
        /// </summary>
        private static string Worksheet(string main, string[][] rows, List<string> strings)
        {
            StringBuilder sheet = new StringBuilder("<worksheet xmlns=\"" + main + "\"><sheetData>");
            for (int r = 0; r < rows.Length; r++)
            {
                sheet.Append("<row r=\"" + (r + 1) + "\">");
                for (int c = 0; c < 3; c++)
                {
                    string reference = (char)('A' + c) + (r + 1).ToString();
                    if (c == 2)
                    {
                        sheet.Append("<c r=\"" + reference + "\" t=\"str\"><v>" + rows[r][c] + "</v></c>");
                    }
                    else
                    {
                        sheet.Append("<c r=\"" + reference + "\" t=\"s\"><v>" + strings.Count + "</v></c>");
                        strings.Add(rows[r][c]);
                    }
                }
                sheet.Append(r == 1 ? "<c r=\"D2\" s=\"2\"><v>12.5</v></c><c r=\"E2\" s=\"1\"><v>41348</v></c></row>" : "</row>");
            }
            return sheet.Append("</sheetData></worksheet>").ToString();
        }

        /// <summary>An .xlsx package with one worksheet per sheet given, in order.</summary>
        internal static byte[] Xlsx(params (string Name, string[][] Rows)[] sheets)
        {
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string relationships = "http://schemas.openxmlformats.org/package/2006/relationships";
            List<string> strings = new List<string>();
            (string, string)[] worksheets = sheets.Select((s, i) => ("xl/worksheets/sheet" + (i + 1) + ".xml", Worksheet(main, s.Rows, strings))).ToArray();
            return Zip(new[]
            {
                ("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/sharedStrings.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sharedStrings+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/></Types>"),
                ("xl/styles.xml", "<styleSheet xmlns=\"" + main + "\"><numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"0.00\"/></numFmts>"
                    + "<cellXfs count=\"3\"><xf numFmtId=\"0\"/><xf numFmtId=\"14\" applyNumberFormat=\"1\"/><xf numFmtId=\"164\" applyNumberFormat=\"1\"/></cellXfs></styleSheet>"),
                ("xl/workbook.xml", "<workbook xmlns=\"" + main + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
                    + string.Concat(sheets.Select((s, i) => "<sheet name=\"" + s.Name + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>")) + "</sheets></workbook>"),
                ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"" + relationships + "\">"
                    + string.Concat(sheets.Select((s, i) => "<Relationship Id=\"rId" + (i + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + (i + 1) + ".xml\"/>")) + "</Relationships>"),
                ("xl/sharedStrings.xml", "<sst xmlns=\"" + main + "\">" + string.Concat(strings.Select(s => "<si><t>" + s + "</t></si>")) + "</sst>")
            }.Concat(worksheets).ToArray());
        }

        private static void Record(List<byte> stream, int type, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(p => p).ToArray();
            stream.AddRange(BitConverter.GetBytes((ushort)type));
            stream.AddRange(BitConverter.GetBytes((ushort)body.Length));
            stream.AddRange(body);
        }

        private static byte[] U16(params int[] values)
        {
            return values.SelectMany(v => BitConverter.GetBytes((ushort)v)).ToArray();
        }

        /// <summary>
        /// A one-sheet .xls file: a BIFF8 workbook stream ([MS-XLS]: BOF, BOUNDSHEET8, EOF, then
        /// the sheet's BOF, LABEL and NUMBER cells, EOF) in a version 3 compound file ([MS-CFB]).
        /// </summary>
        private static byte[] Xls()
        {
            List<byte> biff = new List<byte>();
            Record(biff, 0x0809, U16(0x0600, 0x0005, 0, 0, 0, 0, 0, 0));
            byte[] name = Encoding.Latin1.GetBytes("Classe B");
            int boundSheet = biff.Count + 4;
            Record(biff, 0x0085, new byte[4], new byte[] { 0, 0, (byte)name.Length, 0 }, name);
            Record(biff, 0x000A);
            // The sheet entry gives the offset of the sheet's BOF.
            byte[] sheetStart = BitConverter.GetBytes(biff.Count);
            for (int i = 0; i < 4; i++)
            {
                biff[boundSheet + i] = sheetStart[i];
            }
            Record(biff, 0x0809, U16(0x0600, 0x0010, 0, 0, 0, 0, 0, 0));
            for (int r = 0; r < Pupils.Length; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    byte[] text = Encoding.Latin1.GetBytes(Pupils[r][c]);
                    Record(biff, 0x0204, U16(r, c, 0, text.Length), new byte[] { 0 }, text);
                }
            }
            Record(biff, 0x0203, U16(1, 3, 0), BitConverter.GetBytes(12.5));
            Record(biff, 0x000A);
            while (biff.Count < 4096)
            {
                biff.Add(0);
            }

            const int size = 512;
            int sectors = biff.Count / size;
            byte[] file = new byte[size * (3 + sectors)];
            void Put(int offset, int value) => BitConverter.GetBytes(value).CopyTo(file, offset);
            new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(file, 0);
            U16(0x3E, 3, 0xFFFE, 9, 6).CopyTo(file, 24);
            Put(44, 1);
            Put(48, 1);
            Put(56, 4096);
            Put(60, -2);
            Put(68, -2);
            for (int i = 0; i < 109; i++)
            {
                Put(76 + 4 * i, i == 0 ? 0 : -1);
            }
            // Sector 0: the FAT (itself, the directory, then the stream's chain); sector 1: the directory.
            for (int i = 0; i < size / 4; i++)
            {
                Put(size + 4 * i, i == 0 ? -3 : i == 1 ? -2 : i >= 2 && i < 2 + sectors ? (i == 1 + sectors ? -2 : i + 1) : -1);
            }
            void Entry(int index, string entryName, int type, int child, int start, int length)
            {
                int offset = 2 * size + 128 * index;
                byte[] encoded = Encoding.Unicode.GetBytes(entryName + "\0");
                encoded.CopyTo(file, offset);
                U16(encoded.Length).CopyTo(file, offset + 64);
                file[offset + 66] = (byte)type;
                Put(offset + 68, -1);
                Put(offset + 72, -1);
                Put(offset + 76, child);
                Put(offset + 116, start);
                Put(offset + 120, length);
            }
            Entry(0, "Root Entry", 5, 1, -2, 0);
            Entry(1, M.WorkbookStream(), 2, -1, 2, biff.Count);
            biff.ToArray().CopyTo(file, 3 * size);
            return file;
        }

        /// <summary>
        /// A workbook takes the screen's path: the server refuses it (wN), the client reads it into
        /// a RecordSection body, and that section reads into one table named as the sheet.
        /// </summary>
        private static Document ReadWorkbook(string name, byte[] content)
        {
            Assert.Equal(M.wN(), ErrorOf(() => ReadFile(name, content)));
            Assert.True(SpreadsheetReader.IsSupportedExtension(name));
            DataBag body = SpreadsheetReader.BuildResultRow(content, name, content.Length);
            Assert.Equal(M.RecordSectionKind(), body.GetString(M.eh()));
            return Read(RecordSection.FromReader(FieldReader.FromValues(body)));
        }

        [Fact]
        public void CsvFileReadsIntoOneTable()
        {
            byte[] content = Csv("Nom;Prenom;Classe\r\nMartin;Anne;6A\r\n\"Durand; dit Paul\";Paul;6B\r\n\r\n", Encoding.UTF8, true);
            Document document = ReadFile("eleves.csv", content);

            Assert.Equal("utf-8", document.EncodingName);
            Assert.Equal(";", document.Separator);
            Assert.Equal("eleves", Assert.Single(document.Sections()).Name());
            AssertRows(document.Sections()[0], Pupils[0], Pupils[1], new[] { "Durand; dit Paul", "Paul", "6B" });
            AssertAnalysed(document, 2);
        }

        [Fact]
        public void CsvTextFindsItsEncodingAndSeparator()
        {
            // Not UTF-8: read as Windows-1252. The tab stands in every line, the comma in one.
            Document latin = ReadFile("liste.txt", Csv("Nom\tPrénom\nLefèvre\tZoé, dite Zaza\n", Encodings.Windows1252(), false));
            Assert.Equal("Windows-1252", latin.EncodingName, ignoreCase: true);
            Assert.Equal("\t", latin.Separator);
            AssertRows(latin.Sections()[0], new[] { "Nom", "Prénom" }, new[] { "Lefèvre", "Zoé, dite Zaza" });

            // A line end inside quotes stays in the field; a blank line stays as an empty row.
            Document unicode = ReadFile("liste.csv", Csv("a,\"b\r\nc\"\r\n\r\nd,\"e \"\"f\"\"\"", Encoding.Unicode, true));
            Assert.Equal(",", unicode.Separator);
            AssertRows(unicode.Sections()[0], new[] { "a", "b\r\nc" }, Array.Empty<string>(), new[] { "d", "e \"f\"" });
        }

        [Fact]
        public void XmlExportAndZippedExportReadIntoTheirTable()
        {
            byte[] xml = XmlExport(Pupils[1], Pupils[2]);
            Document document = ReadFile("export.xml", xml);

            Assert.True(document.HasHeader());
            Table table = Assert.Single(document.Sections());
            Assert.Equal(new[] { M.dX(), M.IK(), M.dx(), M.dY(), M.dy(), M.dZ(), M.Ik(), M.IL(), M.Il(), M.eW() }, table.Rows()[0]);
            Assert.Equal(new[] { "Martin", "", "Anne", "6A" }, table.Rows()[1].Take(4));
            AssertAnalysed(document, 2);

            Document zipped = ReadFile("export.zip", Zip(("export.xml", Encoding.UTF8.GetString(xml))));
            Assert.Equal(table.Rows(), zipped.Sections()[0].Rows());
        }

        [Fact]
        public void XlsxWorkbookReadsThroughTheSpreadsheetReader()
        {
            Document document = ReadWorkbook("eleves.xlsx", Xlsx(("Classe A", Pupils)));

            Table table = Assert.Single(document.Sections());
            AssertRows(table, Pupils[0], new[] { "Martin", "Anne", "6A", "12.50", "15/03/2013" }, Pupils[2]);
            AssertAnalysed(document, 2);
        }

        [Fact]
        public void XlsWorkbookReadsThroughTheSpreadsheetReader()
        {
            Document document = ReadWorkbook("eleves.xls", Xls());

            Table table = Assert.Single(document.Sections());
            Assert.Equal("Classe B", table.Name());
            AssertRows(table, Pupils[0], new[] { "Martin", "Anne", "6A", "12.5" }, Pupils[2]);
            AssertAnalysed(document, 2);
        }

        [Fact]
        public void TypedListReadsIntoItsTable()
        {
            DataBag list = new DataBag();
            list[M.eh()] = M.sB();
            list[M.jJ()] = new List<object> { Contact("Martin", "Anne", "6A"), Contact(" ", "", ""), Contact("Durand", "Paul", "6B") };
            Document document = Read(ContactList.FromReader(FieldReader.FromValues(list)));

            Table table = Assert.Single(document.Sections());
            Assert.Equal(new[] { M.dX(), M.dx(), M.dY(), M.dZ(), M.dy() }, table.Rows()[0]);
            Assert.Equal(3, table.Rows().Count);
            AssertAnalysed(document, 2);
        }

        private static DataBag Contact(string lastName, string firstName, string group)
        {
            DataBag contact = new DataBag();
            contact[M.dX()] = lastName;
            contact[M.dx()] = firstName;
            contact[M.dY()] = group;
            return contact;
        }

        [Fact]
        public void UnreadableInputGivesItsError()
        {
            Assert.Equal(M.Xa(), ErrorOf(() => ReadFile("vide.csv", Array.Empty<byte>())));
            Assert.Equal(M.Xa(), ErrorOf(() => SpreadsheetReader.BuildResultRow(Array.Empty<byte>(), "vide.xlsx", 0)));
            Assert.Equal(M.Xa(), ErrorOf(() => ReadFile("blanc.csv", Encoding.UTF8.GetBytes(" \r\n\r\n"))));
            Assert.Equal(M.Xa(), ErrorOf(() => ReadFile("binaire.csv", new byte[] { 65, 0, 66 })));
            Assert.Equal(M.Xa(), ErrorOf(() => ReadFile("export.zip", Zip(("export.xml", "<" + M.Xp() + "/>")).Take(30).ToArray())));
            Assert.Equal(M.Xa(), ErrorOf(() => ReadFile("export.xml", Encoding.UTF8.GetBytes("<" + M.Xp() + "/>"))));
            Assert.Equal(M.XM(), ErrorOf(() => ReadFile("export.xml", Encoding.UTF8.GetBytes("<" + M.Xp() + ">"))));
            byte[] ole = new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }.Concat(new byte[1000]).ToArray();
            Assert.Equal(M.xr(), ErrorOf(() => SpreadsheetReader.BuildResultRow(ole, "faux.xls", ole.Length)));

            DataBag list = new DataBag();
            list[M.jJ()] = new List<object> { Contact("", " ", "") };
            Assert.Equal(M.Xa(), ErrorOf(() => Read(ContactList.FromReader(FieldReader.FromValues(list)))));

            Document document = ReadFile("eleves.csv", Encoding.UTF8.GetBytes("Martin;Anne;6A"));
            SheetDefinition sheet = TableBuilder.BuildResult(document, null, Headers, Clock);
            Assert.Equal(M.hP(), ErrorOf(() => CandidateBuilder.BuildResult(document, sheet, null, null, Clock.CurrentDate())));
        }

        [Fact]
        public void ContentThatIsNoWorkbookKeepsTheRawBody()
        {
            byte[] content = Encoding.UTF8.GetBytes("Nom;Prenom\nMartin;Anne\n");
            DataBag body = SpreadsheetReader.BuildResultRow(content, "eleves.xls", content.Length);

            Document document = Read(EncryptedBlob.FromReader(FieldReader.FromValues(body)));
            AssertRows(document.Sections()[0], new[] { "Nom", "Prenom" }, new[] { "Martin", "Anne" });
        }
    }
}
