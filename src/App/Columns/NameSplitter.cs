/*
 * Splits a free-text name into a family part and a given part, and reports whether the split was a
 * guess. The text is normalized and split on spaces. A token counts as a name token when
 * IsNameToken accepts it, and where those tokens sit decides which contiguous run of tokens
 * becomes the family name. Every other token goes into the given name, in its original order.
 */
#nullable enable
using System;
using System.Collections.Generic;
using ActiveDirectorySync;

namespace App.Columns
{
    public static class NameSplitter
    {
        internal static Boolean IsNameToken(String token)
        {
            // A token qualifies when it matches CompactDateRegex and does not also match
            // CompactTimeRegex.
            return ImportHelpers.CompactDateRegex.IsMatch(token) && !ImportHelpers.CompactTimeRegex.IsMatch(token);
        }

        public static KeyValueEntry SplitName(String? texte)
        {
            var tokens = new System.Collections.Generic.List<String>();
            foreach (var token in ImportHelpers.NormalizeText(texte).Split(' '))
            {
                if (token.Length > 0)
                {
                    tokens.Add(token);
                }
            }
            var count = tokens.Count;
            if (count == 0)
            {
                // No tokens gives two empty parts, and the third argument is false.
                return new KeyValueEntry(Resources.Messages.Empty(), Resources.Messages.Empty(), false);
            }
            if (count == 1)
            {
                // With a single token, everything goes to the first part with its commas trimmed,
                // and the second part is empty.
                return new KeyValueEntry(tokens[0].Trim(','), Resources.Messages.Empty(), false);
            }
            var isName = new Boolean[count];
            var nameCount = 0;
            for (var index = 0; index < count; index++)
            {
                isName[index] = IsNameToken(tokens[index]);
                if (isName[index])
                {
                    nameCount++;
                }
            }
            // leading counts the name tokens in an unbroken run at the start, and trailing counts
            // the unbroken run at the end; nameCount counts all of them.
            var leading = 0;
            while (leading < count && isName[leading])
            {
                leading++;
            }
            var trailing = 0;
            while (trailing < count && isName[count - 1 - trailing])
            {
                trailing++;
            }
            Int32 start = 0, end;
            var ambiguous = true;
            // When name tokens are all or none of the tokens, nothing sets a run apart, so the
            // first token is taken and the split stays ambiguous.
            if (nameCount == count || nameCount == 0)
            {
                end = 1;
            }
            else if (leading > 0 && leading == nameCount)
            {
                end = leading;
                ambiguous = false;
            }
            else if (trailing > 0 && trailing == nameCount)
            {
                start = count - trailing;
                end = count;
                ambiguous = false;
            }
            else if (leading > 0)
            {
                end = leading;
            }
            else if (trailing > 0)
            {
                start = count - trailing;
                end = count;
            }
            else
            {
                // The name tokens sit only in the middle, so this falls back to the first token,
                // as in the all-or-none case.
                end = 1;
            }
            var family = new System.Collections.Generic.List<String>();
            var given = new System.Collections.Generic.List<String>();
            for (var index = 0; index < count; index++)
            {
                // The tokens from start up to end (end not included) go to the first part, and all
                // others go to the second part in their original order.
                if (index >= start && index < end)
                {
                    family.Add(tokens[index]);
                }
                else
                {
                    given.Add(tokens[index]);
                }
            }
            // Commas are trimmed from the ends of both parts, so input written as "Family, Given"
            // gives no trailing comma.
            var familyName = String.Join(Resources.Messages.Space(), family).Trim(' ', ',');
            var givenName = String.Join(Resources.Messages.Space(), given).Trim(' ', ',');
            return new KeyValueEntry(familyName, givenName, ambiguous);
        }
    }
}
