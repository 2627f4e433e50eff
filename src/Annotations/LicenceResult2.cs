/*
 * Immutable result of a licence or version download: a status, the downloaded bytes and a message.
 * LicenceClient.FetchLicence sets the bytes only for Success and a status-specific message
 * otherwise.
 */
#nullable enable
namespace Annotations;

public sealed class LicenceResult2
{
    private readonly LicenceStatus status;

    private readonly byte[]? content;

    private readonly string message;

    public LicenceStatus Status => status;

    public byte[]? Content => content;

    public string Message => message;

    public LicenceResult2(LicenceStatus status, byte[]? octets, string message)
    {
        this.status = status;
        this.content = octets;
        this.message = message;
    }
}

/// <summary>Outcome of a licence or version download.</summary>
public enum LicenceStatus
{
    Success,
    NotFound,
    RateLimited,
    Failure
}
