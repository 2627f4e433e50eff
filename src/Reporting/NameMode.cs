namespace Reporting
{
    /// <summary>Where an exported person's name is read: its name attribute, or its distinguished name.</summary>
    public enum NameMode
    {
        Attribute,
        DistinguishedName
    }
}
