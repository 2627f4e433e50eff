using System;
using System.Collections.Generic;
using Core;
using Messages = Resources.Messages;

namespace Reporting
{
    public static class PasswordPolicy
    {
        /// <summary>
        /// Length is checked first; with the complexity flag off, nothing else applies.
        /// </summary>
        public static bool IsAcceptable(char[] password, DataBag policy, string sam, string nomAffiche)
        {
            if (password.Length < policy.GetInt(Messages.OW(), 0))
                return false;
            if (!policy.GetBool(Messages.OX(), false))
                return true;
            int num1 = 0;
            int num2 = 0;
            int num3 = 0;
            int num4 = 0;
            foreach (char input in password)
            {
                // Each character counts in one class only, and anything not upper, lower or digit
                // counts as other. At least three of the four classes are required.
                if (char.IsUpper(input))
                    num1 = 1;
                else if (char.IsLower(input))
                    num2 = 1;
                else if (char.IsDigit(input))
                    num3 = 1;
                else
                    num4 = 1;
            }
            if (num1 + num2 + num3 + num4 < 3)
                return false;
            char[] upper = new char[password.Length];
            try
            {
                for (int index = 0; index < password.Length; ++index)
                    upper[index] = char.ToUpperInvariant(password[index]);
                // Account names and name tokens shorter than 3 characters are ignored. Matching
                // runs on an uppercased copy, so it ignores case.
                if (!string.IsNullOrEmpty(sam) && sam.Length >= 3 && PasswordPolicy.ContainsSequence(upper, sam.ToUpperInvariant()))
                    return false;
                if (!string.IsNullOrEmpty(nomAffiche))
                {
                    foreach (string input in nomAffiche.Split(new char[7]
                    {
            ',',
            '.',
            '-',
            '_',
            '#',
            ' ',
            '\t'
                    }))
                    {
                        if (input.Length >= 3 && PasswordPolicy.ContainsSequence(upper, input.ToUpperInvariant()))
                            return false;
                    }
                }
            }
            finally
            {
                // Clears the uppercased copy on every exit path, including early returns.
                Array.Clear((Array)upper, 0, upper.Length);
            }
            return true;
        }

        private static bool ContainsSequence(char[] text, string part)
        {
            if (part.Length == 0 || part.Length > text.Length)
                return false;
            for (int index1 = 0; index1 + part.Length <= text.Length; ++index1)
            {
                bool flag = true;
                for (int index2 = 0; index2 < part.Length; ++index2)
                {
                    if ((int)text[index1 + index2] != (int)part[index2])
                    {
                        flag = false;
                        break;
                    }
                }
                if (flag)
                    return true;
            }
            return false;
        }

        public static DataBag SelectBestMatch(
          DataBag fallback,
          IReadOnlyList<DataBag> candidates,
          string primaryName,
          IReadOnlyList<string> otherNames)
        {
            HashSet<string> stringSet = new HashSet<string>((IEqualityComparer<string>)StringComparer.Ordinal)
      {
        NameNormalizer.Normalize(primaryName)
      };
            foreach (string name in (IEnumerable<string>)otherNames)
                stringSet.Add(NameNormalizer.Normalize(name));
            DataBag s = (DataBag)null;
            foreach (DataBag objet in (IEnumerable<DataBag>)candidates)
            {
                bool flag = false;
                foreach (string name in (IEnumerable<string>)objet.GetStrings(Messages.OU()))
                {
                    if (stringSet.Contains(NameNormalizer.Normalize(name)))
                        flag = true;
                }
                // Among matching candidates the lowest value wins, a missing value ranks last, and
                // ties keep the earlier candidate.
                if (flag && (s == null || objet.GetInt(Messages.OV(), int.MaxValue) < s.GetInt(Messages.OV(), int.MaxValue)))
                    s = objet;
            }
            return s ?? fallback;
        }

        /// <summary>
        /// A policy without the flag counts as enabled.
        /// </summary>
        public static bool IsEnabled(DataBag policy) => policy.GetBool(Messages.fI(), true);

        public static char[] DecodeQuotedUtf16(byte[] data)
        {
            // Requires an even byte count and at least the two quote characters, so four bytes
            // give an empty result.
            if (data.Length < 4 || data.Length % 2 != 0)
                throw ErrorFactory.InvalidSyntax(Messages.oC(), Messages.oc());
            char[] chars = new char[data.Length / 2];
            try
            {
                for (int index = 0; index < chars.Length; ++index)
                    chars[index] = (char)((uint)data[2 * index] | (uint)data[2 * index + 1] << 8);
                if ((int)chars[0] != 34 || (int)chars[chars.Length - 1] != 34)
                    throw ErrorFactory.InvalidSyntax(Messages.oC(), Messages.oD());
                char[] destinationArray = new char[chars.Length - 2];
                Array.Copy((Array)chars, 1, (Array)destinationArray, 0, destinationArray.Length);
                return destinationArray;
            }
            finally
            {
                // The returned array is a separate copy for the caller to clear. This buffer is
                // cleared even when a check throws.
                Array.Clear((Array)chars, 0, chars.Length);
            }
        }
    }
}
