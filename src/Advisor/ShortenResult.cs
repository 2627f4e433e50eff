/*
 * Outcome of ShortenToFit: the built name or null, whether any shortening pass ran, and an
 * AccessFlags status that is None only on success.
 */
using System.DirectoryServices.Protocols;

namespace Advisor;

internal sealed class ShortenResult
{
    private readonly string name;

    private readonly bool truncated;

    private readonly AccessFlags status;

    public string Name()
    {
        return name;
    }

    public bool Truncated()
    {
        return truncated;
    }

    public AccessFlags Status()
    {
        return status;
    }

    public ShortenResult(string name, bool truncated, AccessFlags status)
    {
        this.name = name;
        this.truncated = truncated;
        this.status = status;
    }
}
