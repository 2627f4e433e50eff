namespace Core
{
    /// <summary>
    /// A directory client that reports the address it is connected to.
    /// </summary>
    public interface IConnectionInfo
    {
        string ConnectionUri { get; }
    }

    /// <summary>
    /// A directory client that tells whether it refuses writes.
    /// </summary>
    public interface IReadOnlyState
    {
        bool IsReadOnly { get; }
    }
}
