/*
 * Unit tests for the shared helper classes: each test calls static helpers directly with fixed
 * inputs and asserts on what they return. The inline theory rows pair inputs with expected
 * outputs, so they specify quoting, argument parsing, DER integer trimming and IP formatting. No
 * state is shared between tests. The certificate, zip and XML tests build their inputs in memory,
 * and the version test reads the test assembly's own file.
 */
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using RentaRel.Signotaur.Common;
using RentaRel.Signotaur.Common.Utils;

namespace RentaRel.Tests;

public class UtilsTests
{
    [Fact]
    public void ApiKeyRoundTrip()
    {
        var key = ApiKeyUtils.GenerateApiKey();
        // The id is encoded into the prefix. Decoding the prefix from the split must give the same
        // number back, and the rest must equal the generated key.
        var full = ApiKeyUtils.ConstructFullApiKey(4711, key);
        var (prefix, rest) = ApiKeyUtils.DeconstructFullApiKey(full);

        Assert.True(ApiKeyUtils.IsValidApiKeyLength(full));
        Assert.True(ApiKeyUtils.IsWellFormedApiKey(full));
        Assert.Equal(key, rest);
        Assert.Equal(4711, ApiKeyUtils.DecodeApiKeyPrefixToId(prefix));
    }

    [Fact]
    public void IllFormedApiKeysAreRefused()
    {
        var full = ApiKeyUtils.ConstructFullApiKey(1, ApiKeyUtils.GenerateApiKey());

        Assert.False(ApiKeyUtils.IsWellFormedApiKey(null));
        // Dropping the last two characters, replacing the first with '+', and putting '=' into the
        // first six characters must each make the key ill-formed, so both length and character
        // checks are exercised.
        Assert.False(ApiKeyUtils.IsWellFormedApiKey(full[..^2]));
        Assert.False(ApiKeyUtils.IsWellFormedApiKey("+" + full[1..]));
        Assert.False(ApiKeyUtils.IsWellFormedApiKey("A=AA=A" + full[6..]));
        // An unusable prefix and a too-short full key throw ArgumentException rather than
        // returning a value.
        Assert.Throws<ArgumentException>(() => ApiKeyUtils.DecodeApiKeyPrefixToId("AAAAA"));
        Assert.Throws<ArgumentException>(() => ApiKeyUtils.DeconstructFullApiKey("abc"));
    }

    /// <summary>
    /// Rows follow Windows command-line quoting. An argument with no space or quote is left as is,
    /// an empty one becomes two quotes, a quote is escaped with a backslash, and backslashes before
    /// any quote, including the closing one, are doubled. For example, the input a, backslash,
    /// quote, b gets its backslash doubled plus one escaping the quote, giving three backslashes
    /// before it.
    /// </summary>
    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("", "\"\"")]
    [InlineData(@"C:\Program Files\", "\"C:\\Program Files\\\\\"")]
    [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
    [InlineData(@"a\""b", "\"a\\\\\\\"b\"")]
    public void EscapeArgumentQuotesForWindows(string arg, string expected)
    {
        Assert.Equal(expected, ArgumentUtils.EscapeArgument(arg));
    }

    /// <summary>
    /// A value is read from the next argument, after '=', or after ':' in the slash form. A next
    /// argument starting with -- is not taken as a value, and a whitespace-only value gives null.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--client-id", "abc" }, "abc")]
    [InlineData(new[] { "--client-id=abc" }, "abc")]
    [InlineData(new[] { "/client-id:abc" }, "abc")]
    [InlineData(new[] { "--client-id", "--other" }, null)]
    [InlineData(new[] { "--client-id= " }, null)]
    public void GetArgValueReadsThreeForms(string[] args, string? expected)
    {
        // The slash form is looked up under its own name, so the name follows the style of the
        // first argument.
        var name = args[0].StartsWith('/') ? "/client-id" : "--client-id";

        Assert.Equal(expected, ArgumentUtils.GetArgValue(args, name));
    }

    /// <summary>
    /// The result is the content of a DER INTEGER. Leading zero bytes are dropped, and one zero is
    /// kept when the next byte has its top bit set so the value stays positive. Empty or all-zero
    /// input becomes a single zero. For example, 00 00 80 keeps 00 80, while 00 7F 01 becomes 7F
    /// 01.
    /// </summary>
    [Theory]
    [InlineData(new byte[0], new byte[] { 0 })]
    [InlineData(new byte[] { 0, 0 }, new byte[] { 0 })]
    [InlineData(new byte[] { 0, 0, 0x80 }, new byte[] { 0, 0x80 })]
    [InlineData(new byte[] { 0, 0x7F, 1 }, new byte[] { 0x7F, 1 })]
    public void ToPositiveIntegerGivesMinimalDerBody(byte[] data, byte[] expected)
    {
        Assert.Equal(expected, ByteUtils.ToPositiveInteger(data).ToArray());
    }

    /// <summary>
    /// IPv4-mapped IPv6 addresses come out as plain IPv4, surrounding spaces are trimmed, and text
    /// that is not an address is returned unchanged.
    /// </summary>
    [Theory]
    [InlineData("::ffff:192.0.2.7", "192.0.2.7")]
    [InlineData(" 2001:db8::1 ", "2001:db8::1")]
    [InlineData("not an ip", "not an ip")]
    public void ClientIpFormatterUnmapsIpv4(string input, string expected)
    {
        Assert.Equal(expected, ClientIpFormatter.FormatClientIp(input));
    }

    [Fact]
    public void HashOidMaps()
    {
        // Hash algorithms map to their standard object identifiers and back. FromOid falls back to
        // SHA-256 for an unknown identifier, while TryFromOid reports it by returning false.
        Assert.Equal("2.16.840.1.101.3.4.2.2", HashAlgorithmName.SHA384.ToOid());
        Assert.Equal(HashAlgorithmName.SHA512, HashUtils.FromOid(HashAlgorithmName.SHA512.ToOid()));
        Assert.Equal(HashAlgorithmName.SHA256, HashUtils.FromOid("1.2.3"));
        Assert.False(HashUtils.TryFromOid("1.2.3", out _));
        Assert.True(HashUtils.TryFromOid("1.3.14.3.2.26", out var sha1));
        Assert.Equal(HashAlgorithmName.SHA1, sha1);
        Assert.Equal(SHA384.HashData("x"u8), HashUtils.ComputeHash(HashAlgorithmName.SHA384, "x"u8));
    }

    [Fact]
    public void UntrustedCertificateCallbacksRefuseWhatTheyMust()
    {
        using var message = new HttpRequestMessage();

        // AllowUntrustedCert lets a chain error through but not a host-name mismatch. The
        // name-mismatch variant accepts both together but still refuses when no certificate was
        // sent. Both give these answers with a null certificate and chain.
        Assert.True(HttpHandlerValidationCallback.AllowUntrustedCert(message, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(HttpHandlerValidationCallback.AllowUntrustedCert(message, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        Assert.True(HttpHandlerValidationCallback.AllowUntrustedCertWithNameMismatch(message, null, null, SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(HttpHandlerValidationCallback.AllowUntrustedCertWithNameMismatch(message, null, null, SslPolicyErrors.RemoteCertificateNotAvailable));
    }

    [Fact]
    public void IsSameOrUnderComparesNormalisedPaths()
    {
        // Paths are normalised first, so a .. segment or a trailing slash on the base changes
        // nothing. A path equal to the base counts, a sibling that only shares the base as a text
        // prefix does not, and null gives false.
        Assert.True(PathUtils.IsSameOrUnder("/tmp/x", "/"));
        Assert.True(PathUtils.IsSameOrUnder("/srv/data/../data/file", "/srv/data/"));
        Assert.True(PathUtils.IsSameOrUnder("/srv/data", "/srv/data"));
        Assert.False(PathUtils.IsSameOrUnder("/srv/database", "/srv/data"));
        Assert.False(PathUtils.IsSameOrUnder(null, "/"));
    }

    [Fact]
    public void SelfSignedServerCertificateForTls()
    {
        // The subject and first DNS name are the given host, followed by localhost and this
        // machine's name, with two IP entries. Key usage allows key encipherment and digital
        // signature, which VerifyKeyUsage accepts, and the private key is attached.
        using var cert = SelfSignedServerCertificateBuilder.Generate("sign.example.com", "Web");

        var sans = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single();
        Assert.Equal(["sign.example.com", "localhost", Environment.MachineName], sans.EnumerateDnsNames());
        Assert.Equal(2, sans.EnumerateIPAddresses().Count());
        Assert.Equal(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, cert.Extensions.OfType<X509KeyUsageExtension>().Single().KeyUsages);
        Assert.True(CertificateHelper.VerifyKeyUsage(cert));
        Assert.True(cert.HasPrivateKey);
        Assert.Equal("CN=sign.example.com", cert.Subject);
    }

    [Fact]
    public void VersionInfoReadsTheSourceHash()
    {
        // Both values are read from the test assembly's file, so these expectations must match
        // what that file carries. A path with no file returns the text File does not exist as the
        // version instead of throwing.
        var (version, hash) = VersionUtils.GetVersionInfo(typeof(UtilsTests).Assembly.Location);

        Assert.Equal("2.5.0-beta", version);
        Assert.Equal("abc123", hash);
        Assert.Equal("File does not exist", VersionUtils.GetVersionInfo("/no/such/file.dll").Version);
    }

    [Fact]
    public void ZipWriteThenRead()
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the buffer usable after disposal. Disposing a Create-mode archive writes
        // its central directory, so it must be closed before the bytes are copied out.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            ZipUtils.WriteEntry(zip, "docs/a.txt", "hello"u8.ToArray());

        // ReadEntry returns null for a name not in the archive, and TryOpenRead returns false
        // rather than throwing on bytes that are not a zip.
        Assert.True(ZipUtils.TryOpenRead(buffer.ToArray(), out var archive));
        using (archive)
        {
            Assert.Equal("hello"u8.ToArray(), ZipUtils.ReadEntry(archive, "docs/a.txt"));
            Assert.Null(ZipUtils.ReadEntry(archive, "missing"));
        }
        Assert.False(ZipUtils.TryOpenRead("not a zip"u8.ToArray(), out _));
    }

    [Fact]
    public void XmlLoadCanonicaliseAndFind()
    {
        // The sample declares namespaces on the root, and the element with Id p1 carries an unused
        // declaration and unsorted attributes. Indentation is kept, so each step below shows what
        // it preserves or changes.
        var xml = "<root xmlns:a=\"urn:a\" xmlns:b=\"urn:b\">\n  <a:part xmlns:u=\"urn:unused\" Id=\"p1\" z=\"2\" y=\"1\">\n    <b:x />\n  </a:part>\n</root>"u8.ToArray();
        var doc = XmlUtils.LoadXmlFromBytes(xml);
        var part = XmlUtils.FindElementById(doc, "p1");

        // Serialising reproduces the input exactly apart from the added UTF-8 declaration, so
        // loading preserves whitespace.
        Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Encoding.UTF8.GetString(xml), Encoding.UTF8.GetString(XmlUtils.SerialiseToUtf8Bytes(doc)));
        Assert.Null(XmlUtils.FindElementById(doc, "p2"));
        // Both canonical forms sort attributes after namespace declarations, expand the empty
        // element into start and end tags, and declare the b prefix on the element that uses it.
        // Only the inclusive form keeps the unused u declaration.
        Assert.Equal("<a:part xmlns:a=\"urn:a\" xmlns:u=\"urn:unused\" Id=\"p1\" y=\"1\" z=\"2\">\n    <b:x xmlns:b=\"urn:b\"></b:x>\n  </a:part>",
            Encoding.UTF8.GetString(XmlUtils.CanonicaliseElement(part)));
        Assert.Equal("<a:part xmlns:a=\"urn:a\" Id=\"p1\" y=\"1\" z=\"2\">\n    <b:x xmlns:b=\"urn:b\"></b:x>\n  </a:part>",
            Encoding.UTF8.GetString(XmlUtils.CanonicaliseElement(part, exclusive: true)));
        // A document type definition with an entity is refused with XmlException, and empty input
        // with ArgumentException.
        Assert.Throws<XmlException>(() => XmlUtils.LoadXmlFromBytes("<!DOCTYPE r [<!ENTITY e \"x\">]><r>&e;</r>"u8.ToArray()));
        Assert.Throws<ArgumentException>(() => XmlUtils.LoadXmlFromBytes([]));
    }
}
