using System;
using System.Collections.Generic;

namespace Directory
{
    /// <summary>
    /// One attribute of a new entry, with its value.
    /// </summary>
    public sealed class FormattedMessage
    {
        public string Key { get; }

        public IReadOnlyList<object> Arguments { get; }

        public FormattedMessage(string key, object value)
        {
            Key = key;
            Arguments = new[] { value };
        }
    }

    /// <summary>
    /// One change to an entry's attribute. Primary replaces the values; None adds the values given;
    /// Secondary deletes the values given, or the whole attribute when none is given.
    /// </summary>
    public sealed class DiagnosticMessage
    {
        public string Key { get; }

        public AdjustmentKind Kind { get; }

        public IReadOnlyList<object> Arguments { get; }

        private DiagnosticMessage(string key, AdjustmentKind kind, IReadOnlyList<object> arguments)
        {
            Key = key;
            Kind = kind;
            Arguments = arguments;
        }

        /// <summary>Replaces the attribute's values with this one.</summary>
        public static DiagnosticMessage Create(string key, object value)
            => new DiagnosticMessage(key, AdjustmentKind.Primary, new[] { value });

        /// <summary>Adds these values to the attribute (SyncMembersHandler's additions).</summary>
        public static DiagnosticMessage Create(string key, IReadOnlyList<object> values)
            => new DiagnosticMessage(key, AdjustmentKind.None, values);

        /// <summary>Deletes these values from the attribute.</summary>
        public static DiagnosticMessage CreateDeferred(string key, IReadOnlyList<object> values)
            => new DiagnosticMessage(key, AdjustmentKind.Secondary, values);

        /// <summary>Clears the attribute.</summary>
        public static DiagnosticMessage CreateEmpty(string key)
            => new DiagnosticMessage(key, AdjustmentKind.Secondary, Array.Empty<object>());
    }
}
