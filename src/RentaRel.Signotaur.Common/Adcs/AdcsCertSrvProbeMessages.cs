/*
 * Turns the SSL policy errors recorded by the CertSrv probe's TLS callback into one user-facing
 * message. The checks run in a fixed order: a missing certificate outranks a name mismatch, which
 * outranks chain errors, whatever the AllowUntrustedCertificates setting.
 */
using System.Net.Security;

namespace RentaRel.Signotaur.Common.Adcs;

public static class AdcsCertSrvProbeMessages
{
  // Format the friendly TLS-failure error string.
  public static string BuildTlsFailureMessage(string endpoint, bool allowUntrustedCertificates, SslPolicyErrors errors, AdcsProbeIdentityLabels labels)
  {
    if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
      return $"TLS validation failed for {endpoint}: the server did not present a certificate. This is never accepted, even with AllowUntrustedCertificates on.";

    if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
      return $"TLS validation failed for {endpoint}: the server cert's subject/SAN does not match the hostname in the endpoint URL. AllowUntrustedCertificates does not bypass name mismatches — either fix the endpoint URL to match the cert, or reissue the cert with the correct SAN.";

    // Reached only without a missing-certificate or name-mismatch flag, and it offers the enable
    // hint only while the option is off.
    if (!allowUntrustedCertificates)
      return $"TLS validation failed for {endpoint}: the server cert does not chain to a trusted root on this host. If you trust the network path to the CA, {labels.AllowUntrustedHowToEnable} to accept self-signed or internally-issued certs.";

    // Reached when the option is on yet the chain was still rejected, and the flags enum prints as
    // names, e.g. RemoteCertificateChainErrors.
    return $"TLS validation failed for {endpoint}: chain validation failed ({errors}).";
  }
}
