/*
 * Token provider that never grants anything: it has no stored token, every creation fails with the
 * translated default-path text as message, no token is valid and revoking does nothing.
 */
#nullable enable
using App.Commands;
using Directory;

namespace AsyncCommands;

public sealed class DefaultLicenceProvider : ITokenProvider
{
    public static string ResolveDefaultPath() => Localizer.Translate(Resources.Messages.alN());

    public NamePair? GetToken() => null;

    public CheckResult CreateToken(string identifier, string secret)
    {
        return new CheckResult(false, ResolveDefaultPath(), null);
    }

    public bool IsValid(string token) => false;

    public void Revoke(string token)
    {
    }
}
