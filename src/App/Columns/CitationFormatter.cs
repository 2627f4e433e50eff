/*
 * Turns import options and a signing key into at most twelve sorted, distinct citation lines.
 * FormatRecord normalizes the footer, the columns, the notes, the title, the subtitle and the
 * header date, then passes them to FormatLines. FormatLines builds one input string per usable
 * part, fingerprints all inputs with the key in one call, and prefixes each fingerprint with the
 * kind of its input. SortUnique then orders the lines ordinally and removes duplicates before the
 * list is cut to twelve.
 */
#nullable enable
using System;
using System.Collections.Generic;
using App.Commands;

namespace App.Columns
{
    public static class CitationFormatter
    {
        public static String[] FormatRecord(ImportOptions options, SigningKey key)
        {
            // A missing key is an error, but missing options only give an empty result, so the key
            // is checked first.
            if (key == null)
            {
                throw ImportHelpers.CreateEmptyError();
            }
            if (options == null)
            {
                return Array.Empty<String>();
            }
            // The normalized footer always comes first, even when the options list no columns;
            // FormatLines later skips it if it is empty.
            var names = new System.Collections.Generic.List<String> { ImportHelpers.NormalizeUpper(options.GetFooter()) };
            if (options.GetColumns() != null)
            {
                foreach (var name in options.GetColumns())
                {
                    names.Add(ImportHelpers.NormalizeUpper(name));
                }
            }
            var title = options.GetTitle() ?? Resources.Messages.Empty();
            var subtitle = ImportHelpers.NormalizeText(options.GetSubtitle());
            // Only the part before the first comma is kept, so "Smith, J." becomes "Smith".
            if (subtitle.IndexOf(',') >= 0)
            {
                subtitle = subtitle.Split(',')[0].Trim();
            }
            var dateIso = ImportHelpers.NormalizeDate(options.GetHeader());
            // Title and subtitle pass through NormalizeWithMode with ViewMode.Tree, but the names
            // and notes are only upper-cased.
            return FormatLines(names, ImportHelpers.NormalizeUpper(options.GetNotes()), TextNormalizer.NormalizeWithMode(ImportHelpers.NormalizeText(title), ViewMode.Tree), TextNormalizer.NormalizeWithMode(subtitle, ViewMode.Tree), dateIso, key);
        }

        internal static String[] FormatLines(
            IReadOnlyList<String> names,
            String notes,
            String title,
            String subtitle,
            String? dateIso,
            SigningKey key)
        {
            // inputs and kinds grow in step, so kinds[i] labels inputs[i]; the loop below relies
            // on ComputeFingerprints returning its results in the same order.
            var inputs = new System.Collections.Generic.List<String>();
            var kinds = new System.Collections.Generic.List<String>();
            foreach (var name in names)
            {
                if (!String.IsNullOrEmpty(name))
                {
                    inputs.Add(Resources.Messages.AuthorInputPrefix() + name);
                    kinds.Add(Resources.Messages.AuthorKind());
                }
            }
            if (notes.Length > 0)
            {
                inputs.Add(Resources.Messages.TitleInputPrefix() + notes);
                kinds.Add(Resources.Messages.TitleKind());
            }
            // The full and short inputs are added together, and only when the date parsed and both
            // title and subtitle are non-empty.
            if (dateIso != null && title.Length > 0 && subtitle.Length > 0)
            {
                inputs.Add(Resources.Messages.FullInputPrefix() + title + Resources.Messages.Separator() + subtitle + Resources.Messages.Separator() + dateIso);
                kinds.Add(Resources.Messages.FullKind());
                inputs.Add(Resources.Messages.ShortInputPrefix() + subtitle + Resources.Messages.Separator() + dateIso);
                kinds.Add(Resources.Messages.ShortKind());
            }
            var lines = new System.Collections.Generic.List<String>();
            if (inputs.Count > 0)
            {
                // The key is only used when there is something to fingerprint; with no inputs the
                // result is an empty array.
                var fingerprints = key.ComputeFingerprints(inputs);
                for (var index = 0; index < kinds.Count; index++)
                {
                    var line = kinds[index] + fingerprints[index];
                    lines.Add(line);
                }
            }
            var sorted = SortUnique((IEnumerable<String>)lines);
            // No more than twelve lines are returned; after sorting, these are the twelve that
            // come first in ordinal order.
            var count = Math.Min(sorted.Count, 12);
            var result = new String[count];
            for (var index = 0; index < count; index++)
            {
                result[index] = sorted[index];
            }
            return result;
        }

        /// <summary>
        /// Insertion sort by String.CompareOrdinal that drops exact duplicates; for "b","a","b" the
        /// result is "a","b". Its cost grows with the square of the input size, which stays small
        /// here.
        /// </summary>
        internal static List<String> SortUnique(IEnumerable<String> values)
        {
            var sorted = new System.Collections.Generic.List<String>();
            foreach (var value in values)
            {
                Int32 position;
                Boolean found;
                // The scan stops at the first equal entry (duplicate) or the first larger entry
                // (insert point); if neither is found, position ends at sorted.Count, so the value
                // is appended.
                for (position = 0, found = false; position < sorted.Count; position++)
                {
                    var existing = sorted[position];
                    var comparison = String.CompareOrdinal(existing, value);
                    if (comparison == 0)
                    {
                        found = true;
                        break;
                    }
                    if (comparison > 0)
                    {
                        break;
                    }
                }
                if (!found)
                {
                    sorted.Insert(position, value);
                }
            }
            return sorted;
        }

        public static String JoinOrEmpty(IEnumerable<String> values)
        {
            // Falls back to the empty message when MergeCodes returns null, so callers never get
            // null.
            return CodeListHelper.MergeCodes(values, null) ?? Resources.Messages.Empty();
        }
    }
}
