/*
 * Tests OCSP encoding and the rules RevocationValidator uses to accept or refuse an OCSP response
 * or CRL for a leaf. Each instance makes a CA and a code-signing leaf. Responses come from
 * TestCerts.BasicOcspResponse with a chosen signer, status, times and nonce, and every check runs
 * at the shared Now.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RentaRel.Signotaur.Common.Asn1;
using Serilog.Core;

namespace RentaRel.Tests;

public class RevocationTests
{
    /// <summary>
    /// Captured once, so the times written into responses and the validation time are the same
    /// instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    private readonly X509Certificate2 _ca = TestCerts.Ca("CN=Revocation Test CA");
    private readonly X509Certificate2 _leaf;

    public RevocationTests()
    {
        _leaf = TestCerts.Issue(_ca, "CN=Revocation Leaf", X509KeyUsageFlags.DigitalSignature, TestCerts.CodeSigning);
    }

    /// <summary>Adds a nonce extension to the TBSRequest that BuildRequest made.</summary>
    private static byte[] WithNonce(byte[] request, byte[] nonce)
    {
        // Reads OCSPRequest, then TBSRequest, and keeps only the TBSRequest's first element, the
        // request list.
        var tbs = new AsnReader(request, AsnEncodingRules.DER).ReadSequence().ReadSequence();
        var requestList = tbs.ReadEncodedValue();
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        using (writer.PushSequence())
        {
            writer.WriteEncodedValue(requestList.Span);
            // requestExtensions is tag [2] around Extensions, holding one Extension: the nonce
            // identifier and the nonce in an OCTET STRING. The rebuilt request has no signature.
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 2)))
            using (writer.PushSequence())
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier("1.3.6.1.5.5.7.48.1.2");
                writer.WriteOctetString(nonce);
            }
        }
        return writer.Encode();
    }

    /// <summary>Answers an OCSP request for <paramref name="target"/>, signed by <paramref name="signer"/>.</summary>
    private byte[] Respond(X509Certificate2 target, X509Certificate2 signer, OcspCertStatus status = OcspCertStatus.Good,
        DateTimeOffset? thisUpdate = null, DateTimeOffset? nextUpdate = null, ReadOnlyMemory<byte>? nonce = null)
        => TestCerts.BasicOcspResponse(target, _ca, signer, Now, status, thisUpdate, nextUpdate, nonce);

    /// <summary>
    /// Always judges the response for _leaf issued by _ca, at Now, with a silent logger.
    /// </summary>
    private bool Usable(byte[] basic) => RevocationValidator.IsUsableOcsp(basic, _leaf, _ca, Now, Logger.None);

    [Fact]
    public void OcspRoundTripIsUsableForTheLeaf()
    {
        var nonce = new byte[] { 4, 8, 0x15, 0x16, 0x23, 0x42 };
        var (certId, parsedNonce) = OcspEncoding.ParseRequestCertId(WithNonce(OcspEncoding.BuildRequest(_leaf, _ca), nonce));
        // The cert ID uses SHA-1, so the issuer name hash is the SHA-1 of the CA's DER-encoded
        // subject.
        Assert.Equal("1.3.14.3.2.26", certId.HashAlgorithmOid);
        Assert.Equal(SHA1.HashData(_ca.SubjectName.RawData), certId.IssuerNameHash);
        Assert.Equal(nonce, parsedNonce!.Value.ToArray());

        var basic = Respond(_leaf, _ca, nonce: parsedNonce);
        // Wrapping into a full OCSP response and extracting again must give back the same bytes.
        var extracted = OcspEncoding.ExtractBasicResponse(OcspEncoding.WrapBasicResponse(basic), Logger.None, "http://ocsp.test");

        Assert.Equal(basic, extracted);
        Assert.True(Usable(extracted!));
    }

    [Fact]
    public void OcspSignedByDelegatedResponderIsUsable()
    {
        using var responder = TestCerts.Issue(_ca, "CN=OCSP Responder", X509KeyUsageFlags.DigitalSignature, TestCerts.OcspSigning);

        Assert.True(Usable(Respond(_leaf, responder)));
    }

    [Fact]
    public void OcspIsRejected()
    {
        using var delegateWithoutEku = TestCerts.Issue(_ca, "CN=Not A Responder", X509KeyUsageFlags.DigitalSignature, TestCerts.CodeSigning);
        using var otherLeaf = TestCerts.Issue(_ca, "CN=Other Leaf", X509KeyUsageFlags.DigitalSignature);
        using var caNameImpostor = TestCerts.Ca("CN=Revocation Test CA");
        using var forgedResponder = TestCerts.Issue(caNameImpostor, "CN=OCSP Responder", X509KeyUsageFlags.DigitalSignature, TestCerts.OcspSigning);
        var tampered = Respond(_leaf, _ca);
        // Flipping every bit of the last byte breaks the match between the signed data and the
        // signature.
        tampered[^1] ^= 0xFF;

        // Refused in turn: a revoked status, altered bytes, a delegate without the OCSP signing
        // EKU, a responder from another CA that only shares the CA's name, thisUpdate ten minutes
        // ahead, nextUpdate already past, and a response about another certificate.
        Assert.False(Usable(Respond(_leaf, _ca, OcspCertStatus.Revoked)));
        Assert.False(Usable(tampered));
        Assert.False(Usable(Respond(_leaf, delegateWithoutEku)));
        Assert.False(Usable(Respond(_leaf, forgedResponder)));
        Assert.False(Usable(Respond(_leaf, _ca, thisUpdate: Now.AddMinutes(10))));
        Assert.False(Usable(Respond(_leaf, _ca, thisUpdate: Now.AddDays(-2), nextUpdate: Now.AddMinutes(-1))));
        Assert.False(Usable(Respond(otherLeaf, _ca)));
    }

    [Fact]
    public void OcspThisUpdateWithinSkewIsAccepted()
    {
        // Four minutes ahead passes while ten is refused above, so the allowed clock skew lies
        // between the two.
        Assert.True(Usable(Respond(_leaf, _ca, thisUpdate: Now.AddMinutes(4))));
    }

    [Fact]
    public void NonSuccessfulOcspStatusGivesNoBasicResponse()
    {
        var response = OcspEncoding.EncodeStatusResponse(OcspResponseStatus.TryLater);

        Assert.Null(OcspEncoding.ExtractBasicResponse(response, Logger.None, "http://ocsp.test"));
    }

    [Fact]
    public void OcspIdentityGivesResponderIdAndProducedAt()
    {
        var (responderId, producedAt) = OcspEncoding.ParseOcspIdentity(Respond(_leaf, _ca));

        // The responder ID is byKey, tag [2], holding the SHA-1 of the signer's public key;
        // producedAt is compared in whole seconds.
        var reader = new AsnReader(responderId, AsnEncodingRules.DER).ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 2));
        Assert.Equal(SHA1.HashData(_ca.PublicKey.EncodedKeyValue.RawData), reader.ReadOctetString());
        Assert.Equal(Now.ToUnixTimeSeconds(), producedAt.ToUnixTimeSeconds());
    }

    [Fact]
    public void CrlNotListingTheLeafIsUsable()
    {
        using var other = TestCerts.Issue(_ca, "CN=Revoked Other", X509KeyUsageFlags.DigitalSignature);
        var crl = TestCerts.Crl(_ca, Now.AddHours(-1), Now.AddDays(1), other);

        var parsed = RevocationAsnParser.ParseCertList(crl);
        // other is revoked, so the list holds one serial, and the leaf is not on it.
        Assert.Single(parsed.RevokedSerialNumbers);
        Assert.True(RevocationValidator.IsUsableCrl(crl, _leaf, _ca, Now, Logger.None));
    }

    [Fact]
    public void CrlIsRejected()
    {
        using var otherCa = TestCerts.Ca("CN=Other CA");

        // Refused: a CRL that lists the leaf, one whose nextUpdate passed a day ago, and one
        // signed by another CA.
        Assert.False(RevocationValidator.IsUsableCrl(TestCerts.Crl(_ca, Now.AddHours(-1), Now.AddDays(1), _leaf), _leaf, _ca, Now, Logger.None));
        Assert.False(RevocationValidator.IsUsableCrl(TestCerts.Crl(_ca, Now.AddDays(-2), Now.AddDays(-1)), _leaf, _ca, Now, Logger.None));
        Assert.False(RevocationValidator.IsUsableCrl(TestCerts.Crl(otherCa, Now.AddHours(-1), Now.AddDays(1)), _leaf, _ca, Now, Logger.None));
    }
}
