/*
 * Tests certificate helpers against certificates built in memory through TestCerts. The AIA, CDP
 * and certificate-policy encoders and readers are checked by round-tripping through a real
 * certificate. Signing purpose, key usage, key type, alias, TLS suitability, chain checks and hash
 * mappings are then checked case by case. Each test makes its own keys and disposes the
 * certificates it creates.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RentaRel.Signotaur.Common;
using RentaRel.Signotaur.Common.Asn1;
using RentaRel.Signotaur.Common.Enums;
using RentaRel.Signotaur.Common.Extensions;
using HashAlgorithm = RentaRel.Signotaur.Common.Enums.HashAlgorithm;

namespace RentaRel.Tests;

public class CertificateTests
{
    /// <summary>
    /// The anyExtendedKeyUsage OID; certificates carrying it are expected to count for every
    /// purpose tested below.
    /// </summary>
    private const string AnyEku = "2.5.29.37.0";

    [Fact]
    public void AccessLocationsRoundTripThroughACertificate()
    {
        using var key = RSA.Create(2048);
        var request = TestCerts.Request("CN=Access Locations", key);
        // The AIA holds an http and an ldap OCSP location plus one https CA issuers location. The
        // CDP holds an http and an ldap CRL location.
        request.CertificateExtensions.Add(new X509Extension("1.3.6.1.5.5.7.1.1",
            AccessLocationEncoding.EncodeAia(["http://ocsp.example.com", "ldap://ocsp.example.com"], ["https://ca.example.com/ca.crt"]), false));
        request.CertificateExtensions.Add(new X509Extension("2.5.29.31",
            AccessLocationEncoding.EncodeCdp(["http://crl.example.com/ca.crl", "ldap://crl.example.com/ca.crl"]), false));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));

        // Only the http and https entries come back, so the getters are expected to drop the ldap
        // locations.
        Assert.Equal(["http://ocsp.example.com"], CertificateAccessLocations.GetOcspUrls(cert));
        Assert.Equal(["https://ca.example.com/ca.crt"], CertificateAccessLocations.GetCaIssuerUrls(cert));
        Assert.Equal(["http://crl.example.com/ca.crl"], CertificateAccessLocations.GetCrlUrls(cert));
    }

    [Fact]
    public void PoliciesRoundTripThroughACertificate()
    {
        using var key = RSA.Create(2048);
        var request = TestCerts.Request("CN=Policies", key);
        request.CertificateExtensions.Add(new X509Extension("2.5.29.32",
            CertificatePolicyEncoding.Encode(["1.3.6.1.4.1.99999.1", "2.23.140.1.3"], ["https://example.com/cps"]), false));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));

        var policies = CertificatePolicyReader.GetPolicies(cert);

        // Policies come back in encoding order, and every policy carries the full CPS list.
        // Encoding one policy with no URIs still yields that one policy, with an empty CPS list.
        Assert.Equal(["1.3.6.1.4.1.99999.1", "2.23.140.1.3"], policies.Select(p => p.PolicyOid));
        Assert.All(policies, p => Assert.Equal(["https://example.com/cps"], p.CpsUris));
        Assert.Empty(CertificatePolicyReader.Parse(CertificatePolicyEncoding.Encode(["1.2.3"], [])).Single().CpsUris);
    }

    [Fact]
    public void PolicyEncodingRefusesBadInput()
    {
        // An empty policy list is refused. A CPS URI with a non-ASCII letter is also refused; a
        // CPS qualifier is an IA5String, which holds only ASCII.
        Assert.Throws<ArgumentException>(() => CertificatePolicyEncoding.Encode([], []));
        Assert.Throws<ArgumentException>(() => CertificatePolicyEncoding.Encode(["1.2.3"], ["https://exämple.com/cps"]));
    }

    [Fact]
    public void SigningPurposesFollowTheExtendedKeyUsage()
    {
        using var code = TestCerts.SelfSigned("CN=Code", X509KeyUsageFlags.DigitalSignature, TestCerts.CodeSigning);
        using var document = TestCerts.SelfSigned("CN=Document", X509KeyUsageFlags.DigitalSignature, TestCerts.EmailProtection);
        using var any = TestCerts.SelfSigned("CN=Any", X509KeyUsageFlags.DigitalSignature, AnyEku);

        // The email protection EKU maps to DocumentSigning and code signing to CodeSigning.
        // anyExtendedKeyUsage maps to both at once, which is why it is not document-signing-only.
        Assert.Equal(CertificatePurposes.CodeSigning, code.GetRegisteredSigningPurposes());
        Assert.Equal(CertificatePurposes.DocumentSigning, document.GetRegisteredSigningPurposes());
        Assert.Equal(CertificatePurposes.CodeSigning | CertificatePurposes.DocumentSigning, any.GetRegisteredSigningPurposes());
        Assert.True(document.GetRegisteredSigningPurposes().IsDocumentSigningOnly);
        Assert.False(any.GetRegisteredSigningPurposes().IsDocumentSigningOnly);

        Assert.True(code.CoversSigningPurpose(CertificatePurposes.CodeSigning));
        Assert.False(code.CoversSigningPurpose(CertificatePurposes.DocumentSigning));
        // The out overload also returns the EKU OIDs that matched the purpose, here the single
        // email protection OID.
        Assert.True(document.CoversSigningPurpose(CertificatePurposes.DocumentSigning, out var usages));
        Assert.Equal([TestCerts.EmailProtection], usages);
        Assert.False(document.CoversSigningPurpose(CertificatePurposes.CodeSigning));
        Assert.True(any.CoversSigningPurpose(CertificatePurposes.CodeSigning));
    }

    [Fact]
    public void SigningPurposesWithoutExtendedKeyUsageFollowKeyUsage()
    {
        // These are built without an EKU argument, so the expectations below rest on key usage
        // alone.
        using var nonRepudiation = TestCerts.SelfSigned("CN=Qualified", X509KeyUsageFlags.NonRepudiation);
        using var none = TestCerts.SelfSigned("CN=Plain");
        using var encipherOnly = TestCerts.SelfSigned("CN=Encipher", X509KeyUsageFlags.KeyEncipherment);

        // A non-repudiation-only key usage makes the certificate a document-signing one and
        // excludes code signing.
        Assert.True(nonRepudiation.IsNonRepudiationOnlyProfile());
        Assert.True(nonRepudiation.IsIntendedForDocumentSigning());
        Assert.False(nonRepudiation.IsIntendedForCodeSigning());
        Assert.True(nonRepudiation.CoversSigningPurpose(CertificatePurposes.DocumentSigning));
        Assert.False(nonRepudiation.CoversSigningPurpose(CertificatePurposes.CodeSigning));
        Assert.True(nonRepudiation.PermitsSigning());

        // With neither key usage nor EKU, nothing is declared as intended, yet any purpose is
        // covered and signing is permitted.
        Assert.False(none.IsNonRepudiationOnlyProfile());
        Assert.False(none.IsIntendedForSigning());
        Assert.True(none.CoversSigningPurpose(CertificatePurposes.CodeSigning));
        Assert.True(none.PermitsSigning());

        // A key usage without a signing bit, here key encipherment alone, forbids signing.
        Assert.False(encipherOnly.PermitsSigning());
        Assert.False(encipherOnly.IsIntendedForSigning());
    }

    [Fact]
    public void TimeStampingAndOcspSigningIntentNeedTheirKeyUsage()
    {
        using var tsa = TestCerts.SelfSigned("CN=TSA", X509KeyUsageFlags.DigitalSignature, TestCerts.TimeStamping);
        using var ocsp = TestCerts.SelfSigned("CN=OCSP", X509KeyUsageFlags.DigitalSignature, TestCerts.OcspSigning);
        using var any = TestCerts.SelfSigned("CN=Any", X509KeyUsageFlags.DigitalSignature, AnyEku);
        using var none = TestCerts.SelfSigned("CN=Plain");

        // Each intent needs its own EKU, and anyExtendedKeyUsage satisfies both. A certificate
        // without an EKU satisfies neither, unlike CoversSigningPurpose, which treats it as
        // covering everything.
        Assert.True(tsa.IsIntendedForTimeStamping());
        Assert.False(tsa.IsIntendedForOcspSigning());
        Assert.True(ocsp.IsIntendedForOcspSigning());
        Assert.False(ocsp.IsIntendedForTimeStamping());
        Assert.True(any.IsIntendedForTimeStamping() && any.IsIntendedForOcspSigning());
        Assert.False(none.IsIntendedForTimeStamping() || none.IsIntendedForOcspSigning());
    }

    [Fact]
    public void KeyTypesForRsaAndEcdsa()
    {
        using var rsa = TestCerts.SelfSigned("CN=RSA");
        using var ecKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var ec = new CertificateRequest("CN=EC", ecKey, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        // Reloading only the DER bytes gives the same certificate without its private key.
        using var publicOnly = X509CertificateLoader.LoadCertificate(rsa.RawData);

        // Key size is reported in bits: 2048 for the RSA key and 256 for the P-256 curve.
        Assert.Equal((CertificateKeyType.RSA, 2048), rsa.GetCertificateKeyInfo());
        Assert.Equal((CertificateKeyType.ECDSA, 256), ec.GetCertificateKeyInfo());
        Assert.Equal((true, CertificateKeyType.ECDSA), ec.GetSupportedPrivateKeyType().Value);
        Assert.True(ec.IsAcceptableKeyTypeForNewRegistration().Value);
        Assert.True(rsa.IsSupportedPrivateKeyType().Value);
        // Without a private key, the supported flag is false and the type is None, and
        // ValidatePrivateKeyAccess below throws for it.
        Assert.Equal((false, CertificateKeyType.None), publicOnly.GetSupportedPrivateKeyType().Value);
        Assert.Contains("Key Type: ECDSA", ec.GetCertificateEncryptionInfo());

        CertificateHelper.ValidatePrivateKeyAccess(rsa);
        CertificateHelper.ValidatePrivateKeyAccess(ec);
        var error = Assert.Throws<InvalidOperationException>(() => CertificateHelper.ValidatePrivateKeyAccess(publicOnly));
        Assert.Contains("does not have a supported private key", error.Message);
    }

    [Fact]
    public void AliasIsNameAndExpiry()
    {
        using var cert = TestCerts.SelfSigned("CN=Build Key, O=Acme");

        // The alias is the CN value followed by the expiry date, as year-month-day in parentheses;
        // the O component is left out.
        Assert.Equal($"Build Key ({cert.NotAfter:yyyy-MM-dd})", cert.GetAlias());
    }

    [Fact]
    public void KeyUsageForTls()
    {
        using var server = TestCerts.SelfSigned("CN=Server", X509KeyUsageFlags.DigitalSignature, TestCerts.ServerAuth);
        using var code = TestCerts.SelfSigned("CN=Code", X509KeyUsageFlags.DigitalSignature, TestCerts.CodeSigning);
        using var none = TestCerts.SelfSigned("CN=Plain");

        // A server authentication EKU and an absent EKU both pass the TLS check. A
        // code-signing-only EKU fails, and the thrown message embeds the name passed in.
        Assert.True(CertificateHelper.VerifyKeyUsage(server));
        Assert.True(CertificateHelper.VerifyKeyUsage(none));
        var error = Assert.Throws<InvalidOperationException>(() => CertificateHelper.VerifyKeyUsageOrThrow(code, "code"));
        Assert.Equal("Certificate code is not SSL compatible", error.Message);
    }

    [Fact]
    public void UntrustedSelfSignedCertificateFailsVerificationUnlessAllowed()
    {
        using var cert = TestCerts.SelfSigned("CN=Untrusted");

        // Revocation is set to NoCheck, so only chain status matters. The freshly made self-signed
        // root fails with UntrustedRoot unless the last argument is true.
        var error = Assert.Throws<InvalidOperationException>(() => CertificateHelper.VerifyCertificateOrThrow(cert, "untrusted", X509RevocationMode.NoCheck, false));
        Assert.Contains("UntrustedRoot", error.Message);
        CertificateHelper.VerifyCertificateOrThrow(cert, "untrusted", X509RevocationMode.NoCheck, true);
    }

    [Fact]
    public void HashMappings()
    {
        // Each supported name must survive the trip to the project's HashAlgorithm enum and back.
        foreach (var name in new[] { HashAlgorithmName.SHA1, HashAlgorithmName.SHA256, HashAlgorithmName.SHA384, HashAlgorithmName.SHA512 })
            Assert.Equal(name, CertificateHelper.MapHashAlgorithm(CertificateHelper.MapHashAlgorithmName(name)));
        // Unset and MD5 have no mapping and are refused. An unknown OID maps to UnknownPurpose
        // instead of throwing.
        Assert.Throws<ArgumentException>(() => CertificateHelper.MapHashAlgorithm(HashAlgorithm.Unset));
        Assert.Throws<ArgumentException>(() => CertificateHelper.MapHashAlgorithmName(HashAlgorithmName.MD5));
        Assert.Equal(CertificatePurposes.UnknownPurpose, CertificateHelper.MapOidToPurpose("1.2.3.4"));
        Assert.Equal(CertificatePurposes.DocumentSigning, CertificateHelper.MapOidToPurpose("1.2.840.113583.1.1.5"));

        // SHA-384 yields 384 bits, so HashSize / 8 is 48 bytes. SHA-1 maps above, but
        // CreateHashAlgorithm refuses it.
        using var sha384 = CertificateHelper.CreateHashAlgorithm(HashAlgorithmName.SHA384);
        Assert.Equal(48, sha384.HashSize / 8);
        Assert.Throws<NotSupportedException>(() => CertificateHelper.CreateHashAlgorithm(HashAlgorithmName.SHA1));
    }
}
