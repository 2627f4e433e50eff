/*
 * Builds comparison keys and rewrites dotted or delimited name strings. ToAlphanumericKey applies
 * the Replacements pairs in order, decomposes the text to Unicode Form D, drops combining marks
 * and keeps only ASCII letters and digits, upper-cased. Matches compares two such keys and falls
 * back to App.Commands.TextNormalizer.AreSameName when they differ or the first key is empty.
 * ReverseLabels splits its input with SplitPattern, takes group 2 of each part that matches
 * PartPattern, cleans it with CleanupPattern and joins the values in reverse order. PrefixLabels
 * splits on dots and prefixes and joins the non-empty labels.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using System.Text.RegularExpressions;

using System.Globalization;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace Annotations
{
    public static class TextNormalizer
    {
        /// <summary>
        /// Each row is {search, replacement}. The rows are applied one after another with
        /// String.Replace, which matches ordinally, so a later row can rewrite text produced by an
        /// earlier one.
        /// </summary>
        static readonly String[][] Replacements = new String[][]
        {
            new String[]{ global::Resources.Messages.O(), global::Resources.Messages.o() },
            new String[]{ global::Resources.Messages.P(), global::Resources.Messages.p() },
            new String[]{ global::Resources.Messages.Q(), global::Resources.Messages.q() },
            new String[]{ global::Resources.Messages.R(), global::Resources.Messages.r() },
            new String[]{ global::Resources.Messages.S(), global::Resources.Messages.s() },
            new String[]{ global::Resources.Messages.T(), global::Resources.Messages.t() },
            new String[]{ global::Resources.Messages.U(), global::Resources.Messages.u() },
            new String[]{ global::Resources.Messages.V(), global::Resources.Messages.v() },
            new String[]{ global::Resources.Messages.W(), global::Resources.Messages.w() },
            new String[]{ global::Resources.Messages.X(), global::Resources.Messages.x() },
            new String[]{ global::Resources.Messages.Y(), global::Resources.Messages.y() },
            new String[]{ global::Resources.Messages.Z(), global::Resources.Messages.z() },
            new String[]{ global::Resources.Messages.aA(), global::Resources.Messages.aa() },
            new String[]{ global::Resources.Messages.aB(), global::Resources.Messages.z() },
            new String[]{ global::Resources.Messages.ab(), global::Resources.Messages.aa() },
            new String[]{ global::Resources.Messages.aC(), global::Resources.Messages.ac() },
            new String[]{ global::Resources.Messages.aD(), global::Resources.Messages.ad() },
            new String[]{ global::Resources.Messages.aE(), global::Resources.Messages.ae() },
            new String[]{ global::Resources.Messages.aF(), global::Resources.Messages.af() }
        };

        /// <summary>
        /// SplitPattern and PartPattern ignore case. PartPattern must capture group 2, and
        /// Singleline lets "." cross newlines in PartPattern and CleanupPattern.
        /// </summary>
        static readonly Regex SplitPattern = new Regex(global::Resources.Messages.aG(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex PartPattern = new Regex(global::Resources.Messages.ag(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        static readonly Regex CleanupPattern = new Regex(global::Resources.Messages.aH(), RegexOptions.Singleline | RegexOptions.CultureInvariant);

        public static String ToAlphanumericKey(String valeur)
        {
            String text = valeur ?? global::Resources.Messages.a();
            String[][] replacements = Replacements;
            foreach (String[] pair in replacements)
            {
                text = text.Replace(pair[0], pair[1]);
            }
            // Form D splits a precomposed letter into a base letter and a combining mark. For
            // example, "é" becomes "e" plus U+0301, and the filter below keeps only the base.
            String decomposed = text.Normalize(NormalizationForm.FormD);
            StringBuilder builder = new StringBuilder(decomposed.Length);
            foreach (Char character in decomposed)
            {
                // Characters in any of the three mark categories are skipped before upper-casing.
                if (char.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark
                    && char.GetUnicodeCategory(character) != UnicodeCategory.SpacingCombiningMark
                    && char.GetUnicodeCategory(character) != UnicodeCategory.EnclosingMark)
                {
                    Char upper = char.ToUpperInvariant(character);
                    // Only A–Z and 0–9 survive. For the decomposed text of "é-1", the characters
                    // "e", U+0301, "-" and "1" yield "E", nothing, nothing and "1", giving "E1".
                    if ((upper >= 'A' && upper <= 'Z') || (upper >= '0' && upper <= '9'))
                    {
                        builder.Append(upper);
                    }
                }
            }
            return builder.ToString();
        }

        public static Boolean Matches(String value, String other)
        {
            // A null or empty second argument counts as a match whatever the first argument is.
            if (string.IsNullOrEmpty(other))
            {
                return true;
            }
            String valueKey = ToAlphanumericKey(value);
            String otherKey = ToAlphanumericKey(other);
            // An empty key for value never matches by key, even when otherKey is also empty; for
            // example, "--" and "!!" both reduce to empty keys. Such pairs are left to
            // AreSameName.
            if (valueKey.Length > 0)
            {
                if (string.Equals(valueKey, otherKey, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            // Reached when the keys differ or value yields no key characters.
            return global::App.Commands.TextNormalizer.AreSameName(value, other);
        }

        public static String ReverseLabels(String dn)
        {
            List<String> values = new List<String>();
            // Null input is replaced by Messages.a(). Each part is trimmed before matching, and
            // parts that do not match PartPattern are skipped.
            foreach (var part in SplitPattern.Split(dn ?? global::Resources.Messages.a()))
            {
                var match = PartPattern.Match(part.Trim());
                if (match.Success)
                {
                    values.Add(CleanupPattern.Replace(match.Groups[2].Value, global::Resources.Messages.M()));
                }
            }
            // List.Reverse works in place, so parts captured as a, b, c are joined as c, b, a with
            // the separator from Messages.m().
            values.Reverse();
            return String.Join(global::Resources.Messages.m(), values.ToArray());
        }

        public static String PrefixLabels(String domaine)
        {
            List<String> labels = new List<String>();
            // Split('.') produces empty pieces for leading, trailing or doubled dots. "a..b."
            // gives "a", "", "b" and "", and only "a" and "b" are prefixed with Messages.N() and
            // joined with Messages.n().
            foreach (var label in (domaine ?? global::Resources.Messages.a()).Split('.'))
            {
                if (label.Length > 0)
                {
                    labels.Add(global::Resources.Messages.N() + label);
                }
            }
            return String.Join(global::Resources.Messages.n(), labels.ToArray());
        }
    }
}
