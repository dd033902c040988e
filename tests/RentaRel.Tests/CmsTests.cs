/*
 * Tests the CMS helpers on SignedCms messages signed by certificates issued from a test CA. It
 * covers embedding CRL and OCSP data into SignedData and building the CAdES archive timestamp v3
 * inputs and attribute. It also covers building CAdES unsigned attributes that carry validation
 * data. Sign produces the messages, Decode reparses and verifies them, and the assertions walk the
 * DER with AsnReader.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using RentaRel.Signotaur.Common.Asn1;

namespace RentaRel.Tests;

public class CmsTests
{
    private const string ArchiveTimestampV3 = "0.4.0.1733.2.4";
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh CA and two signers
    /// issued by it.
    /// </summary>
    private readonly X509Certificate2 _ca = TestCerts.Ca("CN=CMS Test CA");
    private readonly X509Certificate2 _signer;
    private readonly X509Certificate2 _secondSigner;

    public CmsTests()
    {
        _signer = TestCerts.Issue(_ca, "CN=CMS Signer", X509KeyUsageFlags.DigitalSignature, TestCerts.EmailProtection);
        _secondSigner = TestCerts.Issue(_ca, "CN=CMS Second Signer", X509KeyUsageFlags.DigitalSignature, TestCerts.EmailProtection);
    }

    /// <summary>
    /// Adds one signer per certificate, in order, over the same fixed content, and includes only
    /// the end-entity certificate. signedAttributes decides whether a signing time is added, and
    /// that attribute is what gives a signer signed attributes at all.
    /// </summary>
    private byte[] Sign(bool signedAttributes, params X509Certificate2[] signers)
    {
        var cms = new SignedCms(new ContentInfo("document"u8.ToArray()));
        foreach (var signer in signers)
        {
            var cmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, signer) { IncludeOption = X509IncludeOption.EndCertOnly };
            if (signedAttributes)
                cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime());
            cms.ComputeSignature(cmsSigner);
        }
        return cms.Encode();
    }

    /// <summary>
    /// verifySignatureOnly is true, so signatures are checked without building chains to the
    /// untrusted test CA. A message whose signature no longer verifies throws here.
    /// </summary>
    private static SignedCms Decode(byte[] encoded)
    {
        var cms = new SignedCms();
        cms.Decode(encoded);
        cms.CheckSignature(true);
        return cms;
    }

    private byte[] Crl() => TestCerts.Crl(_ca, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));

    /// <summary>A signed BasicOCSPResponse from the CA for the signer.</summary>
    private byte[] BasicOcsp() => TestCerts.BasicOcspResponse(_signer, _ca, _ca, DateTimeOffset.UtcNow);

    [Fact]
    public void EmbedRevocationKeepsTheSignatureValid()
    {
        var cms = Sign(true, _signer);
        var ocsp = OcspEncoding.WrapBasicResponse(BasicOcsp());

        // The CRL goes in first and the OCSP response second, so the second call works on already
        // altered bytes.
        var withCrl = CmsRevocationInfo.EmbedRevocation(cms, [Crl()], []);
        var withOcsp = CmsRevocationInfo.EmbedRevocation(withCrl, [], [ocsp]);

        Assert.False(CmsRevocationInfo.HasRevocationInfo(cms));
        Assert.True(CmsRevocationInfo.HasRevocationInfo(withCrl));
        // SignedData goes from version 1 with only a CRL to version 5 once OCSP data is present,
        // as CMS requires for other revocation info formats. Decode also proves the signature
        // still verifies.
        Assert.Equal(1, Decode(withCrl).Version);
        Assert.Equal(5, Decode(withOcsp).Version);
        // With nothing to embed, the same array instance comes back.
        Assert.Same(cms, CmsRevocationInfo.EmbedRevocation(cms, [], []));
    }

    [Fact]
    public void ArchiveTimestampLandsOnTheMatchingSignerOnly()
    {
        var cms = Sign(true, _signer, _secondSigner);
        var read = CAdESArchiveTimestampV3.Read(cms);
        var target = read.Signers[1];

        // The hash index covers the message's certificates and CRLs plus the target's unsigned
        // attributes. The imprint input starts with the content type, content digest, signer
        // version and sid, and ends with that index.
        var hashIndex = CAdESArchiveTimestampV3.BuildHashIndex(read.CertificateElements, read.CrlElements, target.UnsignedAttributes, HashAlgorithmName.SHA256);
        var imprint = CAdESArchiveTimestampV3.BuildMessageImprintInput(read.EContentTypeDer, SHA256.HashData("document"u8), target, hashIndex);
        // The asserts only check that these token bytes are stored unchanged as the attribute
        // value.
        var token = Sign(true, _ca);
        var stamped = CAdESArchiveTimestampV3.AddArchiveTimestamp(cms, target.SidDer, token);

        Assert.Equal(2, read.Signers.Count);
        Assert.Equal(2, read.CertificateElements.Count);
        byte[] expectedStart = [.. read.EContentTypeDer.Span, .. SHA256.HashData("document"u8), .. target.VersionDer.Span, .. target.SidDer.Span];
        Assert.True(imprint.AsSpan().StartsWith(expectedStart));
        Assert.True(imprint.AsSpan().EndsWith(hashIndex));
        // Exactly one signer gains an unsigned attribute, and its sid matches the second signer's,
        // not the first.
        var stampedSigner = Assert.Single(CAdESArchiveTimestampV3.Read(stamped).Signers, s => s.UnsignedAttributes.Count == 1);
        Assert.Equal(target.SidDer.ToArray(), stampedSigner.SidDer.ToArray());
        var attribute = Decode(stamped).SignerInfos.Cast<SignerInfo>().Single(s => s.UnsignedAttributes.Count == 1).UnsignedAttributes[0];
        Assert.Equal(ArchiveTimestampV3, attribute.Oid.Value);
        Assert.Equal(token, attribute.Values[0].RawData);
    }

    [Fact]
    public void HashIndexHasOneDigestPerAttributeValue()
    {
        // The inputs are one single-byte certificate, no CRLs, and one attribute with two values:
        // a DER BOOLEAN TRUE and a DER NULL.
        var index = CAdESArchiveTimestampV3.BuildHashIndex([new byte[] { 1 }], [], [Attribute("1.2.3", [0x01, 0x01, 0xFF], [0x05, 0x00])], HashAlgorithmName.SHA256);

        // The index is read as a sequence of the digest algorithm identifier, the certificate
        // digests, the CRL digests and the attribute digests; 2.16.840.1.101.3.4.2.1 is SHA-256.
        var groups = new AsnReader(index, AsnEncodingRules.DER).ReadSequence();
        Assert.Equal("2.16.840.1.101.3.4.2.1", groups.ReadSequence().ReadObjectIdentifier());
        Assert.Equal(SHA256.HashData([1]), groups.ReadSequence().ReadOctetString());
        Assert.False(groups.ReadSequence().HasData);
        var attributeGroup = groups.ReadSequence();
        var attrType = new AsnWriter(AsnEncodingRules.DER);
        attrType.WriteObjectIdentifier("1.2.3");
        // Each value's digest covers the DER of the attribute type OID followed by that value's
        // encoding, so two values give two digests.
        Assert.Equal(SHA256.HashData([.. attrType.Encode(), 0x01, 0x01, 0xFF]), attributeGroup.ReadOctetString());
        Assert.Equal(SHA256.HashData([.. attrType.Encode(), 0x05, 0x00]), attributeGroup.ReadOctetString());
        Assert.False(attributeGroup.HasData);
    }

    /// <summary>
    /// Encodes an Attribute as a SEQUENCE of the type OID and a SET OF the given pre-encoded
    /// values; under DER the writer sorts the set elements.
    /// </summary>
    private static ReadOnlyMemory<byte> Attribute(string oid, params byte[][] values)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            using (writer.PushSetOf())
                foreach (var value in values)
                    writer.WriteEncodedValue(value);
        }
        return writer.Encode();
    }

    [Fact]
    public void ReadRefusesSignerWithoutSignedAttributes()
    {
        Assert.Throws<CryptographicException>(() => CAdESArchiveTimestampV3.Read(Sign(false, _signer)));
    }

    [Fact]
    public void UnsignedAttributeBuildersCarryValidationData()
    {
        var crl = Crl();
        var ocsp = BasicOcsp();
        var cms = new SignedCms();
        cms.Decode(Sign(true, _signer));
        var signerInfo = cms.SignerInfos[0];

        // Adds certificate values, revocation values, complete certificate references and complete
        // revocation references, then re-encodes and verifies the message.
        signerInfo.AddUnsignedAttribute(CAdESUnsignedAttributes.BuildCertificateValues([_ca]));
        signerInfo.AddUnsignedAttribute(CAdESUnsignedAttributes.BuildRevocationValues([crl], [ocsp]));
        signerInfo.AddUnsignedAttribute(CAdESUnsignedAttributes.BuildCompleteCertificateReferences([_ca], HashAlgorithmName.SHA256));
        signerInfo.AddUnsignedAttribute(CAdESUnsignedAttributes.BuildCompleteRevocationReferences([crl], [ocsp], HashAlgorithmName.SHA256));
        var decoded = Decode(cms.Encode());

        // The keys are attribute OIDs; arcs .23, .24, .21 and .22 are the certificate values,
        // revocation values, complete certificate refs and complete revocation refs.
        var attributes = decoded.SignerInfos[0].UnsignedAttributes.Cast<CryptographicAttributeObject>().ToDictionary(a => a.Oid.Value!, a => a.Values[0].RawData);
        var certValues = new AsnReader(attributes["1.2.840.113549.1.9.16.2.23"], AsnEncodingRules.DER).ReadSequence();
        Assert.Equal(_ca.RawData, certValues.ReadEncodedValue().ToArray());
        var revocationValues = new AsnReader(attributes["1.2.840.113549.1.9.16.2.24"], AsnEncodingRules.DER).ReadSequence();
        // Revocation values hold CRLs under tag [0] and basic OCSP responses under tag [1], each
        // as the exact bytes given.
        Assert.Equal(crl, revocationValues.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence().ReadEncodedValue().ToArray());
        Assert.Equal(ocsp, revocationValues.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 1)).ReadSequence().ReadEncodedValue().ToArray());
        // The first certificate reference holds a SHA-256 algorithm identifier and the digest of
        // the CA certificate's DER.
        var certRef = new AsnReader(attributes["1.2.840.113549.1.9.16.2.21"], AsnEncodingRules.DER).ReadSequence().ReadSequence();
        var hash = certRef.ReadSequence();
        Assert.Equal("2.16.840.1.101.3.4.2.1", hash.ReadSequence().ReadObjectIdentifier());
        Assert.Equal(SHA256.HashData(_ca.RawData), hash.ReadOctetString());
        var ocspRef = new AsnReader(attributes["1.2.840.113549.1.9.16.2.22"], AsnEncodingRules.DER).ReadSequence().ReadSequence();
        // The CRL part under tag [0] is skipped. The path under [1] descends to the first OCSP
        // identifier, whose responder ID must match what ParseOcspIdentity reads from the
        // response.
        ocspRef.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
        var ocspId = ocspRef.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 1)).ReadSequence().ReadSequence().ReadSequence();
        Assert.Equal(OcspEncoding.ParseOcspIdentity(ocsp).ResponderId.ToArray(), ocspId.ReadSequence().ReadEncodedValue().ToArray());
    }
}
