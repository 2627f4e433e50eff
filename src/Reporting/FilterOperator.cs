namespace Reporting
{
    /// <summary>
    /// The node kinds of a parsed LDAP filter.
    /// </summary>
    internal enum FilterOperator
    {
        And,
        Or,
        Not,
        Present,
        Substring,
        Equality,
        GreaterOrEqual,
        LessOrEqual,
        Extensible
    }
}
