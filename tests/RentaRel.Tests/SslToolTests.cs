/*
 * Runs the SSL tool as a process to check its argument handling and its offline validations of
 * distinguished names, SAN lists, self-signed subjects and PFX passwords. In these tests, exit
 * code 0 means success, 2 an argument or input error, and 6 a wrong PFX password.
 */
using System.Security.Cryptography.X509Certificates;
using static RentaRel.Tests.ProgramRunner;

namespace RentaRel.Tests;

public class SslToolTests
{
    [Fact]
    public void ValidateSubjectAcceptsDistinguishedName()
    {
        var (code, stdout, _) = Run(SslTool, "validateSubject", "--subjectName", "CN=web.example.com, O=Acme");

        Assert.Equal(0, code);
        Assert.Contains("Subject 'CN=web.example.com, O=Acme' is a valid distinguished name.", stdout);
    }

    /// <summary>
    /// A bare host name is accepted, while an attribute with an empty type name makes the subject
    /// invalid.
    /// </summary>
    [Theory]
    [InlineData("web.example.com", 0, "is a valid distinguished name")]
    [InlineData("CN=a, =x", 2, "is not a valid distinguished name")]
    public void ValidateSubjectTreatsBareNameAsCommonName(string subject, int expected, string message)
    {
        var (code, stdout, stderr) = Run(SslTool, "validateSubject", "--subjectName", subject);

        Assert.Equal(expected, code);
        Assert.Contains(message, stdout + stderr);
    }

    [Fact]
    public void ValidateWebSansCountsGoodEntries()
    {
        // A host, a wildcard, an IPv4 and an IPv6 address each count as valid.
        var (code, stdout, _) = Run(SslTool, "validateWebSans", "--sans", "a.example.com, *.b.example.com, 10.0.0.1, ::1");

        Assert.Equal(0, code);
        Assert.Contains("All 4 SAN entries are valid.", stdout);
    }

    /// <summary>
    /// Only the bad entries are listed, in input order, with ok.example.com left out; a list of
    /// only commas and spaces has nothing left after trimming.
    /// </summary>
    [Theory]
    [InlineData("a..b, *., ok.example.com, foo bar", "Invalid SAN entries: a..b, *., foo bar.")]
    [InlineData(" , ,", "SAN list contains no entries after trimming.")]
    public void ValidateWebSansRefusesBadLists(string sans, string message)
    {
        var (code, _, stderr) = Run(SslTool, "validateWebSans", "--sans", sans);

        Assert.Equal(2, code);
        Assert.Contains(message, stderr);
    }

    [Fact]
    public void TrySelfSignedAcceptsHostName()
    {
        // The password variable is passed explicitly, since ProgramRunner removes it from the
        // inherited environment.
        var (code, stdout, _) = Run(SslTool, new Dictionary<string, string> { ["SIGNOTAUR_CERT_PWD"] = "pw" },
            "trySelfSigned", "--subjectName", "web.example.com", "--friendlyName", "Web");

        Assert.Equal(0, code);
        Assert.Contains("Self-signed certificate for 'web.example.com' can be generated on this machine.", stdout);
    }

    /// <summary>
    /// Subjects are refused for consecutive dots, a leading dot, a 64-character label, and
    /// characters such as comma, semicolon, plus, double quote and the DEL control character.
    /// </summary>
    [Theory]
    [InlineData("a..b", "it cannot contain two dots in a row")]
    [InlineData(".example.com", "it cannot start with a dot")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa.com", "is 64 characters long")]
    [InlineData("a,b", "contains invalid characters")]
    [InlineData("a;b", "contains invalid characters")]
    [InlineData("a+b", "contains invalid characters")]
    [InlineData("a\"b", "contains invalid characters")]
    [InlineData("a\u007fb", "contains invalid characters")]
    public void TrySelfSignedRefusesBadSubjects(string subject, string reason)
    {
        var (code, _, stderr) = Run(SslTool, "trySelfSigned", "--subjectName", subject);

        Assert.Equal(2, code);
        Assert.Contains(reason, stderr);
    }

    /// <summary>
    /// Even --help exits with 2, and actions are matched without regard to case, since
    /// VALIDATEWEBSANS reaches its own missing-argument check.
    /// </summary>
    [Theory]
    [InlineData(new string[0], "Invalid number of arguments!")]
    [InlineData(new[] { "--storeName", "My" }, "An action must be specified!")]
    [InlineData(new[] { "renew", "--subjectName", "x" }, "Arg: 'renew' is not a valid action.")]
    [InlineData(new[] { "--help" }, "Usage 1:")]
    [InlineData(new[] { "validateSubject" }, "The certificate subject name is required!")]
    [InlineData(new[] { "VALIDATEWEBSANS" }, "The SAN list (--sans) is required!")]
    [InlineData(new[] { "getFriendlyName" }, "The certificate thumbprint is required!")]
    [InlineData(new[] { "verify" }, "The certificate PFX file path, subject name or thumbprint is required!")]
    public void ArgumentErrorsExitWithInvalidArguments(string[] args, string message)
    {
        var (code, stdout, stderr) = Run(SslTool, args);

        Assert.Equal(2, code);
        Assert.Contains(message, stdout + stderr);
    }

    [Fact]
    public void VerifyPfxChecksThePassword()
    {
        // The test's own temporary folder, deleted in finally whatever the outcome.
        var dir = Directory.CreateTempSubdirectory("ssltool").FullName;
        try
        {
            using var cert = TestCerts.SelfSigned("CN=pfx.example.com");
            var pfx = Path.Combine(dir, "web.pfx");
            // The PFX is protected with "right", so only the first run has the matching password;
            // a missing file is an argument error with code 2.
            File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, "right"));

            var good = Run(SslTool, new Dictionary<string, string> { ["SIGNOTAUR_CERT_PWD"] = "right" }, "verify", "--pfxPath", pfx);
            var bad = Run(SslTool, new Dictionary<string, string> { ["SIGNOTAUR_CERT_PWD"] = "wrong" }, "verify", "--pfxPath", pfx);
            var missing = Run(SslTool, "verify", "--pfxPath", Path.Combine(dir, "none.pfx"));

            Assert.Equal(0, good.Code);
            Assert.Equal(6, bad.Code);
            Assert.Contains("Invalid pfx password", bad.Err);
            Assert.Equal(2, missing.Code);
            Assert.Contains("does not exist", missing.Err);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
