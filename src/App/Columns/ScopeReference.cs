/*
 * Parses a text reference into a GroupRole kind and an optional value, and builds the matching
 * text forms. Parse checks a prefix, then two exact forms, then two starting forms that carry a
 * value; the first test that fits decides the kind.
 */
using System;
using Access;
using Resources;

namespace App.Columns
{
    public readonly struct ScopeReference
    {
        public GroupRole? Kind { get; }

        public string? Value { get; }

        private ScopeReference(GroupRole? kind, string? value)
        {
            Kind = kind;
            Value = value;
        }

        /// <summary>
        /// Null, empty or unprefixed text gives a null Kind; prefixed text that fits nothing gives
        /// Unrecognized.
        /// </summary>
        public static ScopeReference Parse(string? text)
        {
            if (string.IsNullOrEmpty(text) || !text.StartsWith(Messages.QA(), StringComparison.OrdinalIgnoreCase))
            {
                return new ScopeReference(null, null);
            }
            string rest = text.Substring(Messages.QA().Length);
            if (string.Equals(rest, Messages.Wb(), StringComparison.OrdinalIgnoreCase))
            {
                return new ScopeReference(GroupRole.Labelled, null);
            }
            if (string.Equals(rest, Messages.Gd(), StringComparison.OrdinalIgnoreCase))
            {
                return new ScopeReference(GroupRole.Fallback, null);
            }
            // The value is everything after the first seven characters of the remainder, and the
            // length test requires at least one such character; a remainder of exactly seven
            // characters falls through to Unrecognized.
            if (rest.StartsWith(Messages.wC(), StringComparison.OrdinalIgnoreCase) && rest.Length > 7)
            {
                return new ScopeReference(GroupRole.Prefixed, rest.Substring(7));
            }
            // Checked after the Prefixed form, so a remainder that fits both takes the Prefixed
            // kind.
            if (rest.StartsWith(Messages.wc(), StringComparison.OrdinalIgnoreCase) && rest.Length > 7)
            {
                return new ScopeReference(GroupRole.Tagged, rest.Substring(7));
            }
            return new ScopeReference(GroupRole.Unrecognized, null);
        }

        public static string Prefixed(string value)
        {
            return Messages.SW() + value;
        }

        public static string Tagged(string value)
        {
            return Messages.Sw() + value;
        }

        public static string Label => Messages.Sv();

        public static string Fallback => Messages.pK();
    }
}
