using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RentaRel.Signotaur.Common.Utils;

namespace RentaRel.Signotaur.Common.Adcs;

/// <summary>
/// Identity-environment labels routed to the probe's error and success messages.
/// Each consumer supplies its own hosting context's framing, so the user gets
/// actionable next-step text on probe failure.
/// </summary>
public sealed record AdcsProbeIdentityLabels
{
    /// <summary>
    /// Label for the Integrated-Auth identity, used in the success message.
    /// </summary>
    public required string IntegratedAuth { get; init; }

    /// <summary>
    /// Sentence-start form of the Integrated-Auth identity label.
    /// Lowercase via <see cref="IntegratedAuthMidSentence"/> for use in the
    /// middle of a sentence.
    /// </summary>
    public required string IntegratedAuthSentenceStart { get; init; }

    /// <summary>
    /// <see cref="IntegratedAuthSentenceStart"/> with its first letter lower-cased, suitable
    /// for inserting mid-sentence.
    /// </summary>
    public string IntegratedAuthMidSentence()
    {
        // An empty label yields an empty string here, since indexing [0] on it would throw.
        if (IntegratedAuthSentenceStart.Length == 0) { return string.Empty; }
        var first = char.ToLowerInvariant(IntegratedAuthSentenceStart[0]);
        return first + IntegratedAuthSentenceStart.Substring(1);
    }

    /// <summary>
    /// Hosting-context-specific instruction for enabling AllowUntrustedCertificates, inserted
    /// mid-sentence before "to accept self-signed or internally-issued certs" by
    /// <see cref="AdcsCertSrvProbeMessages.BuildTlsFailureMessage"/>.
    /// </summary>
    public required string AllowUntrustedHowToEnable { get; init; }
}

/// <summary>
/// Pure helpers for <see cref="AdcsCertSrvProbe"/>'s user-facing messages — exposed so the
/// hosting-context framing can be unit-tested without standing up an HTTP host.
/// </summary>
public static class AdcsCertSrvProbeMessages
{
    /// <summary>
    /// Builds the user-facing message for a TLS-validation failure. The observed
    /// <paramref name="errors"/> drive the diagnosis; <paramref name="allowUntrustedCertificates"/>
    /// only changes the chain-failure message, and <paramref name="labels"/> supplies the
    /// hosting-context phrasing via <see cref="AdcsProbeIdentityLabels.AllowUntrustedHowToEnable"/>.
    /// </summary>
    public static string BuildTlsFailureMessage(string endpoint, bool allowUntrustedCertificates, SslPolicyErrors errors, AdcsProbeIdentityLabels labels)
    {
        // Order matters: a missing certificate is checked first, then a name mismatch, because
        // neither is excused by AllowUntrustedCertificates; only a remaining chain failure depends
        // on that flag.
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
        {
            return $"TLS validation failed for {endpoint}: the server did not present a certificate. This is never accepted, even with AllowUntrustedCertificates on.";
        }
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            return $"TLS validation failed for {endpoint}: the server cert's subject/SAN does not match the hostname in the endpoint URL. AllowUntrustedCertificates does not bypass name mismatches — either fix the endpoint URL to match the cert, or reissue the cert with the correct SAN.";
        }
        // With the flag off, any error other than the two above is reported as an untrusted chain
        // and points the user at the hosting-specific way to enable the flag.
        if (!allowUntrustedCertificates)
        {
            return $"TLS validation failed for {endpoint}: the server cert does not chain to a trusted root on this host. If you trust the network path to the CA, {labels.AllowUntrustedHowToEnable} to accept self-signed or internally-issued certs.";
        }
        // Reached when the flag is on yet the shared validator still rejected the chain, so the
        // raw SslPolicyErrors value is shown.
        return $"TLS validation failed for {endpoint}: chain validation failed ({errors}).";
    }
}

/// <summary>
/// Probe for the AD Certificate Services Web Enrollment
/// endpoint (certsrv). Performs an authenticated GET against
/// <c>{endpoint}</c> without submitting a CSR, then distinguishes
/// redirect/OK from 401/403/404.
/// </summary>
public static class AdcsCertSrvProbe
{
    /// <summary>
    /// Probes the CertSrv endpoint. Returns <see cref="Result{T}"/> with a
    /// success message describing the authenticated user, or an error
    /// message distinguishing the connectivity / auth / TLS failure mode.
    /// </summary>
    /// <param name="endpoint">Endpoint URL, must be an absolute URL.</param>
    /// <param name="useIntegratedAuth">When true, uses the host process identity.</param>
    /// <param name="username">Username when <paramref name="useIntegratedAuth"/> is false.</param>
    /// <param name="plaintextPassword">Plaintext password (pre-decrypted) when <paramref name="useIntegratedAuth"/> is false.</param>
    /// <param name="allowUntrustedCertificates">When true, TLS errors are passed to the shared untrusted-certificate validator instead of being rejected outright.</param>
    /// <param name="labels">Hosting-context-specific identity phrasing used in the messages this probe emits.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="testHandler">Optional handler override for hermetic tests; when supplied, the probe does not construct its own handler or validation callback.</param>
    public static async Task<Result<string>> ProbeAsync(
        string endpoint,
        bool useIntegratedAuth,
        string username,
        string plaintextPassword,
        bool allowUntrustedCertificates,
        AdcsProbeIdentityLabels labels,
        CancellationToken ct,
        HttpMessageHandler? testHandler = null)
    {
        // Null, empty and whitespace-only endpoints are all rejected before parsing.
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return Result<string>.Error("CertSrv endpoint is required.");
        }

        // Relative URLs are refused because the parsed Uri becomes the client's BaseAddress, which
        // must be absolute.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var baseUri))
        {
            return Result<string>.Error($"Endpoint '{endpoint}' is not a valid absolute URL.");
        }

        // Captured during validation so the post-failure error message can attribute the actual
        // SslPolicyErrors decision rather than guessing from the configured flag. Only set when
        // the validator is the default callback below — caller-supplied test handlers carry their
        // own validation logic and observedErrors stays None.
        var observedErrors = SslPolicyErrors.None;

        // Build the handler unless the caller has given us one for hermetic tests. Any TLS error
        // is rejected unless AllowUntrustedCertificates is on and the shared validator accepts it.
        HttpClientHandler? ownedHandler = null;
        HttpMessageHandler handler;
        if (testHandler is null)
        {
            ownedHandler = new HttpClientHandler();
            // With integrated auth on, or with both username and password empty, the process
            // identity is used; otherwise an explicit NetworkCredential is sent, even if only one
            // of the two is empty.
            if (useIntegratedAuth || (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(plaintextPassword)))
            {
                ownedHandler.UseDefaultCredentials = true;
            }
            else
            {
                ownedHandler.Credentials = new NetworkCredential(username, plaintextPassword);
            }
            ownedHandler.ServerCertificateCustomValidationCallback = (msg, cert, chain, errors) =>
            {
                // Returning early here keeps observedErrors at None for a clean handshake, so the
                // success message adds no TLS note and failures are not blamed on TLS.
                if (errors == SslPolicyErrors.None) { return true; }
                // Recorded before the accept decision, so the value survives both a rejected
                // handshake and one the shared validator lets through.
                observedErrors = errors;
                return allowUntrustedCertificates && HttpHandlerValidationCallback.AllowUntrustedCert(msg, cert, chain, errors);
            };
            handler = ownedHandler;
        }
        else
        {
            handler = testHandler;
        }

        try
        {
            // disposeHandler is false so a caller's test handler is never disposed here; the owned
            // handler is disposed in the finally block instead.
            using var http = new HttpClient(handler, disposeHandler: false)
            {
                BaseAddress = baseUri,
                Timeout = TimeSpan.FromSeconds(15)
            };

            try
            {
                // An empty relative URI sends the GET to BaseAddress itself.
                using var request = new HttpRequestMessage(HttpMethod.Get, string.Empty);
                // ResponseHeadersRead returns once the status line arrives; the body is never
                // read.
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

                // 302 Found and Redirect are the same status code; either counts as reachable and
                // authenticated.
                if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Found || response.StatusCode == HttpStatusCode.Redirect)
                {
                    var who = useIntegratedAuth ? labels.IntegratedAuth : $"'{username}'";
                    // The note appears only when a TLS error was actually seen and then accepted,
                    // not merely because the flag is on.
                    var tlsNote = allowUntrustedCertificates && observedErrors != SslPolicyErrors.None
                        ? " TLS chain validation was skipped (AllowUntrustedCertificates is on)."
                        : string.Empty;
                    return Result<string>.Success($"Connected to CertSrv endpoint {baseUri} as {who}.{tlsNote}");
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Plain HTTP gets its own hint: Windows credentials are not sent over an
                    // unencrypted connection.
                    var authHint = !string.Equals(baseUri.Scheme, "http", StringComparison.OrdinalIgnoreCase)
                        ? useIntegratedAuth
                            ? $" {labels.IntegratedAuthSentenceStart} may lack access to /certsrv/, or the CA's IIS may not be offering Windows Authentication. Verify Windows Auth is enabled on /certsrv/ with Negotiate + NTLM providers, and that the account has at least Read access."
                            : " Verify the configured username and password, and that the account has access to /certsrv/."
                        : " The endpoint is plain HTTP — .NET 10 will not send Windows credentials (NTLM/Negotiate) over an unencrypted connection. Configure HTTPS on the CA's IIS and use an https:// endpoint.";
                    return Result<string>.Error($"ADCS returned 401 Unauthorized.{authHint}");
                }

                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    return Result<string>.Error("ADCS returned 403 Forbidden. Credentials authenticated but do not have access to the CertSrv endpoint.");
                }

                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return Result<string>.Error($"ADCS returned 404 Not Found at {endpoint}. Verify the endpoint ends with '/certsrv/' and the Web Enrollment role is installed.");
                }

                return Result<string>.Error($"Unexpected HTTP {(int)response.StatusCode} {response.ReasonPhrase} from {endpoint}.");
            }
            catch (HttpRequestException ex)
            {
                // A non-None value means the validation callback saw a TLS problem, so the failure
                // is reported as TLS rather than as a generic connection error.
                if (observedErrors != SslPolicyErrors.None)
                {
                    return Result<string>.Error(AdcsCertSrvProbeMessages.BuildTlsFailureMessage(endpoint, allowUntrustedCertificates, observedErrors, labels), ex);
                }

                var suffix = new StringBuilder(ex.Message);
                if (ex.InnerException is not null)
                {
                    suffix.Append(" Inner exception: ").Append(ex.InnerException.Message);
                }

                return Result<string>.Error($"Could not reach {endpoint}: {suffix}", ex);
            }
            catch (TaskCanceledException)
            {
                return Result<string>.Error($"Timeout reaching {endpoint} (15s).");
            }
        }
        finally
        {
            // Disposes only the handler built here; a test handler is left to the caller.
            ownedHandler?.Dispose();
        }
    }

}
