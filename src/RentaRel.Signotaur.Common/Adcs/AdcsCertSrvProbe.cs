/*
 * Checks that a CertSrv web enrollment endpoint answers an authenticated GET and returns a Result
 * holding either a success message or a specific error. ProbeAsync validates the URL and, unless a
 * test handler is passed in, builds its own HttpClientHandler. That handler uses default or
 * explicit credentials and a TLS callback that records any policy errors it sees. The recorded
 * errors add a note to the success message, or send request failures to
 * AdcsCertSrvProbeMessages.BuildTlsFailureMessage. Status codes 401, 403 and 404 get targeted
 * guidance, and any other status or transport failure gets a generic message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using RentaRel.Signotaur.Common.Utils;

namespace RentaRel.Signotaur.Common.Adcs;

public static class AdcsCertSrvProbe
{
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
    if (string.IsNullOrWhiteSpace(endpoint))
      return Result<string>.Error("CertSrv endpoint is required.");

    // Relative or malformed strings fail here, and the parsed Uri becomes BaseAddress, so the
    // empty-path request later targets exactly this address.
    if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var baseUri))
      return Result<string>.Error($"Endpoint '{endpoint}' is not a valid absolute URL.");

    // The TLS callback writes to this captured local, and it stays None when a test handler is
    // used because no callback is installed then.
    SslPolicyErrors observedErrors = SslPolicyErrors.None;
    // Non-null only when this method created the handler, so the finally block disposes that
    // handler and never the caller's test handler.
    HttpClientHandler? ownedHandler = null;
    HttpMessageHandler handler;

    if (testHandler is null)
    {
      // When the username and password are both empty, the integrated identity is used even if
      // useIntegratedAuth is false.
      ownedHandler = new HttpClientHandler();
      // HttpClientHandler holds the credentials when connecting to CertSrv —
      // either the Windows integrated identity (DefaultCredentials) or the
      // explicit username/password pair from the GUI.
      if (useIntegratedAuth || (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(plaintextPassword)))
        ownedHandler.UseDefaultCredentials = true;
      else
        ownedHandler.Credentials = new NetworkCredential(username, plaintextPassword);

      ownedHandler.ServerCertificateCustomValidationCallback = (msg, cert, chain, errors) =>
      {
        // A clean chain returns early and leaves observedErrors at None, so neither the TLS note
        // nor the TLS failure message is produced.
        if (errors == SslPolicyErrors.None)
          return true;
        // Recorded before the accept decision, so a rejected handshake still leaves its flags for
        // the HttpRequestException handler below.
        observedErrors = errors;
        // With allowUntrustedCertificates off, every error rejects the connection; with it on, the
        // shared helper makes the decision.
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
      // disposeHandler is false so that handler lifetime is left to the finally block, which keeps
      // a caller's test handler alive.
      using var http = new HttpClient(handler, disposeHandler: false);
      http.BaseAddress = baseUri;
      // The 15 seconds here matches the text reported in the TaskCanceledException handler.
      http.Timeout = TimeSpan.FromSeconds(15);

      // The probe GETs /certsrv/ root — Web Enrollment's branded landing page.
      try
      {
        using var request = new HttpRequestMessage(HttpMethod.Get, string.Empty);
        // ResponseHeadersRead returns once the headers arrive, because only the status code is
        // inspected and the body is never read.
        using var resp = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

        // The /certsrv/ root is normally 200, but some Web Enrollment hosts
        // (notably Windows Server 2025) respond with 302 → /certsrv/CertFnsh.asp
        // or similar even to a no-path GET. Either status indicates the
        // endpoint is reachable and authenticating — that's all the probe
        // cares about.
        if (resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.Found || resp.StatusCode == HttpStatusCode.Found)
        {
          var who = useIntegratedAuth ? labels.IntegratedAuth : $"'{username}'";
          // The note appears only when untrusted certificates were allowed and the callback
          // actually saw errors, meaning validation was bypassed.
          var tlsNote = allowUntrustedCertificates && observedErrors != SslPolicyErrors.None
            ? " TLS chain validation was skipped (AllowUntrustedCertificates is on)."
            : string.Empty;
          return Result<string>.Success($"Connected to CertSrv endpoint {baseUri} as {who}.{tlsNote}");
        }

        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
          // .NET 10 skips Negotiate/NTLM over plain HTTP, so the server just replies 401.
          // Surface the real cause when the endpoint is HTTP, and tell the user to switch
          // to HTTPS in that case.
          var isPlainHttp = string.Equals(baseUri.Scheme, "http", StringComparison.OrdinalIgnoreCase);
          // The plain HTTP hint takes priority whatever the auth mode, and only HTTPS endpoints
          // get the integrated or explicit credential advice.
          var httpHint = isPlainHttp
            ? " The endpoint is plain HTTP — .NET 10 will not send Windows credentials (NTLM/Negotiate) over an unencrypted connection. Configure HTTPS on the CA's IIS and use an https:// endpoint."
            : useIntegratedAuth
              ? " " + labels.IntegratedAuthSentenceStart + " may lack access to /certsrv/, or the CA's IIS may not be offering Windows Authentication. Verify Windows Auth is enabled on /certsrv/ with Negotiate + NTLM providers, and that the account has at least Read access."
              : " Verify the configured username and password, and that the account has access to /certsrv/.";
          return Result<string>.Error(
            "ADCS returned 401 Unauthorized." + httpHint);
        }

        if (resp.StatusCode == HttpStatusCode.Forbidden)
          return Result<string>.Error(
            "ADCS returned 403 Forbidden. Credentials authenticated but do not have access to the CertSrv endpoint.");

        if (resp.StatusCode == HttpStatusCode.NotFound)
          return Result<string>.Error(
            $"ADCS returned 404 Not Found at {endpoint}. Verify the endpoint ends with '/certsrv/' and the Web Enrollment role is installed.");

        return Result<string>.Error(
          $"Unexpected HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} from {endpoint}.");
      }
      catch (HttpRequestException ex)
      {
        // A handshake rejected by the callback surfaces as HttpRequestException, and the recorded
        // flags allow a TLS-specific message instead of the generic one.
        if (observedErrors != SslPolicyErrors.None)
          return Result<string>.Error(AdcsCertSrvProbeMessages.BuildTlsFailureMessage(endpoint, allowUntrustedCertificates, observedErrors, labels), ex);

        var detail = ex.Message;
        // Appends the inner exception's message so that its detail reaches the user alongside the
        // outer message.
        if (ex.InnerException is not null)
          detail += " Inner exception: " + ex.InnerException.Message;
        return Result<string>.Error($"Could not reach {endpoint}: {detail}", ex);
      }
      catch (TaskCanceledException)
      {
        return Result<string>.Error($"Timeout reaching {endpoint} (15s).");
      }
    }
    finally
    {
      // Disposes only a handler created in this method, and runs after the HttpClient using block
      // has ended.
      ownedHandler?.Dispose();
    }
  }
}
