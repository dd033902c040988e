/*
 * Integration tests that run the SslTool validateAdcs command as a separate process and check its
 * exit code and output. CertSrvStandInFixture starts one CertSrvStandIn process per test class on
 * a free loopback port, with the user and password it should accept. Tests reach it through
 * Endpoint, and its process tree is killed when the class finishes. Argument errors, connection
 * failures and TLS trust are each matched against the exit code and message the tool prints. The
 * TLS case runs its own short-lived server inside the test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RentaRel.Signotaur.Common.Utils;
using static RentaRel.Tests.ProgramRunner;

namespace RentaRel.Tests;

/// <summary>Starts the CertSrv stand-in (stubs/CertSrv) for user alice with password s3cret.</summary>
public sealed class CertSrvStandInFixture : IDisposable
{
    private readonly Process _process;

    public CertSrvStandInFixture()
    {
        Port = FreePort();
        _process = Start(CertSrvStandIn, Port.ToString(), "alice", "s3cret");
    }

    public int Port { get; }

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free port. The listener is stopped at
    /// once so the caller can use the port, which is also how the unreachable case gets a port
    /// nothing listens on.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, not only the direct child.
        _process.Kill(true);
        _process.Dispose();
    }
}

public class ValidateAdcsTests(CertSrvStandInFixture certSrv) : IClassFixture<CertSrvStandInFixture>
{
    /// <summary>
    /// The password travels in the SIGNOTAUR_ADCS_PWD environment variable rather than on the
    /// command line. The template option always comes before the test's own arguments.
    /// </summary>
    private static (int Code, string Out, string Err) ValidateAdcs(string password, params string[] args)
        => Run(SslTool, new Dictionary<string, string> { ["SIGNOTAUR_ADCS_PWD"] = password },
            ["validateAdcs", "--template", "WebServer", .. args]);

    private string Endpoint(string path = "/certsrv/") => $"http://127.0.0.1:{certSrv.Port}{path}";

    [Fact]
    public void CertSrvConnectsWithUserAndPassword()
    {
        var (code, stdout, _) = ValidateAdcs("s3cret", "--transport", "CertSrv", "--endpoint", Endpoint(), "--username", "alice");

        Assert.Equal(0, code);
        Assert.Contains($"Connected to CertSrv endpoint {Endpoint()} as 'alice'.", stdout);
    }

    [Fact]
    public void CertSrvFailuresExitWithPingFailed()
    {
        // Each failure is expected to exit with 7: a wrong password gets a 401 from the fixture,
        // an unknown path gets a 404, and a port with no listener cannot be reached.
        var wrongPassword = ValidateAdcs("wrong", "--transport", "CertSrv", "--endpoint", Endpoint(), "--username", "alice");
        var wrongPath = ValidateAdcs("s3cret", "--transport", "CertSrv", "--endpoint", Endpoint("/other/"), "--username", "alice");
        var nobody = $"http://127.0.0.1:{CertSrvStandInFixture.FreePort()}/certsrv/";
        var unreachable = ValidateAdcs("s3cret", "--transport", "CertSrv", "--endpoint", nobody, "--username", "alice");

        Assert.Equal(7, wrongPassword.Code);
        Assert.Contains("ADCS returned 401 Unauthorized. The endpoint is plain HTTP", wrongPassword.Err);
        Assert.Equal(7, wrongPath.Code);
        Assert.Contains("ADCS returned 404 Not Found", wrongPath.Err);
        Assert.Equal(7, unreachable.Code);
        Assert.Contains($"Could not reach {nobody}", unreachable.Err);
    }

    [Fact]
    public void DcomNeedsWindows()
    {
        // DCOM is expected to be refused with exit code 7 and a message that it needs a Windows
        // host.
        var (code, _, stderr) = ValidateAdcs("", "--transport", "DCOM", "--caConfig", @"host\CA");

        Assert.Equal(7, code);
        Assert.Contains("only available on Windows hosts", stderr);
    }

    [Theory]
    [InlineData(new[] { "--endpoint", "http://127.0.0.1/certsrv/" }, "The ADCS transport (--transport DCOM|CertSrv) is required!")]
    [InlineData(new[] { "--transport", "Ldap" }, "Unknown ADCS transport 'Ldap'. Expected DCOM or CertSrv.")]
    [InlineData(new[] { "--transport", "CertSrv", "--username", "alice" }, "ADCS CertSrv transport requires an endpoint URL")]
    [InlineData(new[] { "--transport", "CertSrv", "--endpoint", "ftp://ca/certsrv/", "--username", "alice" }, "is not a valid http(s) URL.")]
    [InlineData(new[] { "--transport", "CertSrv", "--endpoint", "http://127.0.0.1/certsrv/" }, "ADCS username is required when integrated authentication is disabled.")]
    [InlineData(new[] { "--transport", "DCOM" }, "ADCS DCOM transport requires a CA configuration string")]
    [InlineData(new[] { "--transport", "DCOM", "--caConfig", "hostCA" }, "must be in 'host\\CAName' form.")]
    public void ArgumentErrorsExitWithInvalidArguments(string[] args, string message)
    {
        // Every row is expected to stop with exit code 2. Stdout and stderr are joined so the
        // message is found in either.
        var (code, stdout, stderr) = ValidateAdcs("", args);

        Assert.Equal(2, code);
        Assert.Contains(message, stdout + stderr);
    }

    [Fact]
    public void TemplateIsRequired()
    {
        // Run is called directly because the ValidateAdcs helper always adds --template.
        var (code, _, stderr) = Run(SslTool, "validateAdcs", "--transport", "CertSrv", "--endpoint", Endpoint(), "--username", "alice");

        Assert.Equal(2, code);
        Assert.Contains("The ADCS template (--template) is required!", stderr);
    }

    [Fact]
    public void UntrustedTlsNeedsTheFlag()
    {
        // A self-signed certificate does not chain to a trusted root, so the same request is
        // refused without the flag and gets through with it. The flagged run is expected to exit
        // with 10 and print a note that chain validation was skipped.
        using var cert = SelfSignedServerCertificateBuilder.Generate("localhost", "");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var endpoint = $"https://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/certsrv/";
        using var cts = new CancellationTokenSource();
        // The server task is not awaited. Cancelling the token and stopping the listener in
        // finally end its loop.
        _ = ServeTls(listener, cert, cts.Token);
        try
        {
            var refused = ValidateAdcs("s3cret", "--transport", "CertSrv", "--endpoint", endpoint, "--username", "alice");
            var allowed = ValidateAdcs("s3cret", "--transport", "CertSrv", "--endpoint", endpoint, "--username", "alice",
                "--adcsAllowUntrustedCertificates", "true");

            Assert.Equal(7, refused.Code);
            Assert.Contains("does not chain to a trusted root on this host. If you trust the network path to the CA, pass --adcsAllowUntrustedCertificates", refused.Err);
            Assert.Equal(10, allowed.Code);
            Assert.Contains("TLS chain validation was skipped", allowed.Out);
        }
        finally
        {
            cts.Cancel();
            listener.Stop();
        }
    }

    /// <summary>A minimal TLS server: answers every request with an empty 200.</summary>
    private static async Task ServeTls(TcpListener listener, X509Certificate2 cert, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Each pass serves one connection: a handshake, one unparsed read of up to 4096
                // bytes, then a fixed empty 200 with Connection: close before the client is
                // disposed.
                using var client = await listener.AcceptTcpClientAsync(ct);
                await using var tls = new SslStream(client.GetStream());
                await tls.AuthenticateAsServerAsync(cert);
                var buffer = new byte[4096];
                await tls.ReadAsync(buffer, ct);
                await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // a client that refused the certificate
            }
            catch (Exception)
            {
                // Once cancelled, any exception from accept or the stream ends the server instead
                // of looping.
                return;
            }
        }
    }
}
