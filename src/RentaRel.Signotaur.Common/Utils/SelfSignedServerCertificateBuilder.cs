using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RentaRel.Signotaur.Common.Utils;

/// <summary>
/// Builds a self-signed server certificate for an HTTPS listener.
/// </summary>
/// <remarks>
/// The certificate carries critical key-encipherment and digital-signature key usage, the
/// server-authentication enhanced key usage, SANs for the common name, <c>localhost</c>, the
/// machine name and the IPv4/IPv6 loopback addresses, and a validity window that starts a few
/// minutes before now to tolerate clock skew.
/// </remarks>
public static class SelfSignedServerCertificateBuilder
{
    public const int DefaultKeySize = 2048;
    /// <summary>
    /// NotBefore is moved back by this much so clients whose clocks run slightly behind still
    /// accept a newly issued certificate.
    /// </summary>
    private static readonly TimeSpan _clockSkew = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Generates a fresh self-signed certificate for the given common name. <paramref name="friendlyName"/>
    /// is applied only on Windows and only when it is not empty.
    /// </summary>
    public static X509Certificate2 Generate(string commonName, string friendlyName, int validityYears = 1, int keySize = DefaultKeySize)
    {
        using var rsa = RSA.Create(keySize);

        // Signed with SHA-256 and PKCS#1 v1.5 padding; the key usage extension is marked critical.
        var request = new CertificateRequest(
            BuildSubjectDn(commonName),
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1)
        {
            CertificateExtensions =
            {
                new X509KeyUsageExtension(
                    X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature,
                    critical: true),
            }
        };

        request.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") },  // server authentication
                critical: false));

        request.CertificateExtensions.Add(BuildSans(commonName));

        var now = DateTimeOffset.UtcNow;
        // Example: with validityYears 1, the certificate is valid from five minutes ago until one
        // year from now.
        var certificate = request.CreateSelfSigned(now - _clockSkew, now.AddYears(validityYears));
        // Setting FriendlyName is only supported on Windows, hence the platform check.
        if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(friendlyName))
        {
            certificate.FriendlyName = friendlyName;
        }

        return certificate;
    }

    private static X500DistinguishedName BuildSubjectDn(string commonName)
    {
        var builder = new X500DistinguishedNameBuilder();
        builder.AddCommonName(commonName);
        return builder.Build();
    }

    private static X509Extension BuildSans(string commonName)
    {
        var builder = new SubjectAlternativeNameBuilder();
        // The common name is always the first SAN; localhost and the machine name are added only
        // when they differ from it (ignoring case), so none is listed twice.
        builder.AddDnsName(commonName);

        if (!string.Equals(commonName, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            builder.AddDnsName("localhost");
        }

        if (!string.Equals(commonName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            builder.AddDnsName(Environment.MachineName);
        }

        builder.AddIpAddress(IPAddress.Loopback);
        builder.AddIpAddress(IPAddress.IPv6Loopback);

        return builder.Build(critical: false);
    }
}
