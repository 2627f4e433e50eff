/*
 * Represents a row of eighteen text columns and converts it to and from a CSV line through
 * CsvFormatter. FieldNames gives the header names in column order, and ToArray gives the values in
 * that same order, so Part01 through Part18 line up with FieldNames by position.
 */
using Core;
using Resources;
using Messages = Resources.Messages;

namespace App.Columns
{
    public sealed class ProfileRecord
    {
        /// <summary>
        /// Eighteen names, one for each Part property, in the order used by ToArray and FromFields.
        /// </summary>
        public static readonly string[] FieldNames = new string[]
        {
            Messages.Wq(), Messages.WR(), Messages.Wr(), Messages.WS(), Messages.Ws(), Messages.WT(),
            Messages.Wt(), Messages.WU(), Messages.Wu(), Messages.WV(), Messages.Wv(), Messages.WW(),
            Messages.Ww(), Messages.WX(), Messages.Wx(), Messages.WY(), Messages.Wy(), Messages.WZ()
        };

        /// <summary>
        /// Builds the header line each time it is read.
        /// </summary>
        public static string JoinFieldNames => CsvFormatter.JoinFields(FieldNames);

        public string Part01 { get; }
        public string Part02 { get; }
        public string Part03 { get; }
        public string Part04 { get; }
        public string Part05 { get; }
        public string Part06 { get; }
        public string Part07 { get; }
        public string Part08 { get; }
        public string Part09 { get; }
        public string Part10 { get; }
        public string Part11 { get; }
        public string Part12 { get; }
        public string Part13 { get; }
        public string Part14 { get; }
        public string Part15 { get; }
        public string Part16 { get; }
        public string Part17 { get; }
        public string Part18 { get; }

        public ProfileRecord(string part01, string part02, string part03, string part04, string part05, string part06,
            string part07, string part08, string part09, string part10, string part11, string part12,
            string part13, string part14, string part15, string part16, string part17, string part18)
        {
            Part01 = part01;
            Part02 = part02;
            Part03 = part03;
            Part04 = part04;
            Part05 = part05;
            Part06 = part06;
            Part07 = part07;
            Part08 = part08;
            Part09 = part09;
            Part10 = part10;
            Part11 = part11;
            Part12 = part12;
            Part13 = part13;
            Part14 = part14;
            Part15 = part15;
            Part16 = part16;
            Part17 = part17;
            Part18 = part18;
        }

        /// <summary>
        /// Returns a new array on each call, so changes to the array do not affect the record.
        /// </summary>
        public string[] ToArray => new string[]
        {
            Part01, Part02, Part03, Part04, Part05, Part06, Part07, Part08, Part09,
            Part10, Part11, Part12, Part13, Part14, Part15, Part16, Part17, Part18
        };

        public string ToLine()
        {
            return CsvFormatter.JoinFields(ToArray);
        }

        /// <summary>
        /// Returns null when fewer than eighteen fields arrive. If more arrive, every field from
        /// index 17 onward is joined with Messages.RA() into Part18, so any surplus is folded into
        /// the last column. For example, 20 fields give Part18 made of fields 17, 18 and 19, and
        /// the first seventeen parts are unchanged.
        /// </summary>
        public static ProfileRecord? FromFields(string[] fields)
        {
            if (fields.Length < FieldNames.Length)
            {
                return null;
            }
            string last = fields.Length == FieldNames.Length
                ? fields[17]
                : string.Join(Messages.RA(), fields, 17, fields.Length - 17);
            return new ProfileRecord(fields[0], fields[1], fields[2], fields[3], fields[4], fields[5],
                fields[6], fields[7], fields[8], fields[9], fields[10], fields[11],
                fields[12], fields[13], fields[14], fields[15], fields[16], last);
        }

        /// <summary>
        /// Any line that parses into fewer than eighteen fields yields null.
        /// </summary>
        public static ProfileRecord? FromLine(string line)
        {
            return FromFields(CsvFormatter.ParseLine(line));
        }
    }
}
