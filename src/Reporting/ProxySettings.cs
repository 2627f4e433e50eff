namespace Reporting
{
    /// <summary>
    /// The proxy part of a connection's settings (CredentialSettings.GetProxy). Nothing in the
    /// program reads it, so it has no member.
    /// </summary>
    public sealed class ProxySettings
    {
    }
}
