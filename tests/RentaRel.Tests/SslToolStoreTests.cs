/*
 * Runs the SSL tool's verify and getFriendlyName actions against certificates placed in the
 * CurrentUser My store. One fixture instance is shared by all tests of the class. It adds a server
 * certificate, a code-signing one and a copy with no private key, each with a subject carrying a
 * random id, and removes them when the class is done. The tests expect exit code 1 for
 * certificates that fail checks and 2 for argument errors.
 */
using System.Security.Cryptography.X509Certificates;
using static RentaRel.Tests.ProgramRunner;

namespace RentaRel.Tests;

/// <summary>
/// Puts certificates into .NET's CurrentUser\My store for the tool to find, and removes them after.
/// </summary>
public sealed class CurrentUserStoreFixture : IDisposable
{
    /// <summary>
    /// Twelve hex characters of a fresh GUID keep these subjects apart from any other entries in
    /// the store.
    /// </summary>
    private readonly string _id = Guid.NewGuid().ToString("N")[..12];

    public CurrentUserStoreFixture()
    {
        var ca = TestCerts.Ca($"CN=ca-{_id}");
        Server = TestCerts.Issue(ca, $"CN=srv-{_id}", X509KeyUsageFlags.DigitalSignature, TestCerts.ServerAuth);
        CodeSigner = TestCerts.Issue(ca, $"CN=code-{_id}", X509KeyUsageFlags.DigitalSignature, TestCerts.CodeSigning);
        using var withKey = TestCerts.Issue(ca, $"CN=nokey-{_id}", X509KeyUsageFlags.DigitalSignature, TestCerts.ServerAuth);
        // Loaded from the raw bytes only, so this copy carries no private key.
        NoKey = X509CertificateLoader.LoadCertificate(withKey.RawData);

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(Server);
        store.Add(CodeSigner);
        store.Add(NoKey);
    }

    public X509Certificate2 Server { get; }
    public X509Certificate2 CodeSigner { get; }
    public X509Certificate2 NoKey { get; }

    public string Name(string prefix) => $"{prefix}-{_id}";

    public void Dispose()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(Server);
        store.Remove(CodeSigner);
        store.Remove(NoKey);
    }
}

public class SslToolStoreTests(CurrentUserStoreFixture store) : IClassFixture<CurrentUserStoreFixture>
{
    private static (int Code, string Out, string Err) Tool(params string[] args)
        => Run(SslTool, [.. args, "--storeLocation", "CurrentUser"]);

    [Fact]
    public void VerifyMatchingServerCertificateNeedsFriendlyName()
    {
        // A Linux store keeps no friendly name, so the one matching certificate fails the last check.
        var (code, _, stderr) = Tool("verify", "--subjectName", store.Name("srv"));

        Assert.Equal(1, code);
        Assert.Contains($"Matching certificate found with subject '{store.Name("srv")}' in store 'My' has no friendly name", stderr);
    }

    /// <summary>
    /// "code" has only the code-signing EKU, "nokey" lacks a private key, and no certificate named
    /// "absent" was ever added.
    /// </summary>
    [Theory]
    [InlineData("code", "is not SSL compatible")]
    [InlineData("nokey", "does not have a private key")]
    [InlineData("absent", "No certificate was found in store 'My' with the subject")]
    public void VerifyBySubjectRejectsUnsuitableCertificates(string prefix, string message)
    {
        var (code, _, stderr) = Tool("verify", "--subjectName", store.Name(prefix));

        Assert.Equal(1, code);
        Assert.Contains(message, stderr);
    }

    [Fact]
    public void VerifyByThumbprintChecksTheSubject()
    {
        var mismatch = Tool("verify", "--thumbprint", store.Server.Thumbprint, "--subjectName", store.Name("other"));
        // Forty hex digits of a thumbprint that is in no store.
        var absent = Tool("verify", "--thumbprint", new string('A', 40));

        Assert.Equal(1, mismatch.Code);
        Assert.Contains("does not match the subject", mismatch.Err);
        Assert.Equal(1, absent.Code);
        Assert.Contains("with the thumbprint", absent.Err);
    }

    [Fact]
    public void StoreDisplayNameMapsToStoreName()
    {
        // The display name Personal is taken as My; the run then reaches the friendly name check,
        // which shows the certificate was found.
        var (code, _, stderr) = Tool("verify", "--thumbprint", store.Server.Thumbprint, "--storeName", "Personal");

        Assert.Equal(1, code);
        Assert.Contains("in store 'My' has no friendly name", stderr);
    }

    [Fact]
    public void UnknownStoreIsAnArgumentError()
    {
        var (code, _, stderr) = Tool("verify", "--thumbprint", store.Server.Thumbprint, "--storeName", "NoSuchStore");

        Assert.Equal(2, code);
        Assert.Contains("Invalid store name 'NoSuchStore'", stderr);
    }

    [Fact]
    public void GetFriendlyNameFindsByThumbprint()
    {
        var found = Tool("getFriendlyName", "--thumbprint", store.Server.Thumbprint);
        var absent = Tool("getFriendlyName", "--thumbprint", new string('B', 40));

        Assert.Equal(0, found.Code);
        // The lookup by thumbprint succeeds with exit 0 and writes nothing to stderr.
        Assert.Equal(0, found.Err.Length);
        Assert.Equal(1, absent.Code);
        Assert.Contains("No certificate was found in store 'My' with the thumbprint", absent.Err);
    }
}
