/*
 * Checks whether a newer application version is published. CreateDefault picks the base URL the
 * same way LicenceClient does, and FetchLatestLicence downloads it through
 * LicenceClient.FetchLicence. ParseVersionManifest accepts the bytes only if they form a JSON
 * object whose marker field matches the expected value. BuildVersionDocument compares that version
 * with the session's display name and returns a DataBag holding the current version, the latest
 * version, an update flag and a language-specific URL.
 */
#nullable enable
using System;
using System.Text.RegularExpressions;
using Annotations;
using App.Commands;
using Core;

namespace AsyncCommands;

/// <summary>Vérification de version de l'application : un fichier distant d'un autre schéma, ou une version non reconnue, est refusé.</summary>
public sealed class VersionClient : IVersionService
{
    public const string SiteUrl = "https://logiciel.example";

    public const string VersionUrl = "https://logiciel.example/version.json";

    public const string VersionEnvironmentVariable = "COMPTESAD_VERSION_GALLANO";

    /// <summary>
    /// Compiled once and shared; ParseVersion tests text against it before handing anything to
    /// System.Version.
    /// </summary>
    private static readonly Regex versionPattern = new Regex(Resources.Messages.alm(), System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private readonly string baseUrl;

    public VersionClient(string baseUrl)
    {
        this.baseUrl = baseUrl;
    }

    public string BaseUrl => this.baseUrl;

    public LicenceResult2 FetchLatestLicence() => LicenceClient.FetchLicence(this.BaseUrl);

    public static VersionClient CreateDefault()
    {
        var value = System.Environment.GetEnvironmentVariable(Resources.Messages.alg());
        if (ProductionKeyStore.IsProductionHost && !string.IsNullOrWhiteSpace(value) && LicenceClient.IsValidServiceUrl(value.Trim()))
        {
            return new VersionClient(value.Trim());
        }

        return new VersionClient(Resources.Messages.alH());
    }

    public static string BuildVersionUrl(string language) => Resources.Messages.alh() + language + Resources.Messages.alI();

    /// <summary>Version lue, ou nulle si le texte n'est pas une version reconnue.</summary>
    public static System.Version? ParseVersion(string? text)
    {
        // Null input is replaced by the resource default before trimming, so it goes through the
        // same pattern test as any other text.
        var trimmed = (text ?? Resources.Messages.a()).Trim();
        if (!versionPattern.IsMatch(trimmed))
        {
            return null;
        }

        return new System.Version(trimmed);
    }

    /// <summary>Version portée par le fichier de version, ou nulle si le contenu n'est pas ce fichier.</summary>
    public static System.Version? ParseVersionManifest(byte[] octets)
    {
        try
        {
            // The byte-order mark is stripped after decoding because UTF8.GetString keeps it as
            // U+FEFF, where it would come before the JSON text.
            var document = Json.DeserializeAny(System.Text.Encoding.UTF8.GetString(octets).TrimStart('\uFEFF')) as DataBag;
            if (document == null)
            {
                return null;
            }

            if (!string.Equals(document.GetString(Resources.Messages.aLu()), Resources.Messages.Gl(), System.StringComparison.Ordinal))
            {
                return null;
            }

            return ParseVersion(document.GetString(Resources.Messages.eU()));
        }
        catch (ServiceException)
        {
            // A ServiceException raised while reading the content gives null, the same result as
            // unrecognized content.
            return null;
        }
    }

    public static object BuildVersionDocument(DataBag request, global::Directory.ParticipantSession session)
    {
        var current = ParseVersion(session.GetDisplayName());
        var result = session.GetValidator().FetchLatestLicence();
        // Any download that is not Success, including NotFound and RateLimited, becomes an
        // exception carrying the base URL and the download message.
        if (result.Status != LicenceStatus.Success)
        {
            throw global::Directory.SyncHelpers.CreateException(Resources.Messages.ali(), Localizer.Format(Resources.Messages.alJ(), session.GetValidator().BaseUrl, result.Message), 200, null);
        }

        var latest = ParseVersionManifest(result.Content);
        if (latest == null)
        {
            throw global::Directory.SyncHelpers.CreateException(Resources.Messages.alj(), Localizer.Format(Resources.Messages.alK(), session.GetValidator().BaseUrl), 200, null);
        }

        var document = new DataBag();
        document[Resources.Messages.alk()] = session.GetDisplayName();
        // ToString(3) gives major.minor.build, for example 2.4.1.
        document[Resources.Messages.alL()] = latest.ToString(3);
        // The flag is true when the current version can't be parsed or is lower; current 2.4.0
        // against latest 2.4.1 gives true, and equal versions give false.
        document[Resources.Messages.all()] = ((current == null) || (latest > current));
        document[Resources.Messages.alM()] = BuildVersionUrl(Localizer.CurrentLanguage());
        return document;
    }
}
