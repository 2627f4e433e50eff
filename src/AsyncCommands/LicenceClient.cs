/*
 * Requests licence and version files over HTTP and returns every handled outcome as a
 * LicenceResult2 instead of throwing. CreateFromEnvironment chooses the base URL, RequestLicence
 * builds the query URL, and FetchLicence performs one blocking GET. FetchLicence maps 404, 429,
 * other error codes, request errors, timeouts and I/O errors to a status and a message.
 * VersionClient reuses FetchLicence and IsValidServiceUrl.
 */
#nullable enable
using System;
using Annotations;
using App.Commands;

namespace AsyncCommands;

/// <summary>Consultation du service de licences. Une variable d'environnement peut pointer vers un autre service, en HTTPS ou en HTTP local.</summary>
public sealed class LicenceClient : ILicenceService
{
    public const string DefaultServiceUrl = "https://licences.example/api/licence/comptes-ad";

    public const string ServiceEnvironmentVariable = "COMPTESAD_SERVICE_LICENCES";

    public const int MaxResponseBufferSize = 65536;

    private readonly string serviceUrl;

    public LicenceClient(string serviceUrl)
    {
        this.serviceUrl = serviceUrl;
    }

    public string ServiceUrl => this.serviceUrl;

    public static LicenceClient CreateFromEnvironment()
    {
        var value = System.Environment.GetEnvironmentVariable(Resources.Messages.alD());
        // The override applies only on a production host and only when the trimmed value passes
        // IsValidServiceUrl; otherwise the resource default is used and no error is raised.
        if (ProductionKeyStore.IsProductionHost && !string.IsNullOrWhiteSpace(value) && IsValidServiceUrl(value.Trim()))
        {
            return new LicenceClient(value.Trim());
        }

        return new LicenceClient(Resources.Messages.ald());
    }

    public static bool IsValidServiceUrl(string url)
    {
        if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri))
        {
            return false;
        }

        // HTTPS is accepted for any host, but plain HTTP only when the host is loopback; a
        // relative address already fails at TryCreate.
        return uri.Scheme == System.Uri.UriSchemeHttps || ((uri.Scheme == System.Uri.UriSchemeHttp) && uri.IsLoopback);
    }

    public LicenceResult2 RequestLicence(string accountId, string licenceKey, string? achat = null)
    {
        // EscapeDataString turns characters such as & or = into %26 and %3D, so the values cannot
        // split the query; the purchase part is added only when achat is non-empty.
        return FetchLicence(this.ServiceUrl + Resources.Messages.alE() + System.Uri.EscapeDataString(accountId) + Resources.Messages.ale() + System.Uri.EscapeDataString(licenceKey) + (string.IsNullOrEmpty(achat) ? Resources.Messages.a() : Resources.Messages.alF() + System.Uri.EscapeDataString(achat)));
    }

    internal static LicenceResult2 FetchLicence(string url)
    {
        try
        {
            using var client = new System.Net.Http.HttpClient();
            client.Timeout = System.TimeSpan.FromSeconds(20);
            // Limite l'usage mémoire : une réponse anormalement volumineuse est refusée.
            client.MaxResponseContentBufferSize = MaxResponseBufferSize;
            client.DefaultRequestHeaders.UserAgent.ParseAdd(Resources.Messages.afW());
            // ConfigureAwait(false) keeps the continuation off the caller's synchronization
            // context, so blocking on GetResult does not wait on that same context.
            using var response = client.GetAsync(url).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return new LicenceResult2(LicenceStatus.NotFound, octets: null, StatusMessage(404));
            }

            // This check comes before IsSuccessStatusCode so rate limiting gets its own status
            // rather than Failure.
            if ((int)response.StatusCode == 429)
            {
                return new LicenceResult2(LicenceStatus.RateLimited, octets: null, StatusMessage(429));
            }

            if (!response.IsSuccessStatusCode)
            {
                return new LicenceResult2(LicenceStatus.Failure, octets: null, StatusMessage((int)response.StatusCode));
            }

            var octets = response.Content.ReadAsByteArrayAsync().ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();
            return new LicenceResult2(LicenceStatus.Success, octets, Resources.Messages.a());
        }
        catch (System.Net.Http.HttpRequestException requestException)
        {
            // Reports the message of the deepest inner exception, found by InnermostException,
            // rather than the wrapper's own text.
            return new LicenceResult2(LicenceStatus.Failure, octets: null, InnermostException(requestException).Message);
        }
        catch (System.Threading.Tasks.TaskCanceledException)
        {
            // No cancellation token is passed, so this exception comes from the 20-second Timeout
            // expiring.
            return new LicenceResult2(LicenceStatus.Failure, octets: null, Localizer.Translate(Resources.Messages.alf()));
        }
        catch (System.IO.IOException ioException)
        {
            return new LicenceResult2(LicenceStatus.Failure, octets: null, ioException.Message);
        }
    }

    private static string StatusMessage(int statusCode) => Localizer.Format(Resources.Messages.alG(), statusCode.ToString((System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture));

    private static System.Exception InnermostException(System.Exception exception)
    {
        for (; exception.InnerException != null; exception = exception.InnerException)
        {
        }

        return exception;
    }
}
