using System;
using System.Runtime.InteropServices;

namespace RentaRel.Signotaur.Common.Adcs;

/// <summary>
/// Windows-only DCOM probe. Connects to ADCS via the
/// <c>CertificateAuthority.Request</c> COM class so that callers can confirm
/// DCOM registration is intact and the host machine can reach the CA.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class AdcsDcomProbe
{
    /// <summary>
    /// Probes the CA via DCOM. Returns a success message describing the
    /// connected CA, or an error message indicating which
    /// step failed (COM registration / instantiation / GetCAProperty failure).
    /// </summary>
    /// <param name="caConfig">CA config string in <c>host\CAName</c> form.</param>
    /// <param name="labels">Hosting-context-specific identity phrasing used in the success and failure messages.</param>
    public static Result<string> Probe(string caConfig, AdcsProbeIdentityLabels labels)
    {
        // Checked again at run time, because the SupportedOSPlatform attribute only drives
        // analyzer warnings.
        if (!OperatingSystem.IsWindows())
        {
            return Result<string>.Error("ADCS DCOM probe is only available on Windows hosts.");
        }
        if (string.IsNullOrWhiteSpace(caConfig))
        {
            return Result<string>.Error("CaConfig (host\\CAName) is required for DCOM transport.");
        }

        // Returns null when the ProgID is not registered, which is reported as a missing install
        // rather than allowed to throw.
        var requestType = Type.GetTypeFromProgID("CertificateAuthority.Request");
        if (requestType is null)
        {
            return Result<string>.Error("ADCS COM class 'CertificateAuthority.Request' is not registered on this machine. Install the ADCS client tools (RSAT / CertEnroll).");
        }

        // dynamic defers GetCAProperty binding to run time, so a wrong signature surfaces as a
        // runtime binder exception, which neither catch block handles.
        dynamic request = Activator.CreateInstance(requestType);
        if (request == null)
        {
            return Result<string>.Error("Failed to instantiate CertificateAuthority.Request COM object.");
        }

        try
        {
            // GetCAProperty(StrConfig, PropId=CR_PROP_CANAME=6, PropIndex=0,
            //                PropType=PROPTYPE_STRING=4, Flags=0)
            var caName = (string)request.GetCAProperty(caConfig, 6, 0, 4, 0);

            return Result<string>.Success($"Connected to CA '{caName}' via DCOM as {labels.IntegratedAuthMidSentence()}.");
        }
        catch (COMException ce)
        {
            return Result<string>.Error($"DCOM call failed (HRESULT 0x{ce.HResult:X8}): {ce.Message}. Verify the CA host is reachable, {labels.IntegratedAuthMidSentence()} has Enroll permission, and 'CertificateAuthority.Request' DCOM access is permitted.", ce);
        }
        catch (UnauthorizedAccessException uae)
        {
            return Result<string>.Error($"Access denied reaching ADCS via DCOM: {uae.Message}. {labels.IntegratedAuthSentenceStart} needs at least Read/Enroll access on the CA.", uae);
        }
        finally
        {
            // Releasing the COM object here frees the runtime-callable wrapper on every path,
            // whether the call succeeds or fails.
            if (request != null && Marshal.IsComObject(request))
            {
                Marshal.ReleaseComObject(request);
            }
        }
    }
}
