/*
 * Immutable holder for one page of search output: the result bags, named warnings and a truncation
 * flag, kept exactly as passed to the constructor, with no copying or null checks.
 */
using System.Collections.Generic;

namespace Reporting
{
    public sealed class SearchPage
    {
        public IReadOnlyList<global::Core.DataBag> Items { get { return items; } }
        public IReadOnlyList<NamedValue> Warnings { get { return warnings; } }
        public bool IsTruncated { get { return isTruncated; } }
        public SearchPage(IReadOnlyList<global::Core.DataBag> items, IReadOnlyList<NamedValue> warnings, bool isTruncated)
        {
            this.items = items;
            this.warnings = warnings;
            this.isTruncated = isTruncated;
        }

        private readonly IReadOnlyList<global::Core.DataBag> items;
        private readonly IReadOnlyList<NamedValue> warnings;
        private readonly bool isTruncated;
    }
}
