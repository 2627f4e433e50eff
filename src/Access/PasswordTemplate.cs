/*
 * Parses a password template into tokens, checks it, and renders it into a password. Parse walks
 * the text, turning printable ASCII characters into literal tokens and brace groups into letter,
 * day, month, year or number tokens, and collects problem messages without repeats. The private
 * constructor then sums token widths, records which character classes appear, and adds a problem
 * if the total passes 64. Validate adds policy checks on top of those problems. Render fills a
 * char array from the first letters of the given and family names and from the date, and only
 * while the problem list is empty.
 */
using Core;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
namespace Access
{
    public sealed class PasswordTemplate
    {
        /// <summary>
        /// Equals the 0x40 limit the constructor checks against the summed token width.
        /// </summary>
        public const int MaxLength = 0x40;
        /// <summary>
        /// 解析后的组件序列这是复杂度与长度公开的唯一来源
        /// </summary>
        private readonly List<TemplateToken> tokens;
        /// <summary>
        /// This is the same list Parse built; the constructor appends its length problem to it.
        /// </summary>
        private readonly List<string> problems;
        private readonly string source;
        private readonly int length;
        private readonly bool hasUpper;
        private readonly bool hasLower;
        private readonly bool hasDigit;
        private readonly bool hasSymbol;

        private static string TokenHint
        {
            get { return global::App.Commands.Localizer.Translate(Resources.Messages.VX()); }
        }

        public string Source //只读投影：原始模板文本（ASCII 门禁基准）
        {
            get { return source; }
        }

        public System.Collections.Generic.IReadOnlyList<string> Problems //只读投影：模型诊断（初始化时一次性求值）
        {
            get { return problems; }
        }

        public bool IsValid
        {
            get { return problems.Count == 0; }
        }

        public int Length //只读投影：生成长度
        {
            get { return length; }
        }

        public bool HasUpper //只读投影：含大写字母
        {
            get { return hasUpper; }
        }

        public bool HasLower //只读投影：含小写字母
        {
            get { return hasLower; }
        }

        public bool HasDigit //只读投影：含数字
        {
            get { return hasDigit; }
        }

        public bool HasSymbol //只读投影：含符号
        {
            get { return hasSymbol; }
        }

        /// <summary>
        /// Counts each of the four classes once, giving 0 to 4; it reflects presence, not
        /// frequency.
        /// </summary>
        public int CountCharacterClasses //类别数（不少于三类判据）
        {
            get
            {
                int upper = HasUpper ? 1 : 0;
                int lower = HasLower ? 1 : 0;
                int digit = HasDigit ? 1 : 0;
                int symbol = HasSymbol ? 1 : 0;
                return upper + lower + digit + symbol;
            }
        }

        /// <summary>
        /// Literals are classed by ASCII range, and any literal that is not a letter or digit
        /// counts as a symbol. Letter tokens count as upper or lower by their uppercase flag,
        /// whatever their kind, and day, month, year and number tokens count as digits. For
        /// example, literals "x" and "#" plus a year token give Length 1 + 1 + 4 = 6, with lower,
        /// symbol and digit set.
        /// </summary>
        private PasswordTemplate(string source, System.Collections.Generic.List<TemplateToken> tokens, System.Collections.Generic.List<string> problems)
        {
            this.source = source;
            this.tokens = tokens;
            this.problems = problems;
            int total = 0;
            bool upper = false;
            bool lower = false;
            bool digit = false;
            bool symbol = false;
            foreach (TemplateToken token in tokens)
            {
                total += token.width;
                TokenKind kind = token.Kind;
                char literal;
                switch (kind)
                {
                    case TokenKind.Literal:
                        literal = token.literal;
                        if (literal >= 'A' && literal <= 'Z')
                        {
                            upper = true;
                        }
                        else if (literal >= 'a' && literal <= 'z')
                        {
                            lower = true;
                        }
                        else if (literal >= '0' && literal <= '9')
                        {
                            digit = true;
                        }
                        else
                        {
                            symbol = true;
                        }
                        break;
                    case TokenKind.LowerLetter:
                    case TokenKind.UpperLetter:
                        if (token.uppercase)
                        {
                            upper = true;
                        }
                        else
                        {
                            lower = true;
                        }
                        break;
                    default:
                        digit = true;
                        break;
                }
            }
            length = total;
            hasUpper = upper;
            hasLower = lower;
            hasDigit = digit;
            hasSymbol = symbol;
            // This problem is added even when Parse already found others, and it makes IsValid
            // false.
            if (total > 0x40) //门禁：长度不得超过 64
            {
                this.problems.Add(global::App.Commands.Localizer.Format(Resources.Messages.Vx(), new object[] { total.ToString(CultureInfo.InvariantCulture), 0x40.ToString(CultureInfo.InvariantCulture) }));
            }
        }

        /// <summary>
        /// Bad input is reported through Problems rather than by an exception. A null argument is
        /// replaced by the a resource text.
        /// </summary>
        public static PasswordTemplate Parse(string modele) //分析模型——任何非法或不适用情形均产出不可用模型及结构化诊断
        {
            string text = modele ?? Resources.Messages.a();
            List<TemplateToken> parsed = new List<TemplateToken>();
            List<string> found = new List<string>();
            // Blank or whitespace-only text yields one problem and no tokens.
            if (text.Trim().Length == 0)
            {
                found.Add(global::App.Commands.Localizer.Format(Resources.Messages.VY(), new object[] { Resources.Messages.Fj() }));
                return new PasswordTemplate(text, parsed, found);
            }
            bool hasVariable = false;
            int index = 0;
            while (index < text.Length)
            {
                char current = text[index];
                if (current == '{')
                {
                    // The first '}' after the '{' closes the token, so a nested '{' ends up inside
                    // tokenText and makes it unrecognized, as in "{a{b}".
                    int close = text.IndexOf('}', index + 1);
                    if (close < 0)
                    {
                        AddOnce(found, global::App.Commands.Localizer.Format(Resources.Messages.Vy(), new object[] { TokenHint }));
                        // An unclosed brace stops parsing, so nothing after it is examined or
                        // reported.
                        break;
                    }
                    string tokenText = text.Substring(index, close - index + 1);
                    TemplateToken token = ParseToken(tokenText);
                    if (token == null)
                    {
                        AddOnce(found, global::App.Commands.Localizer.Format(Resources.Messages.VZ(), new object[] { tokenText, TokenHint }));
                    }
                    else
                    {
                        parsed.Add(token);
                        // Only these date and number kinds count as variable parts; letter tokens
                        // and literals alone leave hasVariable false.
                        if (token.Kind == TokenKind.Day || token.Kind == TokenKind.Month || token.Kind == TokenKind.Year || token.Kind == TokenKind.Number)
                        {
                            hasVariable = true;
                        }
                    }
                    // Parsing resumes after the closing brace whether or not the token was
                    // recognized.
                    index = close + 1;
                }
                else if (current == '}')
                {
                    AddOnce(found, global::App.Commands.Localizer.Format(Resources.Messages.Vz(), new object[] { TokenHint }));
                    index++;
                }
                else if (current <= ' ' || current > '~' || System.Array.IndexOf(ForbiddenChars, current) >= 0)
                {
                    AddOnce(found, current == ' ' ? global::App.Commands.Localizer.Translate(Resources.Messages.va()) : global::App.Commands.Localizer.Format(Resources.Messages.vA(), new object[] { current.ToString() }));
                    index++;
                }
                else
                {
                    TemplateToken literalToken = new TemplateToken();
                    literalToken.Kind = TokenKind.Literal;
                    literalToken.literal = current;
                    literalToken.width = 1;
                    parsed.Add(literalToken);
                    index++;
                }
            }
            // The missing-variable problem is added only when no other problem was found, so a
            // template with errors does not also report it.
            if (!hasVariable && found.Count == 0)
            {
                found.Add(global::App.Commands.Localizer.Translate(Resources.Messages.vB()));
            }
            return new PasswordTemplate(text, parsed, found);
        }

        /// <summary>
        /// Keeps message order while dropping exact repeats, so a bad character that occurs many
        /// times is reported once.
        /// </summary>
        private static void AddOnce(List<string> list, string message)
        {
            if (!list.Contains(message))
            {
                list.Add(message);
            }
        }

        /// <summary>
        /// Dispatches on total length and the second character, then requires an exact ordinal
        /// match with a resource text; anything else returns null. Three-character texts give
        /// width-1 letter tokens: 'N' and 'n' map to UpperLetter, 'P' and 'p' to LowerLetter, and
        /// the capital forms set uppercase. Four-character texts give width-2 number, day or month
        /// tokens, and the six-character text gives the width-4 year token.
        /// </summary>
        private static TemplateToken ParseToken(string text)
        {
            if (text == null)
            {
                return null;
            }
            switch (text.Length)
            {
                case 3:
                    {
                        switch (text[1])
                        {
                            case 'N':
                                {
                                    if (text == Resources.Messages.FU())
                                    {
                                        return new TemplateToken
                                        {
                                            Kind = TokenKind.UpperLetter,
                                            uppercase = true,
                                            width = 1
                                        };
                                    }
                                    break;
                                }
                            case 'P':
                                {
                                    if (text == Resources.Messages.FT())
                                    {
                                        return new TemplateToken
                                        {
                                            Kind = TokenKind.LowerLetter,
                                            uppercase = true,
                                            width = 1
                                        };
                                    }
                                    break;
                                }
                            case 'n':
                                {
                                    if (text == Resources.Messages.Fu())
                                    {
                                        return new TemplateToken
                                        {
                                            Kind = TokenKind.UpperLetter,
                                            uppercase = false,
                                            width = 1
                                        };
                                    }
                                    break;
                                }
                            case 'p':
                                {
                                    if (text == Resources.Messages.Ft())
                                    {
                                        return new TemplateToken
                                        {
                                            Kind = TokenKind.LowerLetter,
                                            uppercase = false,
                                            width = 1
                                        };
                                    }
                                    break;
                                }
                        }
                        break;
                    }
                case 4:
                    {
                        switch (text[1])
                        {
                            case 'a':
                                {
                                    if (text == Resources.Messages.Fw())
                                    {
                                        return new TemplateToken
                                        {
                                            Kind = TokenKind.Number,
                                            width = 2
                                        };
                                    }
                                    break;
                                }
                            case 'j':
                                {
                                    if (text == Resources.Messages.FV())
                                    {
                                        return new TemplateToken
                                        {
                                            Kind = TokenKind.Day,
                                            width = 2
                                        };
                                    }
                                    break;
                                }
                            case 'm':
                                {
                                    if (text == Resources.Messages.Fv())
                                    {
                                        return new TemplateToken
                                        {
                                            Kind = TokenKind.Month,
                                            width = 2
                                        };
                                    }
                                    break;
                                }
                        }
                        break;
                    }
                case 6:
                    {
                        if (text == Resources.Messages.FW())
                        {
                            return new TemplateToken
                            {
                                Kind = TokenKind.Year,
                                width = 4
                            };
                        }
                        break;
                    }
            }
            return null;
        }

        /// <summary>
        /// 相对指定策略的诊断（长度与类别数诊断属于生成期，模型自身不持有策略）
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> Validate(PasswordPolicy politique)
        {
            // Works on a copy so the template's own problem list stays unchanged. Policy checks
            // run only when the template has no structural problems and a policy is given.
            List<string> result = new List<string>(problems);
            if (result.Count == 0 && politique != null)
            {
                // Length is compared with EffectiveMinimumLength. When symbols are required, the
                // message also quotes MinimumLength, so both values can appear in it.
                int minimum = politique.EffectiveMinimumLength;
                if (Length < minimum)
                {
                    string expected = minimum.ToString(CultureInfo.InvariantCulture);
                    if (politique.RequireSymbols)
                    {
                        expected += global::App.Commands.Localizer.Format(Resources.Messages.vb(), new object[] { politique.MinimumLength.ToString(CultureInfo.InvariantCulture) });
                    }
                    result.Add(global::App.Commands.Localizer.Format(Resources.Messages.vC(), new object[] { Length.ToString(CultureInfo.InvariantCulture), expected }));
                }
                // When mixed case is required, fewer than three of the four classes is a problem;
                // e.g. lowercase literals plus a year token count only 2.
                if (politique.RequireMixedCase && CountCharacterClasses < 3)
                {
                    result.Add(global::App.Commands.Localizer.Format(Resources.Messages.vc(), new object[] { CountCharacterClasses.ToString(CultureInfo.InvariantCulture) }));
                }
            }
            return result;
        }

        /// <summary>
        /// Takes the first ASCII lowercase letter of LoginGenerator.Generate's output for that name
        /// part, or null when there is none.
        /// </summary>
        public static char? FirstLowercaseChar(string name, NamePart part)
        {
            string login = LoginGenerator.Generate(name, part, LoginFormat.Default);
            for (int i = 0; i < login.Length; i++)
            {
                char current = login[i];
                if (current >= 'a' && current <= 'z')
                {
                    return current;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null instead of throwing when the template is invalid or a needed name yields no
        /// letter.
        /// </summary>
        public char[] Render(string givenName, string familyName, CalendarDate date)
        {
            if (!IsValid)
            {
                return null;
            }
            char? givenLetter = null;
            char? familyLetter = null;
            // The first pass resolves each name letter at most once, and only if some token needs
            // it, so a template without letter tokens renders even when both names are empty.
            foreach (TemplateToken token in tokens)
            {
                if (token.Kind == TokenKind.LowerLetter && !givenLetter.HasValue)
                {
                    givenLetter = FirstLowercaseChar(givenName, NamePart.GivenName);
                    if (!givenLetter.HasValue)
                    {
                        return null;
                    }
                }
                if (token.Kind == TokenKind.UpperLetter && !familyLetter.HasValue)
                {
                    familyLetter = FirstLowercaseChar(familyName, NamePart.Surname);
                    if (!familyLetter.HasValue)
                    {
                        return null;
                    }
                }
            }
            // Length equals the sum of token widths, and each case writes exactly its token's
            // width (1 for literals and letters, 2 for day, month and number, 4 for year), so
            // position ends at Length.
            char[] result = new char[Length];
            int position = 0;
            foreach (TemplateToken token in tokens)
            {
                switch (token.Kind)
                {
                    case TokenKind.Literal:
                        result[position++] = token.literal;
                        break;
                    case TokenKind.LowerLetter:
                        // The uppercase flag turns the lowercase name letter into a capital;
                        // otherwise the letter is used as found.
                        result[position++] = token.uppercase ? char.ToUpperInvariant(givenLetter.Value) : givenLetter.Value;
                        break;
                    case TokenKind.UpperLetter:
                        result[position++] = token.uppercase ? char.ToUpperInvariant(familyLetter.Value) : familyLetter.Value;
                        break;
                    case TokenKind.Day:
                        position = WriteNumber(result, position, date.Day, 2);
                        break;
                    case TokenKind.Month:
                        position = WriteNumber(result, position, date.Month, 2);
                        break;
                    case TokenKind.Year:
                        position = WriteNumber(result, position, date.Year, 4);
                        break;
                    // Number tokens take the last two digits of the year, e.g. 2031 gives "31".
                    default:
                        position = WriteNumber(result, position, date.Year % 100, 2);
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Writes value right to left as zero-padded decimal digits and keeps only the low width
        /// digits: 7 at width 2 gives "07", and 123 at width 2 gives "23". Returns the position
        /// just past the written digits.
        /// </summary>
        private static int WriteNumber(char[] buffer, int position, int value, int width)
        {
            int remaining = value;
            for (int i = width - 1; i >= 0; i--)
            {
                buffer[position + i] = (char)('0' + remaining % 10);
                remaining /= 10;
            }
            return position + width;
        }

        /// <summary>
        /// Lists the eight token texts ParseToken recognizes, one for each resource string it
        /// accepts.
        /// </summary>
        public static readonly string[] DefaultTokens = new string[]
        {
            Resources.Messages.FT(),
            Resources.Messages.Ft(),
            Resources.Messages.FU(),
            Resources.Messages.Fu(),
            Resources.Messages.FV(),
            Resources.Messages.Fv(),
            Resources.Messages.FW(),
            Resources.Messages.Fw()
        };
        /// <summary>
        /// Characters Parse rejects as literals, in addition to spaces, control characters and
        /// non-ASCII.
        /// </summary>
        private static readonly char[] ForbiddenChars = new char[] { '"', '\\', '<', '>', '&' };

        /// <summary>
        /// A mutable token record: width is how many characters Render writes, literal is used only
        /// by Literal tokens, and uppercase only by the two letter kinds.
        /// </summary>
        private sealed class TemplateToken
        {
            public TokenKind Kind;
            public bool uppercase;
            public char literal;
            public int width;
        }

        /// <summary>
        /// Render takes given-name letters for LowerLetter tokens and family-name letters for
        /// UpperLetter tokens; case comes from the token's uppercase flag, not from the kind.
        /// </summary>
        private enum TokenKind
        {
            Literal,
            LowerLetter,
            UpperLetter,
            Day,
            Month,
            Year,
            Number
        }
    }
}
