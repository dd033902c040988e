/*
 * Checks that a CA is reachable over DCOM by creating the registered CertificateAuthority.Request
 * COM object and asking it for a CA property under the current Windows identity. Platform, config
 * and registration problems return errors before any remote call is made. COM and access-denied
 * failures from the call become Result errors, and the finally block releases the COM object once
 * it has been created.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RentaRel.Signotaur.Common.Adcs;

[SupportedOSPlatform("windows")]
public static class AdcsDcomProbe
{
  /// <summary>
  /// caConfig takes the host\CAName form named in the error text, and labels only shape the wording
  /// of the messages.
  /// </summary>
  public static Result<string> Probe(string caConfig, AdcsProbeIdentityLabels labels)
  {
    if (!OperatingSystem.IsWindows())
      return Result<string>.Error("ADCS DCOM probe is only available on Windows hosts.");

    if (string.IsNullOrWhiteSpace(caConfig))
      return Result<string>.Error("CaConfig (host\\CAName) is required for DCOM transport.");

    var requestType = Type.GetTypeFromProgID("CertificateAuthority.Request");
    if (requestType is null)
      return Result<string>.Error("ADCS COM class 'CertificateAuthority.Request' is not registered on this machine. Install the ADCS client tools (RSAT / CertEnroll).");

    // The dynamic variable late-binds the COM methods, so GetCAProperty is resolved at run time
    // against the registered class.
    dynamic request = Activator.CreateInstance(requestType)!;
    if (request == null)
      return Result<string>.Error("Failed to instantiate CertificateAuthority.Request COM object.");

    try
    {
      // This call is what actually contacts the CA named in caConfig, and its result is cast to
      // string and reported as the CA's name.
      string commonName = (string)request.GetCAProperty(caConfig, 6, 0, 4, 0);
      return Result<string>.Success($"Connected to CA '{commonName}' via DCOM as {labels.IntegratedAuthMidSentence()}.");
    }
    catch (COMException ex)
    {
      return Result<string>.Error(
        $"DCOM call failed (HRESULT 0x{ex.HResult:X8}): {ex.Message}. Verify the CA host is reachable, {labels.IntegratedAuthMidSentence()} has Enroll permission, and 'CertificateAuthority.Request' DCOM access is permitted.", ex);
    }
    catch (UnauthorizedAccessException ex)
    {
      return Result<string>.Error(
        $"Access denied reaching ADCS via DCOM: {ex.Message}. {labels.IntegratedAuthSentenceStart} needs at least Read/Enroll access on the CA.", ex);
    }
    finally
    {
      // Releases the runtime callable wrapper at once rather than leaving the COM reference until
      // finalization.
      if (request != null && Marshal.IsComObject(request))
        Marshal.ReleaseComObject(request);
    }
  }
}
