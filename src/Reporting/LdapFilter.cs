using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Core;

namespace Reporting;

/// <summary>
/// Filtre LDAP (RFC 2254) représenté comme un arbre, évalué contre les
/// valeurs d'attributs d'une entrée.
/// </summary>
public sealed class LdapFilter
{
    private readonly FilterNode _root;
    private readonly string _source;
    private readonly IReadOnlyList<string> _attributeNames;

    public string Source => _source;

    /// <summary>Liste des attributs présents dans le filtre.</summary>
    public IReadOnlyList<string> AttributeNames => _attributeNames;

    /// <summary>
    /// Walks the tree with a stack rather than recursion. Only leaves contribute a name; composite
    /// nodes contribute their children. Children are pushed in order and popped in reverse, so
    /// "(&amp;(a=1)(b=2))" gives [b, a].
    /// </summary>
    private LdapFilter(string source, FilterNode root)
    {
        _source = source;
        _root = root;

        // Collecte des attributs (dédup, insensible à la casse)
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        var pending = new Stack<FilterNode>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            FilterNode node = pending.Pop();
            // The operator test also catches composites with no children, such as "(&)", so they
            // never add a leaf's empty attribute.
            if (node.Children.Count > 0 || node.Op == FilterOperator.And || node.Op == FilterOperator.Or || node.Op == FilterOperator.Not)
            {
                foreach (FilterNode child in node.Children)
                {
                    pending.Push(child);
                }

                continue;
            }

            // Names are compared ignoring case, so "(|(cn=x)(CN=y))" lists the attribute once,
            // spelled as in the first leaf visited.
            if (seen.Add(node.Attribute))
            {
                names.Add(node.Attribute);
            }
        }
        _attributeNames = names;
    }

    // --- Parser ---

    public static LdapFilter Parse(string filtre)
    {
        // A null filter is replaced by the a() text before trimming. The same substitute is used
        // for error messages and Source.
        string text = (filtre ?? Resources.Messages.a()).Trim();
        if (text.Length == 0)
        {
            throw CreateError(filtre ?? Resources.Messages.a(), Resources.Messages.nJ());
        }

        // Accepte les filtres complets ou l'expression seule sans parenthèses extérieures
        if (text[0] != '(')
        {
            text = Resources.Messages.nj() + text + Resources.Messages.Eb();
        }

        int position = 0;
        FilterNode root = ParseNode(text, ref position, filtre ?? Resources.Messages.a());
        // Text left after the first complete node is rejected, such as two top-level nodes side by
        // side.
        if (position != text.Length)
        {
            throw CreateError(filtre ?? Resources.Messages.a(), Resources.Messages.nK());
        }
        // Source keeps the caller's text, not the trimmed or wrapped form.
        return new LdapFilter(filtre ?? Resources.Messages.a(), root);
    }

    private static ArgumentException CreateError(string filter, string reason) => new(Resources.Messages.nk() + reason + Resources.Messages.nL() + filter);

    /// <summary>
    /// Recursive descent. On entry, position must be at '('. On return, it is just past that node's
    /// closing ')'.
    /// </summary>
    private static FilterNode ParseNode(string text, ref int position, string filter)
    {
        if (position >= text.Length || text[position] != '(')
        {
            throw CreateError(filter, Resources.Messages.nl() + position.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        position++; // skip '('
        if (position >= text.Length)
        {
            throw CreateError(filter, Resources.Messages.nM());
        }
        char marker = text[position];

        // Composite : &, |
        if (marker == '&' || marker == '|')
        {
            position++;
            var children = new List<FilterNode>();
            // Children are read only while the next character is '('. "(&)" gives an And with no
            // children, which Evaluate treats as true; an empty Or is false.
            while (position < text.Length && text[position] == '(')
            {
                children.Add(ParseNode(text, ref position, filter));
            }

            // Any other character between children, such as a space, ends the list and fails here.
            if (position >= text.Length || text[position] != ')')
            {
                throw CreateError(filter, Resources.Messages.nm());
            }
            position++; // skip ')'
            return new FilterNode(marker == '&' ? FilterOperator.And : FilterOperator.Or, children);
        }

        // Not : !
        if (marker == '!')
        {
            position++;
            // Not takes exactly one operand. A second operand fails the ')' check below.
            FilterNode operand = ParseNode(text, ref position, filter);
            if (position >= text.Length || text[position] != ')')
            {
                throw CreateError(filter, Resources.Messages.nN());
            }
            position++;
            return new FilterNode(FilterOperator.Not, new[]{operand});
        }

        // Simple : attr OP value
        int end = text.IndexOf(')', position);
        if (end < 0)
        {
            throw CreateError(filter, Resources.Messages.nm());
        }
        string leaf = text.Substring(position, end - position);
        position = end + 1;

        // Pas de parenthèses imbriquées dans une feuille simple
        if (leaf.IndexOf('(') >= 0)
        {
            throw CreateError(filter, Resources.Messages.nn());
        }

        Match match = LeafPattern.Match(leaf);
        if (!match.Success)
        {
            throw CreateError(filter, Resources.Messages.nO() + leaf + Resources.Messages.no());
        }
        string attribute = match.Groups[1].Value;
        string matchRule = match.Groups[2].Value; // ':' éventuel pour bitAnd / bitOr
        string op = match.Groups[3].Value;
        string rawValue = match.Groups[4].Value;

        // The extensible test comes before the presence and substring tests. Any match rule sends
        // the leaf here, whatever its operator.
        if (op == Resources.Messages.nP() || matchRule.Length > 0)
        {
            var extensible = Unescape(rawValue, filter);
            return new FilterNode(FilterOperator.Extensible, attribute, extensible.Value, extensible.Key, matchRule);
        }

        if (op == Resources.Messages.Ef() && rawValue == Resources.Messages.JV())
        {
            return new FilterNode(FilterOperator.Present, attribute, Resources.Messages.a(), Array.Empty<byte>(), Resources.Messages.a());
        }

        // The raw value is split on '*' before unescaping, so an escaped \2a stays a literal
        // character. Empty pieces are kept: "ab*" gives ["ab", ""] and "*x*" gives ["", "x", ""].
        // The first piece is the initial, the last is the final.
        if (op == Resources.Messages.Ef() && rawValue.IndexOf('*') >= 0)
        {
            var segments = new List<string>();
            foreach (string segment in rawValue.Split('*'))
            {
                segments.Add(Unescape(segment, filter).Value);
            }
            return new FilterNode(attribute, segments);
        }

        var value = Unescape(rawValue, filter);
        // Any operator other than the np() and nQ() texts is treated as equality.
        FilterOperator comparison = op == Resources.Messages.np() ? FilterOperator.GreaterOrEqual : op == Resources.Messages.nQ() ? FilterOperator.LessOrEqual : FilterOperator.Equality;
        return new FilterNode(comparison, attribute, value.Value, value.Key, Resources.Messages.a());
    }

    /// <summary>
    /// Déséchappe la valeur d'un filtre RFC 2254 : chaque séquence
    /// <c>\hh</c> est décodée en un octet réel. Le reste est encodé UTF-8.
    /// Les attributs binaires sont des blobs arbitraires (un GUID peut
    /// contenir des octets &gt; 127).
    /// </summary>
    private static KeyValuePair<byte[], string> Unescape(string value, string filter)
    {
        // Returns the raw bytes as the key and their UTF-8 text as the value. For example, "a\41"
        // gives bytes 0x61 0x41 and text "aA".
        var bytes = new List<byte>(value.Length);
        int index = 0;
        while (index < value.Length)
        {
            char current = value[index];
            if (current == '\\')
            {
                if (index + 2 >= value.Length)
                {
                    throw CreateError(filter, Resources.Messages.nq());
                }
                // Exactly two hex digits must follow a backslash. Any other character after '\' is
                // an error, not a literal.
                string hex = value.Substring(index + 1, 2);
                if (!IsHexDigit(hex[0]) || !IsHexDigit(hex[1]))
                {
                    throw CreateError(filter, Resources.Messages.nR() + hex);
                }
                bytes.Add(byte.Parse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture));
                index += 3;
                continue;
            }
            bytes.AddRange(Encodings.Utf8.GetBytes(current.ToString()));
            index++;
        }
        byte[] raw = bytes.ToArray();
        return new KeyValuePair<byte[], string>(raw, Encodings.Utf8.GetString(raw));
    }

    private static bool IsHexDigit(char c) => c >= '0' && c <= '9' || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F';

    // --- Évaluation contre un dictionnaire d'entrée ---

    /// <summary>
    /// Évalue le filtre contre un dictionnaire d'attributs. Le callback
    /// recherche les valeurs pour un nom ; renvoie une liste vide si absent.
    /// </summary>
    public bool Matches(Func<string, IReadOnlyList<string>> lookup) => Evaluate(_root, lookup);

    /// <inheritdoc cref="Matches(Func{string, IReadOnlyList{string}})"/>
    public bool Matches(IReadOnlyDictionary<string, IReadOnlyList<string>> values) =>
        Matches(attribut => values.TryGetValue(attribut, out IReadOnlyList<string> found) ? found : Array.Empty<string>());

    /// <summary>
    /// And and Or stop at the first child that decides the result. Leaves first drop null and empty
    /// values.
    /// </summary>
    private static bool Evaluate(FilterNode node, Func<string, IReadOnlyList<string>> lookup)
    {
        switch (node.Op)
        {
            case FilterOperator.And:
            {
                foreach (FilterNode child in node.Children)
                {
                    if (!Evaluate(child, lookup))
                    {
                        return false;
                    }
                }

                return true;
            }
            case FilterOperator.Or:
            {
                foreach (FilterNode child in node.Children)
                {
                    if (Evaluate(child, lookup))
                    {
                        return true;
                    }
                }

                return false;
            }
            case FilterOperator.Not:
            {
                return !Evaluate(node.Children[0], lookup);
            }
        }

        // An attribute holding only empty strings counts as absent.
        var values = new List<string>();
        foreach (string candidate in lookup(node.Attribute))
        {
            if (!string.IsNullOrEmpty(candidate))
            {
                values.Add(candidate);
            }
        }

        // Le test de présence vérifie l'existence d'au moins une valeur.
        if (node.Op == FilterOperator.Present)
        {
            return values.Count > 0;
        }
        // Every test other than presence is false when there are no values, so a Not over such a
        // test is true.
        if (values.Count == 0)
        {
            return false;
        }

        FilterOperator op = node.Op;
        switch (op)
        {
            case FilterOperator.Equality:
            {
                return MatchEquality(node, values);
            }
            case FilterOperator.Substring:
            {
                return MatchSubstring(node, values);
            }
            // For multi-valued attributes, one value meeting the bound is enough.
            case FilterOperator.GreaterOrEqual:
            {
                foreach (string candidate in values)
                {
                    if (Compare(candidate, node.Value) >= 0)
                    {
                        return true;
                    }
                }

                return false;
            }
            case FilterOperator.LessOrEqual:
            {
                foreach (string candidate in values)
                {
                    if (Compare(candidate, node.Value) <= 0)
                    {
                        return true;
                    }
                }

                return false;
            }
            case FilterOperator.Extensible:
            {
                return MatchExtensible(node, values);
            }
        }

        return false;
    }

    /// <summary>
    /// GUID, SID and the mq() attribute are compared in their own canonical forms. Everything else
    /// is compared through NameNormalizer, ordinally.
    /// </summary>
    private static bool MatchEquality(FilterNode node, List<string> values)
    {
        // Attribut GUID : comparaison sur la forme canonique du GUID.
        if (string.Equals(node.Attribute, Resources.Messages.lw(), StringComparison.OrdinalIgnoreCase))
        {
            // If the value cannot be read as a GUID, this is null and no candidate matches.
            string expectedGuid = NormalizeGuid(node);
            foreach (string candidate in values)
            {
                if (string.Equals(candidate, expectedGuid, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        // Attribut SID : comparaison sur la forme textuelle du SID.
        if (string.Equals(node.Attribute, Resources.Messages.mn(), StringComparison.OrdinalIgnoreCase))
        {
            string expectedSid = NormalizeSid(node);
            foreach (string candidate in values)
            {
                if (string.Equals(candidate, expectedSid, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        // Valeur sans '=' : comparaison avec la valeur du premier RDN, sans tirets.
        if (string.Equals(node.Attribute, Resources.Messages.mq(), StringComparison.OrdinalIgnoreCase) && node.Value.IndexOf('=') < 0)
        {
            string expected = StripDashes(NameNormalizer.Normalize(node.Value));
            foreach (string candidate in values)
            {
                // Only the text before the first comma is used. A part with no '=' is taken whole,
                // since IndexOf returns -1 and Substring starts at 0.
                string firstPart = candidate.Split(new[]{','}, 2)[0];
                if (string.Equals(StripDashes(NameNormalizer.Normalize(firstPart.Substring(firstPart.IndexOf('=') + 1))), expected, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        string normalized = NameNormalizer.Normalize(node.Value);
        foreach (string candidate in values)
        {
            if (string.Equals(NameNormalizer.Normalize(candidate), normalized, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the input unchanged when it holds no '-'.
    /// </summary>
    private static string StripDashes(string value)
    {
        if (value.IndexOf('-') >= 0)
        {
            return value.Replace(Resources.Messages.hM(), Resources.Messages.a());
        }
        return value;
    }

    /// <summary>
    /// Returns null for a value that is neither 16 raw bytes nor GUID text. A 16-character ASCII
    /// value also has 16 bytes; GuidPattern keeps such values on the text path when they match it.
    /// </summary>
    private static string NormalizeGuid(FilterNode node)
    {
        // 16 octets bruts qui ne forment pas un GUID textuel : conversion directe.
        if (node.BinaryValue.Length == 16 && !GuidPattern.IsMatch(node.Value))
        {
            return new Guid(node.BinaryValue).ToString(Resources.Messages.aa(), System.Globalization.CultureInfo.InvariantCulture);
        }

        // Sinon, analyse de la forme textuelle.
        if (!Guid.TryParse(node.Value, out Guid guid))
        {
            return null;
        }
        return guid.ToString(Resources.Messages.aa(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null for malformed raw bytes, so the equality test then fails.
    /// </summary>
    private static string NormalizeSid(FilterNode node)
    {
        if (node.Value.StartsWith(Resources.Messages.nI(), StringComparison.OrdinalIgnoreCase))
        {
            return node.Value.ToUpperInvariant();
        }

        // Octets bruts : 8 octets d'en-tête (révision 1) puis 4 octets par sous-autorité.
        byte[] raw = node.BinaryValue;
        if (raw.Length < 8 || raw[0] != 1)
        {
            return null;
        }

        // Exact length is required. One sub-authority needs 8 + 4 = 12 bytes; five need 28.
        int subAuthorityCount = raw[1];
        if (raw.Length != 8 + 4 * subAuthorityCount)
        {
            return null;
        }

        return global::Directory.SearchEntry.FormatSid(raw);
    }

    private static bool MatchSubstring(FilterNode node, List<string> values)
    {
        // Split always yields at least two segments here, so the initial and final are separate
        // entries. Middle segments must appear in order, each after the previous match.
        IReadOnlyList<string> segments = node.Values;
        string initial = NameNormalizer.Normalize(segments[0]);
        string final = NameNormalizer.Normalize(segments[segments.Count - 1]);
        foreach (string candidate in values)
        {
            string normalized = NameNormalizer.Normalize(candidate);
            if (!normalized.StartsWith(initial, StringComparison.Ordinal))
            {
                continue;
            }

            int offset = initial.Length;
            bool matched = true;
            for (int index = 1; index < segments.Count - 1; index++)
            {
                string segment = NameNormalizer.Normalize(segments[index]);
                // Empty middle segments, as produced by "**", are skipped.
                if (segment.Length == 0)
                {
                    continue;
                }

                int found = normalized.IndexOf(segment, offset, StringComparison.Ordinal);
                if (found < 0)
                {
                    matched = false;
                    break;
                }
                offset = found + segment.Length;
            }
            // The final segment must fit after the last middle match without overlapping it.
            // "a*bc*c" fails on "abc": offset 3 leaves 0 characters for "c", even though "abc"
            // ends with "c".
            if (matched && normalized.Length - offset < final.Length)
            {
                matched = false;
            }
            else if (matched && !normalized.EndsWith(final, StringComparison.Ordinal))
            {
                matched = false;
            }

            if (matched)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Example: "9" against "10" is less when compared as numbers, but greater when compared
    /// ordinally. If only one side is an integer, the ordinal comparison is used.
    /// </summary>
    private static int Compare(string left, string right)
    {
        // Comparaison numérique si les deux sont entiers, sinon ordinale sur valeur normalisée.
        if (long.TryParse(left, System.Globalization.NumberStyles.AllowLeadingSign,
                      System.Globalization.CultureInfo.InvariantCulture, out long leftNumber)
            && long.TryParse(right, System.Globalization.NumberStyles.AllowLeadingSign,
                         System.Globalization.CultureInfo.InvariantCulture, out long rightNumber))
        {
            return leftNumber.CompareTo(rightNumber);
        }
        return string.CompareOrdinal(NameNormalizer.Normalize(left), NameNormalizer.Normalize(right));
    }

    /// <summary>
    /// Under nr(), every mask bit must be set; under nS(), any one bit is enough. Mask 6 against
    /// value 4: 4 &amp; 6 = 4, which fails nr() and passes nS(). A non-numeric mask never matches.
    /// Non-numeric values are skipped. Other rules fall back to normalized equality.
    /// </summary>
    private static bool MatchExtensible(FilterNode node, List<string> values)
    {
        if (node.MatchRule == Resources.Messages.nr() || node.MatchRule == Resources.Messages.nS())
        {
            if (!long.TryParse(node.Value, System.Globalization.NumberStyles.AllowLeadingSign,
                           System.Globalization.CultureInfo.InvariantCulture, out long mask))
            {
                return false;
            }

            foreach (string candidate in values)
            {
                if (!long.TryParse(candidate, System.Globalization.NumberStyles.AllowLeadingSign,
                               System.Globalization.CultureInfo.InvariantCulture, out long number))
                {
                    continue;
                }

                if (node.MatchRule == Resources.Messages.nr() && (number & mask) == mask)
                {
                    return true;
                }
                if (node.MatchRule == Resources.Messages.nS() && (number & mask) != 0)
                {
                    return true;
                }
            }

            return false;
        }

        string normalized = NameNormalizer.Normalize(node.Value);
        foreach (string candidate in values)
        {
            if (string.Equals(NameNormalizer.Normalize(candidate), normalized, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Groups: 1 attribute, 2 optional match rule, 3 operator, 4 raw value. ParseNode reads them by
    /// these numbers.
    /// </summary>
    private static readonly Regex LeafPattern = new(
        Resources.Messages.ns(),
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private static readonly Regex GuidPattern = new(
        Resources.Messages.nT(),
        RegexOptions.CultureInvariant);
}
