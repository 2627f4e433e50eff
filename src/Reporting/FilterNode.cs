using System;
using System.Collections.Generic;

namespace Reporting;

/// <summary>
/// Nœud de l'arbre d'un filtre LDAP : composite (et, ou, non) ou feuille de test.
/// </summary>
internal sealed class FilterNode
{
    /// <summary>
    /// Composite node. Leaf fields get empty defaults, so no property is ever null.
    /// </summary>
    public FilterNode(FilterOperator op, IReadOnlyList<FilterNode> children)
    {
        _op = op;
        _children = children;
        _attribute = Resources.Messages.a();
        _value = Resources.Messages.a();
        _binaryValue = Array.Empty<byte>();
        _values = Array.Empty<string>();
        _matchRule = Resources.Messages.a();
    }

    /// <summary>
    /// Single-value leaf. BinaryValue keeps the unescaped bytes, which the GUID and SID tests read
    /// when the text form cannot be used.
    /// </summary>
    public FilterNode(FilterOperator op, string attribute, string value, byte[] binaryValue, string matchRule)
    {
        _op = op;
        _children = Array.Empty<FilterNode>();
        _attribute = attribute;
        _value = value;
        _binaryValue = binaryValue;
        _values = Array.Empty<string>();
        _matchRule = matchRule;
    }

    /// <summary>
    /// Substring leaf. As ParseNode builds it, Values holds the initial, the middle pieces and the
    /// final, in order.
    /// </summary>
    public FilterNode(string attribute, IReadOnlyList<string> values)
    {
        _op = FilterOperator.Substring;
        _children = Array.Empty<FilterNode>();
        _attribute = attribute;
        _value = Resources.Messages.a();
        _binaryValue = Array.Empty<byte>();
        _values = values;
        _matchRule = Resources.Messages.a();
    }

    public FilterOperator Op => _op;
    public IReadOnlyList<FilterNode> Children => _children;
    public string Attribute => _attribute;
    public string Value => _value;
    public byte[] BinaryValue => _binaryValue;
    public IReadOnlyList<string> Values => _values;
    public string MatchRule => _matchRule;

    private readonly FilterOperator _op;
    private readonly IReadOnlyList<FilterNode> _children;
    private readonly string _attribute;
    private readonly string _value;
    private readonly byte[] _binaryValue;
    private readonly IReadOnlyList<string> _values;
    private readonly string _matchRule;
}
