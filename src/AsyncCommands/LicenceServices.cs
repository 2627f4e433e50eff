#nullable enable
using Annotations;

namespace AsyncCommands;

/// <summary>Licence service consulted by the session (LicenceClient).</summary>
public interface ILicenceService
{
    string ServiceUrl { get; }

    LicenceResult2 RequestLicence(string accountId, string licenceKey, string? achat = null);
}

/// <summary>Version service consulted by the session (VersionClient).</summary>
public interface IVersionService
{
    string BaseUrl { get; }

    LicenceResult2 FetchLatestLicence();
}
