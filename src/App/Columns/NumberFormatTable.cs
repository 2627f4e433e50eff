using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Resources;

namespace App.Columns
{
    /// <summary>
    /// The number formats of a workbook by id, seeded with the built-in ones, and the display text
    /// of a number through one of them.
    /// </summary>
    internal sealed class NumberFormatTable
    {
        private const string General = "General";

        private readonly Dictionary<int, string> codes = new Dictionary<int, string>();

        /// <summary>
        /// Seeds the built-in formats of ECMA-376 Part 1, 18.8.30. Ids 14 and 22 depend on the
        /// locale; they are day-first here, as the program's own date reading is.
        /// </summary>
        public NumberFormatTable()
        {
            string[] builtIn =
            {
                General, "0", "0.00", "#,##0", "#,##0.00", null, null, null, null, "0%", "0.00%", "0.00E+00", "# ?/?", "# ??/??",
                "dd/mm/yyyy", "d-mmm-yy", "d-mmm", "mmm-yy", "h:mm AM/PM", "h:mm:ss AM/PM", "h:mm", "h:mm:ss", "dd/mm/yyyy hh:mm",
            };
            for (int id = 0; id < builtIn.Length; id++)
            {
                if (builtIn[id] != null)
                {
                    codes[id] = builtIn[id];
                }
            }
            codes[37] = "#,##0 ;(#,##0)";
            codes[38] = "#,##0 ;[Red](#,##0)";
            codes[39] = "#,##0.00;(#,##0.00)";
            codes[40] = "#,##0.00;[Red](#,##0.00)";
            codes[45] = "mm:ss";
            codes[46] = "[h]:mm:ss";
            codes[47] = "mmss.0";
            codes[48] = "##0.0E+0";
            codes[49] = "@";
        }

        public void Register(string code, int id)
        {
            codes[id] = code;
        }

        public string GetFormatCode(int id)
        {
            return codes.TryGetValue(id, out string code) ? code : null;
        }

        /// <summary>An id that no format names shows as General.</summary>
        public void EnsureFormat(int id)
        {
            if (!codes.ContainsKey(id))
            {
                codes[id] = General;
            }
        }

        /// <summary>
        /// Formats the value through format id. A code this table cannot render (conditions,
        /// fractions, elapsed time, an unknown id) throws ImportException.
        /// </summary>
        public string Format(int id, double value, bool date1904)
        {
            string code = GetFormatCode(id) ?? throw Unsupported(id.ToString(CultureInfo.InvariantCulture));
            List<string> sections = SplitSections(code);
            string section = sections[0];
            if (value < 0 && sections.Count > 1)
            {
                // The negative section shows the value without its sign.
                section = sections[1];
                value = -value;
            }
            else if (value == 0 && sections.Count > 2)
            {
                section = sections[2];
            }
            if (section.Length == 0)
            {
                return string.Empty;
            }
            if (string.Equals(section.Trim(), General, StringComparison.OrdinalIgnoreCase) || section.Trim() == "@")
            {
                return FormatGeneral(value);
            }
            return IsDateFormat(section) ? FormatDate(section, value, date1904, code) : FormatNumber(section, value, code);
        }

        /// <summary>
        /// The General format: integers as they are, other numbers with up to ten decimals, very
        /// large or small ones in scientific notation.
        /// </summary>
        public static string FormatGeneral(double value)
        {
            double magnitude = Math.Abs(value);
            if (magnitude < 1e15 && Math.Floor(value) == value)
            {
                return value.ToString("0", CultureInfo.InvariantCulture);
            }
            if (magnitude >= 1e-9 && magnitude < 1e11)
            {
                return value.ToString("0.##########", CultureInfo.InvariantCulture);
            }
            return value.ToString("0.#####E+00", CultureInfo.InvariantCulture);
        }

        private static ImportException Unsupported(string code)
        {
            return new ImportException(Messages.xr(), code);
        }

        private static List<string> SplitSections(string code)
        {
            List<string> sections = new List<string>();
            StringBuilder current = new StringBuilder();
            for (int i = 0; i < code.Length; i++)
            {
                char c = code[i];
                if (c == '"')
                {
                    int end = code.IndexOf('"', i + 1);
                    end = end < 0 ? code.Length - 1 : end;
                    current.Append(code, i, end - i + 1);
                    i = end;
                }
                else if ((c == '\\' || c == '_' || c == '*') && i + 1 < code.Length)
                {
                    current.Append(c).Append(code[++i]);
                }
                else if (c == ';')
                {
                    sections.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            sections.Add(current.ToString());
            return sections;
        }

        /// <summary>A section is a date or time format when a date or time letter stands outside quotes and brackets.</summary>
        private static bool IsDateFormat(string section)
        {
            for (int i = 0; i < section.Length; i++)
            {
                char c = section[i];
                if (c == '"')
                {
                    int end = section.IndexOf('"', i + 1);
                    i = end < 0 ? section.Length : end;
                }
                else if (c == '\\' || c == '_' || c == '*')
                {
                    i++;
                }
                else if (c == '[')
                {
                    int end = section.IndexOf(']', i);
                    string inner = end < 0 ? string.Empty : section.Substring(i + 1, end - i - 1).ToLowerInvariant();
                    if (inner.Length > 0 && inner.Trim('h', 'm', 's').Length == 0)
                    {
                        return true;
                    }
                    i = end < 0 ? section.Length : end;
                }
                else if ("yYdDmMhHsS".IndexOf(c) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns the serial into a date (1900 system from 1899-12-30, serials below 60 one day
        /// later for the missing 29 February 1900; 1904 system from 1904-01-01) and writes it
        /// through the section's tokens translated to a .NET custom date format.
        /// </summary>
        private static string FormatDate(string section, double serial, bool date1904, string code)
        {
            if (serial < 0 || serial >= 2958466)
            {
                throw Unsupported(code);
            }
            DateTime origin = date1904 ? new DateTime(1904, 1, 1) : new DateTime(1899, 12, 30);
            if (!date1904 && serial < 60)
            {
                serial += 1;
            }
            DateTime date = origin.AddMilliseconds(Math.Round(serial * 86400000.0));
            bool twelveHour = section.IndexOf("AM/PM", StringComparison.OrdinalIgnoreCase) >= 0 || section.IndexOf("A/P", StringComparison.OrdinalIgnoreCase) >= 0;
            List<string> tokens = new List<string>();
            for (int i = 0; i < section.Length; i++)
            {
                char c = section[i];
                char lower = char.ToLowerInvariant(c);
                if (c == '"')
                {
                    int end = section.IndexOf('"', i + 1);
                    end = end < 0 ? section.Length : end;
                    tokens.Add(Literal(section.Substring(i + 1, end - i - 1)));
                    i = end;
                }
                else if (c == '\\')
                {
                    tokens.Add(i + 1 < section.Length ? Literal(section[++i].ToString()) : string.Empty);
                }
                else if (c == '_')
                {
                    i++;
                    tokens.Add(Literal(" "));
                }
                else if (c == '*')
                {
                    i++;
                }
                else if (c == '[')
                {
                    // Colours and locales are dropped; elapsed times and conditions are not rendered.
                    int end = section.IndexOf(']', i);
                    string inner = end < 0 ? string.Empty : section.Substring(i + 1, end - i - 1);
                    if (!inner.StartsWith("$", StringComparison.Ordinal) && (inner.Length == 0 || !char.IsLetter(inner[0]) || inner.Trim('h', 'H', 'm', 'M', 's', 'S').Length == 0))
                    {
                        throw Unsupported(code);
                    }
                    i = end;
                }
                else if (string.Compare(section, i, "AM/PM", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    tokens.Add("tt");
                    i += 4;
                }
                else if (string.Compare(section, i, "A/P", 0, 3, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    tokens.Add("t");
                    i += 2;
                }
                else if ("ymdhs".IndexOf(lower) >= 0)
                {
                    int count = 1;
                    while (i + count < section.Length && char.ToLowerInvariant(section[i + count]) == lower)
                    {
                        count++;
                    }
                    i += count - 1;
                    tokens.Add(lower + new string('#', count));
                }
                else if (c == '.' && i + 1 < section.Length && section[i + 1] == '0')
                {
                    int count = 0;
                    while (i + 1 + count < section.Length && section[i + 1 + count] == '0')
                    {
                        count++;
                    }
                    tokens.Add(Literal(".") + new string('f', Math.Min(count, 7)));
                    i += count;
                }
                else if (c == '@' || c == '0' || c == '#' || c == '?')
                {
                    throw Unsupported(code);
                }
                else
                {
                    tokens.Add(Literal(c.ToString()));
                }
            }
            StringBuilder format = new StringBuilder();
            for (int t = 0; t < tokens.Count; t++)
            {
                string token = tokens[t];
                if (token.Length == 0 || "ymdhs".IndexOf(token[0]) < 0 || token.Length < 2 || token[1] != '#')
                {
                    format.Append(token);
                    continue;
                }
                int count = token.Length - 1;
                switch (token[0])
                {
                    case 'y':
                        format.Append(count <= 2 ? "yy" : "yyyy");
                        break;
                    case 'd':
                        format.Append(new string('d', Math.Min(count, 4)));
                        break;
                    case 'h':
                        format.Append(new string(twelveHour ? 'h' : 'H', Math.Min(count, 2)));
                        break;
                    case 's':
                        format.Append(new string('s', Math.Min(count, 2)));
                        break;
                    default:
                        // m is minutes right after an hour or right before a second, else the month.
                        bool minutes = IsUnit(tokens, t, -1, 'h') || IsUnit(tokens, t, 1, 's');
                        format.Append(minutes ? new string('m', Math.Min(count, 2)) : new string('M', Math.Min(count, 4)));
                        break;
                }
            }
            return date.ToString(format.ToString(), CultureInfo.InvariantCulture);
        }

        /// <summary>Whether the nearest date or time token before (-1) or after (1) token t is unit.</summary>
        private static bool IsUnit(List<string> tokens, int t, int step, char unit)
        {
            for (int k = t + step; k >= 0 && k < tokens.Count; k += step)
            {
                if (tokens[k].Length >= 2 && tokens[k][1] == '#' && "ymdhs".IndexOf(tokens[k][0]) >= 0)
                {
                    return tokens[k][0] == unit;
                }
            }
            return false;
        }

        /// <summary>
        /// Translates a number section to a .NET custom numeric format, which shares 0 # . , % E
        /// with it; quoted and escaped text stays literal, _x gives a space, *x nothing, ? a digit.
        /// </summary>
        private static string FormatNumber(string section, double value, string code)
        {
            StringBuilder format = new StringBuilder();
            for (int i = 0; i < section.Length; i++)
            {
                char c = section[i];
                if (c == '"')
                {
                    int end = section.IndexOf('"', i + 1);
                    end = end < 0 ? section.Length : end;
                    format.Append(Literal(section.Substring(i + 1, end - i - 1)));
                    i = end;
                }
                else if (c == '\\')
                {
                    format.Append(i + 1 < section.Length ? Literal(section[++i].ToString()) : string.Empty);
                }
                else if (c == '_')
                {
                    i++;
                    format.Append(Literal(" "));
                }
                else if (c == '*')
                {
                    i++;
                }
                else if (c == '[')
                {
                    // [$symbol-locale] keeps its symbol; colours are dropped; conditions are not rendered.
                    int end = section.IndexOf(']', i);
                    string inner = end < 0 ? string.Empty : section.Substring(i + 1, end - i - 1);
                    if (inner.StartsWith("$", StringComparison.Ordinal))
                    {
                        int dash = inner.IndexOf('-');
                        format.Append(Literal(dash < 0 ? inner.Substring(1) : inner.Substring(1, dash - 1)));
                    }
                    else if (inner.Length == 0 || !char.IsLetter(inner[0]))
                    {
                        throw Unsupported(code);
                    }
                    i = end;
                }
                else if (c == '?')
                {
                    format.Append('#');
                }
                else if (c == '/' || c == '@')
                {
                    throw Unsupported(code);
                }
                else if ("0#.,%".IndexOf(c) >= 0)
                {
                    format.Append(c);
                }
                else if ((c == 'E' || c == 'e') && i + 1 < section.Length && (section[i + 1] == '+' || section[i + 1] == '-'))
                {
                    format.Append(c).Append(section[++i]);
                }
                else
                {
                    format.Append(Literal(c.ToString()));
                }
            }
            return value.ToString(format.ToString(), CultureInfo.InvariantCulture);
        }

        /// <summary>Text written as it is by a .NET custom format: each character escaped.</summary>
        private static string Literal(string text)
        {
            StringBuilder builder = new StringBuilder(text.Length * 2);
            foreach (char c in text)
            {
                builder.Append('\\').Append(c);
            }
            return builder.ToString();
        }
    }
}
