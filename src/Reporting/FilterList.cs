using System.Collections.Generic;

namespace Reporting;

/// <summary>
/// Collecteur des critères de recherche.
/// </summary>
public sealed class FilterList
{
    /// <summary>
    /// Criteria keep insertion order. Items is a live read-only view, so later Add or Clear calls
    /// show through it.
    /// </summary>
    private readonly List<SearchCriteria> _items = new();

    public IReadOnlyList<SearchCriteria> Items => _items;

    public void Clear() => _items.Clear();

    public void Add(SearchCriteria criteria) => _items.Add(criteria);
}
