namespace RentaRel.Signotaur.Common.Utils;

using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Both methods fit HttpClientHandler.ServerCertificateCustomValidationCallback.
/// </summary>
public static class HttpHandlerValidationCallback
{
    /// <summary>
    /// Accepts a server certificate that passes every standard check except, possibly,
    /// chain trust (for example a self-signed certificate). A certificate whose name does not
    /// match the URI being connected to, or that was not presented at all, is still rejected.
    /// </summary>
    public static bool AllowUntrustedCert(HttpRequestMessage message, X509Certificate2? cert,
        X509Chain? chain, SslPolicyErrors errors)
    {
        // Equality rather than HasFlag, so a chain error together with a name mismatch matches
        // neither comparison and is rejected.
        return errors == SslPolicyErrors.None
               || errors == SslPolicyErrors.RemoteCertificateChainErrors;
    }

    /// <summary>
    /// Accepts any presented certificate, including the name mismatches that
    /// <see cref="AllowUntrustedCert"/> still rejects. Only a missing certificate is refused.
    /// </summary>
    public static bool AllowUntrustedCertWithNameMismatch(HttpRequestMessage message, X509Certificate2? cert,
        X509Chain? chain, SslPolicyErrors errors)
    {
        // anything is acceptable as long as a certificate was presented
        return !errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable);
    }
}
