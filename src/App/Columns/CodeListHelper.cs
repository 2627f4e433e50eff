/*
 * Reads, merges and compares semicolon-separated code lists. ParseCodes and MergeCodes remove
 * duplicates with sets from CollectionHelpers.CreateIgnoreCaseSet and return codes in ordinal
 * order. SameCodes compares two strings as sets, so order and repeats do not matter.
 */
using System;
using System.Collections.Generic;
using App.Commands;
using Resources;

namespace App.Columns
{
    public static class CodeListHelper
    {
        public const string CodePrefix = "CA1;";
        public const int MaxCount = 12;

        /// <summary>
        /// Returns an empty array when the text is null, empty or does not start with
        /// Messages.Py(). Otherwise it drops the first CodePrefix.Length (four) characters, trims
        /// each part, skips empty parts and parts the set has already seen, and sorts the rest
        /// ordinally.
        /// </summary>
        public static string[] ParseCodes(string? employeeNumber)
        {
            if (string.IsNullOrEmpty(employeeNumber) || !employeeNumber.StartsWith(Messages.Py(), StringComparison.Ordinal))
            {
                return Array.Empty<string>();
            }
            HashSet<string> seen = CollectionHelpers.CreateIgnoreCaseSet();
            List<string> codes = new List<string>();
            foreach (string part in employeeNumber.Substring(CodePrefix.Length).Split(';'))
            {
                string code = part.Trim();
                if (code.Length > 0 && seen.Add(code))
                {
                    codes.Add(code);
                }
            }
            string[] result = codes.ToArray();
            Array.Sort(result, StringComparer.Ordinal);
            return result;
        }

        /// <summary>
        /// The first sequence is read fully before the second, so when more than MaxCount distinct
        /// codes exist, the second sequence loses out. For example, with 10 codes in the first and
        /// 5 new ones in the second, only 2 of the 5 are kept.
        /// </summary>
        public static string? MergeCodes(IEnumerable<string>? prioritaires, IEnumerable<string>? autres)
        {
            HashSet<string> seen = CollectionHelpers.CreateIgnoreCaseSet();
            List<string> codes = new List<string>();
            foreach (IEnumerable<string>? source in new IEnumerable<string>?[] { prioritaires, autres })
            {
                if (source != null)
                {
                    foreach (string code in source)
                    {
                        if (!string.IsNullOrEmpty(code) && codes.Count < MaxCount && seen.Add(code))
                        {
                            codes.Add(code);
                        }
                    }
                }
            }
            // Returns null rather than a bare prefix when both inputs are null, empty or contain
            // only empty strings.
            if (codes.Count == 0)
            {
                return null;
            }
            // The codes are sorted only after selection, so the cap picks codes by source order,
            // not by sort order.
            codes.Sort(StringComparer.Ordinal);
            return Messages.Py() + string.Join(Messages.RA(), codes);
        }

        /// <summary>
        /// Null is treated like an empty string, so two nulls, or a null and ";;", compare equal.
        /// Parts are trimmed and empty parts ignored, so "a;b" and " b ;a;a" compare equal.
        /// </summary>
        public static bool SameCodes(string? first, string? second)
        {
            HashSet<string> firstCodes = CollectionHelpers.CreateIgnoreCaseSet();
            HashSet<string> secondCodes = CollectionHelpers.CreateIgnoreCaseSet();
            foreach (string part in (first ?? Messages.a()).Split(';'))
            {
                if (part.Trim().Length > 0)
                {
                    firstCodes.Add(part.Trim());
                }
            }
            foreach (string part in (second ?? Messages.a()).Split(';'))
            {
                if (part.Trim().Length > 0)
                {
                    secondCodes.Add(part.Trim());
                }
            }
            return firstCodes.SetEquals(secondCodes);
        }
    }
}
