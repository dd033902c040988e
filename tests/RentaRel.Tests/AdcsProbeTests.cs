/*
 * Tests the ADCS CertSrv probe helpers without a network. TLS failure wording is built from the
 * observed SslPolicyErrors and the allowUntrusted flag. ProbeAsync runs through a handler that
 * answers every request with one fixed HTTP status. Template name flags are parsed from an
 * integer. The shared labels are texts that the messages splice in, so several expected strings
 * below contain them verbatim.
 */
using System.Net;
using System.Net.Security;
using RentaRel.Signotaur.Common.Adcs;

namespace RentaRel.Tests;

public class AdcsProbeTests
{
    private static readonly AdcsProbeIdentityLabels Labels = new()
    {
        IntegratedAuth = "the service account",
        IntegratedAuthSentenceStart = "The service account",
        AllowUntrustedHowToEnable = "set AllowUntrusted",
    };

    /// <summary>
    /// A missing certificate is reported as such even though chain errors are also set. A name
    /// mismatch is called out even with allowUntrusted on. Bare chain errors get the
    /// AllowUntrustedHowToEnable advice only while allowUntrusted is off.
    /// </summary>
    [Theory]
    [InlineData(SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateChainErrors, false, "did not present a certificate")]
    [InlineData(SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors, true, "does not bypass name mismatches")]
    [InlineData(SslPolicyErrors.RemoteCertificateChainErrors, false, "does not chain to a trusted root on this host. If you trust the network path to the CA, set AllowUntrusted to accept")]
    [InlineData(SslPolicyErrors.RemoteCertificateChainErrors, true, "chain validation failed (RemoteCertificateChainErrors).")]
    public void TlsFailureMessageFollowsTheObservedErrors(SslPolicyErrors errors, bool allowUntrusted, string expected)
    {
        var message = AdcsCertSrvProbeMessages.BuildTlsFailureMessage("https://ca/certsrv/", allowUntrusted, errors, Labels);

        Assert.StartsWith("TLS validation failed for https://ca/certsrv/", message);
        Assert.Contains(expected, message);
    }

    /// <summary>
    /// 403, 500 and 401 all fail. The 401 text opens its advice with IntegratedAuthSentenceStart,
    /// and the 500 text names both the status and the probed address.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "ADCS returned 403 Forbidden.")]
    [InlineData(HttpStatusCode.InternalServerError, "Unexpected HTTP 500 Internal Server Error from https://ca/certsrv/.")]
    [InlineData(HttpStatusCode.Unauthorized, "ADCS returned 401 Unauthorized. The service account may lack access")]
    public async Task ProbeReportsFailingStatuses(HttpStatusCode status, string expected)
    {
        using var handler = new StatusHandler(status);

        var result = await AdcsCertSrvProbe.ProbeAsync("https://ca/certsrv/", true, "", "", false, Labels, CancellationToken.None, handler);

        Assert.False(result.IsSuccess);
        Assert.Contains(expected, result.ErrorMessage);
    }

    /// <summary>
    /// A 302 redirect counts as reaching the endpoint, and the success text ends with the
    /// IntegratedAuth label.
    /// </summary>
    [Fact]
    public async Task ProbeCountsRedirectAsConnected()
    {
        using var handler = new StatusHandler(HttpStatusCode.Found);

        var result = await AdcsCertSrvProbe.ProbeAsync("https://ca/certsrv/", true, "", "", true, Labels, CancellationToken.None, handler);

        Assert.True(result.IsSuccess);
        Assert.Equal("Connected to CertSrv endpoint https://ca/certsrv/ as the service account.", result.Value);
    }

    /// <summary>
    /// The rows expect 0x04010001 to set all three flags and 0x04000000 to set only the third, so
    /// each tuple item follows its own bit.
    /// </summary>
    [Theory]
    [InlineData(0x04010001, true, true, true)]
    [InlineData(0x04000000, false, false, true)]
    public void TemplateNameFlagsReadEachBit(int flags, bool subject, bool altName, bool email)
    {
        Assert.Equal((subject, altName, email), AdcsTemplateNameFlags.Parse(flags));
    }

    /// <summary>
    /// Every request gets a response with the fixed status, and RequestMessage is set so the
    /// response points back at the request that produced it.
    /// </summary>
    private sealed class StatusHandler(HttpStatusCode status) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(status) { RequestMessage = request });
    }
}
