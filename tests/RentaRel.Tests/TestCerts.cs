/*
 * Builds RSA-2048 test certificates, CRLs and OCSP responses with .NET's CertificateRequest and
 * CRL builder and the library's OCSP encoders. Request sets up the common extensions, and
 * SelfSigned, Ca and Issue add validity windows and issuer links on top of it. BasicOcspResponse
 * reuses the library's own request encoding, so the cert ID matches what the validator computes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RentaRel.Signotaur.Common.Asn1;

namespace RentaRel.Tests;

/// <summary>Certificates made on the spot for the tests.</summary>
public static class TestCerts
{
    /// <summary>
    /// Extended key usage OIDs, passed as the ekus arguments.
    /// </summary>
    public const string ServerAuth = "1.3.6.1.5.5.7.3.1";
    public const string CodeSigning = "1.3.6.1.5.5.7.3.3";
    public const string EmailProtection = "1.3.6.1.5.5.7.3.4";
    public const string TimeStamping = "1.3.6.1.5.5.7.3.8";
    public const string OcspSigning = "1.3.6.1.5.5.7.3.9";

    public static CertificateRequest Request(string subject, RSA key, X509KeyUsageFlags? usage = null, params string[] ekus)
    {
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Key usage is marked critical; the EKU extension is added, non-critical, only when at
        // least one OID is given.
        if (usage is { } flags)
            request.CertificateExtensions.Add(new X509KeyUsageExtension(flags, true));
        if (ekus.Length > 0)
        {
            var oids = new OidCollection();
            foreach (var eku in ekus)
                oids.Add(new Oid(eku));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(oids, false));
        }
        return request;
    }

    public static X509Certificate2 SelfSigned(string subject, X509KeyUsageFlags? usage = null, params string[] ekus)
    {
        using var key = RSA.Create(2048);
        // Valid from five minutes back, so it is already valid when created, for 30 days.
        return Request(subject, key, usage, ekus).CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
    }

    public static X509Certificate2 Ca(string subject)
    {
        using var key = RSA.Create(2048);
        var request = Request(subject, key, X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign);
        // A CA with no path length limit, marked critical; the subject key identifier lets issued
        // certificates point back to it.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    /// <summary>A certificate with a private key, issued by <paramref name="issuer"/>.</summary>
    public static X509Certificate2 Issue(X509Certificate2 issuer, string subject, X509KeyUsageFlags? usage = null, params string[] ekus)
        => Issue(issuer, subject, null, usage, ekus);

    public static X509Certificate2 Issue(X509Certificate2 issuer, string subject, IEnumerable<X509Extension>? extra, X509KeyUsageFlags? usage, params string[] ekus)
    {
        using var key = RSA.Create(2048);
        var request = Request(subject, key, usage, ekus);
        // The issuer must carry a private key, since Create signs with it; the authority key
        // identifier uses the issuer's key identifier only.
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        foreach (var extension in extra ?? [])
            request.CertificateExtensions.Add(extension);
        var serial = RandomNumberGenerator.GetBytes(8);
        // Clearing the top bit keeps the DER INTEGER serial positive.
        serial[0] &= 0x7F;
        var notAfter = DateTimeOffset.UtcNow.AddDays(30);
        // Create refuses a validity that ends after the issuer's, so notAfter is clamped to it.
        if (notAfter > issuer.NotAfter)
            notAfter = issuer.NotAfter;
        using var cert = request.Create(issuer, DateTimeOffset.UtcNow.AddHours(-1), notAfter, serial);
        // Create gives a certificate without the new key; the copy pairs it with key, and the
        // keyless one is disposed.
        return cert.CopyWithPrivateKey(key);
    }

    /// <summary>A CRL signed by <paramref name="issuer"/> that lists <paramref name="revoked"/>.</summary>
    public static byte[] Crl(X509Certificate2 issuer, DateTimeOffset thisUpdate, DateTimeOffset nextUpdate, params X509Certificate2[] revoked)
    {
        var builder = new CertificateRevocationListBuilder();
        foreach (var cert in revoked)
            builder.AddEntry(cert, thisUpdate);
        return builder.Build(issuer, 1, nextUpdate, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, thisUpdate);
    }

    /// <summary>
    /// A BasicOCSPResponse for <paramref name="target"/> (issued by <paramref name="issuer"/>), made by
    /// the library from its own request and signed by <paramref name="signer"/>; a signer other than the
    /// issuer is embedded as the responder certificate.
    /// </summary>
    public static byte[] BasicOcspResponse(X509Certificate2 target, X509Certificate2 issuer, X509Certificate2 signer, DateTimeOffset now,
        OcspCertStatus status = OcspCertStatus.Good, DateTimeOffset? thisUpdate = null, DateTimeOffset? nextUpdate = null, ReadOnlyMemory<byte>? nonce = null)
    {
        // The cert ID is taken from a real library request, so its hashes and serial are the ones
        // the validator will derive.
        var (certId, _) = OcspEncoding.ParseRequestCertId(OcspEncoding.BuildRequest(target, issuer));
        var responseData = OcspResponseBuilder.BuildResponseData(
            SHA1.HashData(signer.PublicKey.EncodedKeyValue.RawData), certId.HashAlgorithmOid, certId.IssuerNameHash,
            certId.IssuerKeyHash, certId.SerialNumber, status, now.AddDays(-1), now,
            thisUpdate ?? now, nextUpdate ?? now.AddDays(1), nonce);
        using var key = signer.GetRSAPrivateKey()!;
        // The signer must hold an RSA private key; the OID passed below names SHA-256 with RSA,
        // matching this signature.
        var signature = key.SignData(responseData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Compared by raw bytes: when the issuer itself signs, no certificate is embedded.
        var certs = signer.RawData.AsSpan().SequenceEqual(issuer.RawData) ? [] : new[] { signer.RawData };
        return OcspResponseBuilder.AssembleBasicResponse(responseData, "1.2.840.113549.1.1.11", signature, certs);
    }
}
