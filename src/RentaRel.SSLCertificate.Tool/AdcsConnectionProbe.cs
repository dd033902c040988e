/*
 * Checks the ADCS probe arguments for the chosen transport, then runs the shared CertSrv or DCOM
 * prober and maps its result to this tool's exit codes. Argument problems return InvalidArguments
 * before any connection is tried. A probe failure returns AdcsPingFailed. A success whose message
 * reports skipped TLS validation becomes a Warning that still carries that message, which Program
 * prints on standard output.
 */
using System.Net.Http;
using RentaRel.Signotaur.Common;
using RentaRel.Signotaur.Common.Adcs;

namespace RentaRel.SSLCertificate.Tool;

public static class AdcsConnectionProbe
{
  /// <summary>
  /// Wording the shared prober puts into its messages when it names the integrated-auth identity or
  /// explains how to allow untrusted certificates. The hint matches the option name
  /// CommandLineArguments parses, which expects a true or false word after it.
  /// </summary>
  private static readonly AdcsProbeIdentityLabels Labels = new AdcsProbeIdentityLabels
  {
    IntegratedAuth = "the current Windows account (integrated authentication)",
    IntegratedAuthSentenceStart = "The current Windows account",
    AllowUntrustedHowToEnable = "pass --adcsAllowUntrustedCertificates"
  };

  /// <summary>
  /// Probes the configured ADCS instance. Wraps the shared prober and maps its result to an
  /// SSLCertificate.Tool exit code (<see cref="ExitCodes.AdcsPingFailed"/>) on failure, and
  /// <see cref="ExitCodes.Warning"/> when it connected only by skipping TLS validation.
  /// </summary>
  public static async Task<Result<string>> ValidateAsync(
    string transport,
    string endpoint,
    string caConfig,
    string template,
    bool useIntegratedAuth,
    string username,
    string password,
    bool allowUntrustedCertificates,
    CancellationToken cancellationToken)
  {
    // Checks run in a fixed order and the first failure wins, so a missing template is reported
    // even when the transport is also wrong.
    if (string.IsNullOrWhiteSpace(template))
    {
      return Result<string>.Error("ADCS certificate template is required.", null, (int) ExitCodes.InvalidArguments);
    }

    var isCertSrv = transport.Equals("CertSrv", StringComparison.OrdinalIgnoreCase);
    var isDcom = transport.Equals("DCOM", StringComparison.OrdinalIgnoreCase);
    if (!isCertSrv && !isDcom)
    {
      return Result<string>.Error($"Unknown ADCS transport '{transport}'. Expected DCOM or CertSrv.", null, (int) ExitCodes.InvalidArguments);
    }

    if (isCertSrv)
    {
      if (string.IsNullOrWhiteSpace(endpoint))
      {
        return Result<string>.Error("ADCS CertSrv transport requires an endpoint URL (e.g. 'https://ca.example.com/certsrv/').", null, (int) ExitCodes.InvalidArguments);
      }

      if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var endpointUri)
          || (endpointUri.Scheme != Uri.UriSchemeHttp && endpointUri.Scheme != Uri.UriSchemeHttps))
      {
        return Result<string>.Error($"ADCS endpoint '{endpoint}' is not a valid http(s) URL.", null, (int) ExitCodes.InvalidArguments);
      }

      // A password is not checked here, so an empty one reaches the prober.
      if (!useIntegratedAuth && string.IsNullOrWhiteSpace(username))
      {
        return Result<string>.Error("ADCS username is required when integrated authentication is disabled.", null, (int) ExitCodes.InvalidArguments);
      }
    }
    else
    {
      if (string.IsNullOrWhiteSpace(caConfig))
      {
        return Result<string>.Error("ADCS DCOM transport requires a CA configuration string (e.g. 'host\\CAName').", null, (int) ExitCodes.InvalidArguments);
      }

      // Only the presence of a backslash is tested, so 'host\' with nothing after it passes.
      if (!caConfig.Contains('\\'))
      {
        return Result<string>.Error($"ADCS CaConfig '{caConfig}' must be in 'host\\CAName' form.", null, (int) ExitCodes.InvalidArguments);
      }
    }

    // The CertSrv probe is awaited; the DCOM probe is called synchronously and is given only the
    // CA configuration and the labels.
    Result<string> probeResult = isCertSrv
      ? await AdcsCertSrvProbe.ProbeAsync(endpoint, useIntegratedAuth, username, password, allowUntrustedCertificates, Labels, cancellationToken)
      : AdcsDcomProbe.Probe(caConfig, Labels);

    if (probeResult.IsSuccess && probeResult.Value is not null)
    {
      // The shared prober notes a TLS error it accepted only in its message; such a connection
      // comes back as a Warning carrying that message.
      return probeResult.Value.Contains("TLS chain validation was skipped")
        ? Result<string>.Error(probeResult.Value, null, (int) ExitCodes.Warning)
        : Result<string>.Success(probeResult.Value);
    }

    // A success that carries a null value also lands here, with the prober's error message.
    return Result<string>.Error(probeResult.ErrorMessage, null, (int) ExitCodes.AdcsPingFailed);
  }
}
