namespace Access
{
    /// <summary>
    /// Protects the passwords kept for the credential sheets: turns the characters into the stored
    /// text and back.
    /// </summary>
    public interface IPasswordProtector
    {
        /// <summary>Identifier of the protection.</summary>
        string Name { get; }

        bool AlwaysAccepts { get; }

        string NullMessage { get; }

        string Serialize(char[] chars);

        char[] Deserialize(string value);
    }
}
