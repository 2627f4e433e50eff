/*
 * Generates random pronounceable passwords and builds the lists of words they must avoid. The
 * constructor normalizes a configured word pool once, and Generate merges that pool with words
 * taken from the account and full name. GeneratePassword fills a candidate buffer and rejects it
 * unless it mixes upper, lower and digit characters, meets the policy length and holds no
 * forbidden word. It retries up to MaxAttempts times, then serializes the accepted candidate
 * through the injected protector. FromInput goes the other way, rebuilding a password from stored
 * text with the same protector.
 */
using Core;
using App.Commands;
using Resources;
using Messages = Resources.Messages;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
namespace Access
{
    public sealed class PasswordGenerator
    {
        /// <summary>
        /// The retry cap is 20 candidates; GeneratePassword writes the same 0x14 literal in its
        /// loop.
        /// </summary>
        public const int MaxAttempts = 0x14;
        private readonly global::Core.ConfigStore random;
        private readonly IPasswordProtector template;
        private readonly InstallMode mode;
        private readonly string[] wordPool;

        public System.Collections.Generic.IReadOnlyList<string> WordPool //只读投影：标识串禁词全集
        {
            get { return wordPool; }
        }

        /// <summary>
        /// In AllUsers mode, which is the default, the protector's Name must equal the Ie resource
        /// text ordinally, or construction throws a ServiceException with code 500.
        /// </summary>
        public PasswordGenerator(global::Core.ConfigStore random, IPasswordProtector template, global::Core.ListPair words, InstallMode mode = InstallMode.AllUsers)
        {
            this.random = random ?? throw new global::System.ArgumentNullException(Messages.Vs());
            this.template = template ?? throw new global::System.ArgumentNullException(Messages.VT());
            if (words == null) //非空校验：禁词来自主配置
            {
                throw new global::System.ArgumentNullException(Messages.Vt());
            }
            this.mode = mode;
            if (mode == InstallMode.AllUsers && !global::System.String.Equals(this.template.Name, Messages.Ie(), global::System.StringComparison.Ordinal))
            {
                throw new ServiceException(Messages.IF(), Localizer.Translate(Messages.VU()), 500, null);
            }
            wordPool = NormalizeWords(words);
        }

        public InstallMode Mode //只读投影：生成策略交付模式
        {
            get { return mode; }
        }

        /// <summary>
        /// Trims and lowercases each non-null word of both lists and drops any shorter than two
        /// characters, so forbidden-word scans never meet an empty word, which would match every
        /// candidate. Duplicates stay here; Generate removes them.
        /// </summary>
        private static string[] NormalizeWords(global::Core.ListPair words) //禁词标准化提取
        {
            global::System.Collections.Generic.List<string> result = new global::System.Collections.Generic.List<string>();
            global::System.Collections.Generic.IReadOnlyList<string>[] lists = new global::System.Collections.Generic.IReadOnlyList<string>[] { words.FirstList, words.SecondList };
            foreach (global::System.Collections.Generic.IReadOnlyList<string> list in lists)
            {
                foreach (string word in list)
                {
                    if (word != null)
                    {
                        string normalized = word.Trim().ToLowerInvariant();
                        if (normalized.Length >= 2)
                        {
                            result.Add(normalized);
                        }
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Account-derived words come first, then pool words not already in the seen set; e.g.
        /// derived {"abcd"} with pool {"abcd","qwerty"} gives {"abcd","qwerty"}. Every entry is
        /// lowercase, which IsAcceptable needs because it compares against a lowercased candidate.
        /// </summary>
        public string[] Generate(string accountName, string fullName) //口令禁词集合：主配置禁词 + 当前账户派生词
        {
            global::System.Collections.Generic.List<string> result = new global::System.Collections.Generic.List<string>(ExtractWords(accountName, fullName));
            global::System.Collections.Generic.HashSet<string> seen = CollectionHelpers.CreateIgnoreCaseSet();
            foreach (string word in result)
            {
                seen.Add(word);
            }
            string[] pool = wordPool;
            foreach (string word in pool)
            {
                if (seen.Add(word))
                {
                    result.Add(word);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Candidates are the trimmed account name when at least three characters remain, and each
        /// separator-delimited part of the full name with three or more characters, together with
        /// its Normalize2 form. Each candidate is lowercased, kept if it is still three or longer,
        /// and added once. For "x.ab-abcd" only "abcd" and its normalized form are considered.
        /// </summary>
        public static string[] ExtractWords(string accountName, string fullName) //账户派生词：账户名及姓名片段
        {
            global::System.Collections.Generic.HashSet<string> seen = CollectionHelpers.CreateIgnoreCaseSet();
            global::System.Collections.Generic.List<string> words = new global::System.Collections.Generic.List<string>();
            global::System.Collections.Generic.List<string> candidates = new global::System.Collections.Generic.List<string>();
            if (!global::System.String.IsNullOrEmpty(accountName) && accountName.Trim().Length >= 3)
            {
                candidates.Add(accountName.Trim());
            }
            if (!global::System.String.IsNullOrEmpty(fullName))
            {
                string[] parts = fullName.Split(Separators);
                foreach (string part in parts)
                {
                    if (part.Length >= 3)
                    {
                        candidates.Add(part);
                        candidates.Add(TextNormalizer.Normalize2(part));
                    }
                }
            }
            foreach (string candidate in candidates)
            {
                string lowered = candidate.ToLowerInvariant();
                if (lowered.Length >= 3 && seen.Add(lowered))
                {
                    words.Add(lowered);
                }
            }
            return words.ToArray();
        }

        /// <summary>
        /// Lowers each text character but not the words, so only lowercase words can match, and
        /// returns at the first substring hit. Null text throws, and an empty word matches at start
        /// 0 and yields true.
        /// </summary>
        public static bool ContainsAny(char[] text, string[] words) //子串禁词判定（大小写不敏感）
        {
            if (text == null)
            {
                throw new global::System.ArgumentNullException(Messages.qq());
            }
            int textLength = text.Length;
            foreach (string word in words)
            {
                int wordLength = word.Length;
                for (int start = 0; start <= textLength - wordLength; start++)
                {
                    int matched = 0;
                    while (matched < wordLength && global::System.Char.ToLowerInvariant(text[start + matched]) == word[matched])
                    {
                        matched++;
                    }
                    if (matched == wordLength)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Null or empty text throws ArgumentException, and in AllUsers mode the text must also
        /// start ordinally with the Vv resource text. The chars come from the protector's
        /// Deserialize, and entropy is reported as 0.
        /// </summary>
        public GeneratedPassword FromInput(string text)
        {
            if (global::System.String.IsNullOrEmpty(text))
            {
                throw new global::System.ArgumentException(Messages.Vu(), Messages.VV());
            }
            if (mode == InstallMode.AllUsers && !text.StartsWith(Messages.Vv(), global::System.StringComparison.Ordinal))
            {
                throw new ServiceException(Messages.IF(), Localizer.Translate(Messages.VU()), 500, null);
            }
            return new GeneratedPassword(template.Deserialize(text), text, 0d);
        }

        public IPasswordProtector Template
        {
            get { return template; }
        }

        public GeneratedPassword GeneratePassword(PasswordPolicy policy, PasswordStrength request, string accountName, string fullName) //随机生成（重抽样）
        {
            // From the estimate, Symbols sets the buffer length, MinimumLength is the floor each
            // candidate must reach, and Entropy is stored on the result.
            PasswordEstimate estimate = PasswordPolicy.Estimate(policy, request);
            string[] forbidden = this.Generate(accountName, fullName);
            int length = estimate.Symbols;
            char[] candidate = new char[length];
            // A scratch copy that IsAcceptable refills with the lowercased candidate on each
            // attempt.
            char[] lowered = new char[length];
            bool accepted = false;
            try
            {
                int attempt = 0;
                string text = default;
                while (attempt < 0x14 && !accepted)
                {
                    this.FillCandidate(candidate);
                    accepted = IsAcceptable(candidate, lowered, estimate.MinimumLength, forbidden);
                    attempt++;
                }
                if (!accepted) //门禁：重抽样上限耗尽（概率可忽略）
                {
                    throw new ServiceException(Messages.VW(), Localizer.Translate(Messages.Vw()), 500, null);
                }
                text = template.Serialize(candidate);
                GeneratedPassword result = new GeneratedPassword(candidate, text, estimate.Entropy);
                // The result now owns the filled array; pointing candidate at an empty array keeps
                // the finally block from zeroing the returned password.
                candidate = global::System.Array.Empty<char>();
                return result;
            }
            finally
            {
                // Runs on success and on every throw, so a rejected or unserialized candidate and
                // the lowercased copy are zeroed before the method exits.
                global::System.Array.Clear(candidate, 0, candidate.Length);
                global::System.Array.Clear(lowered, 0, lowered.Length);
            }
        }

        /// <summary>
        /// Writes consonant–vowel pairs left to right. Since 56 = 14 consonants × 4 vowels, pick /
        /// 4 chooses the consonant and pick % 4 the vowel, and a pair starting at a multiple of
        /// four gets a capital consonant. For length 8, pairs sit at 0, 2 and 4 (capitals at 0 and
        /// 4) and digits at 6 and 7; for length 7, pairs run through 5 and only 6 is a digit.
        /// </summary>
        private void FillCandidate(char[] buffer)
        {
            int length = buffer.Length;
            int position = 0;
            while (position < length)
            {
                // Only the last two positions become Digits, so a buffer of two or fewer gets no
                // letters, fails IsAcceptable every time and makes GeneratePassword throw after 20
                // attempts.
                if (position >= length - 2)
                {
                    buffer[position] = Digits[random.Next(8)];
                    position++;
                }
                else
                {
                    int pick = random.Next(56);
                    char consonant = Consonants[pick / 4];
                    if (position % 4 == 0)
                    {
                        consonant = global::System.Char.ToUpperInvariant(consonant);
                    }
                    buffer[position] = consonant;
                    buffer[position + 1] = Vowels[pick % 4];
                    position += 2;
                }
            }
        }

        /// <summary>
        /// Requires at least one uppercase, one lowercase and one digit character, a length of at
        /// least minimumLength, and no forbidden word as a substring. While checking classes it
        /// fills lowered, which must be at least as long as candidate, and it scans that copy the
        /// same way ContainsAny does.
        /// </summary>
        private static bool IsAcceptable(char[] candidate, char[] lowered, int minimumLength, string[] forbidden)
        {
            int length = candidate.Length;
            int hasUpper = 0;
            int hasLower = 0;
            int hasDigit = 0;
            for (int i = 0; i < length; i++)
            {
                char current = candidate[i];
                if (global::System.Char.IsUpper(current))
                {
                    hasUpper = 1;
                }
                else if (global::System.Char.IsLower(current))
                {
                    hasLower = 1;
                }
                else if (global::System.Char.IsDigit(current))
                {
                    hasDigit = 1;
                }
                lowered[i] = global::System.Char.ToLowerInvariant(current);
            }
            if (hasUpper + hasLower + hasDigit < 3 || length < minimumLength)
            {
                return false;
            }
            foreach (string word in forbidden)
            {
                int wordLength = word.Length;
                for (int start = 0; start <= length - wordLength; start++)
                {
                    int matched = 0;
                    while (matched < wordLength && lowered[start + matched] == word[matched])
                    {
                        matched++;
                    }
                    if (matched == wordLength)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The alphabet sizes of 14, 4 and 8 must stay in step with the 56 and 8 passed to
        /// random.Next in FillCandidate.
        /// </summary>
        public static readonly char[] Consonants = new char[] { 'b', 'c', 'd', 'f', 'g', 'h', 'j', 'k', 'n', 'p', 'r', 's', 't', 'v' };
        public static readonly char[] Vowels = new char[] { 'e', 'i', 'o', 'u' };
        public static readonly char[] Digits = new char[] { '2', '3', '4', '5', '6', '7', '8', '9' };
        /// <summary>
        /// Space and tab are separators too, so name parts never contain blanks.
        /// </summary>
        private static readonly char[] Separators = new char[] { ',', '.', '-', '_', '#', ' ', '\t' }; //账户派生词分隔符
    }
}
