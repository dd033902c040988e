using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Serilog;

namespace RentaRel.Signotaur.Common.Asn1;

/// <summary>
/// Static helpers that move OCSP messages to and from DER. Readers throw on malformed input rather
/// than returning null; only status and type mismatches yield null.
/// </summary>
public static class OcspEncoding
{
  /// <summary>
  /// The tags are built primitive, but HasSameClassAndValue compares class and number only, so they
  /// still match the constructed [0]/[1]/[2] wrappers.
  /// </summary>
  private static readonly Asn1Tag Context0 = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: false);
  private static readonly Asn1Tag Context1 = new Asn1Tag(TagClass.ContextSpecific, 1, isConstructed: false);
  private static readonly Asn1Tag Context2 = new Asn1Tag(TagClass.ContextSpecific, 2, isConstructed: false);

  /// <summary>
  /// Produces an unsigned request with exactly one CertID and no nonce or extensions.
  /// </summary>
  public static byte[] BuildRequest(X509Certificate2 certificate, X509Certificate2 issuer)
  {
    // Both hashes come from the issuer and must use the SHA-1 algorithm written into the CertID,
    // or responders will not match the certificate.
    byte[] issuerNameHash = OcspCertIdExtensions.OcspCertIdNameHash(issuer);
    byte[] issuerKeyHash = OcspCertIdExtensions.OcspCertIdKeyHash(issuer);

    AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
    using (writer.PushSequence()) // OCSPRequest
    using (writer.PushSequence()) // TBSRequest
    using (writer.PushSequence()) // requestList
    using (writer.PushSequence()) // Request
    using (writer.PushSequence()) // reqCert CertID
    {
      // hashAlgorithm AlgorithmIdentifier { SHA-1 }
      EssAsn1.WriteAlgorithmIdentifier(writer, "1.3.14.3.2.26");
      writer.WriteOctetString(issuerNameHash);
      writer.WriteOctetString(issuerKeyHash);
      // The serial comes from the certificate itself, not from the issuer.
      EssAsn1.WriteCertificateSerial(writer, certificate);
    }

    return writer.Encode();
  }

  /// <summary>
  /// Wraps a DER-encoded BasicOCSPResponse as a
  /// responseStatus = successful, responseBytes = (id-pkix-ocsp-basic, OCTET STRING)
  /// OCSPResponse, per RFC 6960 §4.2.1.
  /// </summary>
  public static byte[] WrapBasicResponse(byte[] basicOcspResponse)
  {
    AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
    using (writer.PushSequence()) // OCSPResponse
    {
      // Successful is written unconditionally, so only wrap a response that was actually produced;
      // failures go through EncodeStatusResponse.
      writer.WriteEnumeratedValue(OcspResponseStatus.Successful);

      Asn1Tag responseBytesTag = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true);
      using (writer.PushSequence(responseBytesTag)) // [0] EXPLICIT ResponseBytes
      using (writer.PushSequence()) // ResponseBytes
      {
        writer.WriteObjectIdentifier("1.3.6.1.5.5.7.48.1.1");
        writer.WriteOctetString(basicOcspResponse);
      }
    }

    return writer.Encode();
  }

  /// <summary>
  /// Parses a full OCSPResponse, verifies the response status, and returns the DER
  /// encoding of the basic response (responseData + signatureAlgorithm + signature +
  /// certs) or null on a non-successful status or a non-basic response type.
  /// </summary>
  public static byte[]? ExtractBasicResponse(byte[] responseBytes, ILogger logger, string url)
  {
    AsnReader reader = new AsnReader(responseBytes, AsnEncodingRules.DER);
    AsnReader ocspResponse = reader.ReadSequence();
    // A status value outside the enum makes ReadEnumeratedValue throw rather than return null.
    OcspResponseStatus responseStatus = ocspResponse.ReadEnumeratedValue<OcspResponseStatus>();

    if (responseStatus != OcspResponseStatus.Successful)
    {
      logger.Warning("OCSP responder {Url} returned status {Status}.", url, responseStatus);
      return null;
    }

    // A successful status with no responseBytes is treated like a failure and returns null without
    // logging.
    if (!ocspResponse.HasData || !ocspResponse.PeekTag().HasSameClassAndValue(Context0))
    {
      return null;
    }

    // HasSameClassAndValue ignores the constructed bit, so this primitive tag still reads the
    // explicit [0] wrapper.
    AsnReader responseBytesSeq = ocspResponse.ReadSequence(Context0);
    AsnReader contentReader = responseBytesSeq.ReadSequence();
    string responseType = contentReader.ReadObjectIdentifier();
    // The octet string is read before the type check, so a malformed inner element throws even
    // when the type is unsupported.
    byte[] inner = contentReader.ReadOctetString();

    if (responseType != "1.3.6.1.5.5.7.48.1.1")
    {
      logger.Warning("OCSP responder {Url} returned unsupported response type {Type}.", url, responseType);
      return null;
    }

    return inner;
  }

  /// <summary>
  /// Parses the responderID CHOICE from a BasicOCSPResponse. Returns the raw CHOICE
  /// element bytes (tag + content, byName Name or byKey SHA-1 hash) and the producedAt
  /// GeneralizedTime.
  /// </summary>
  public static (ReadOnlyMemory<byte> ResponderId, DateTimeOffset ProducedAt) ParseOcspIdentity(byte[] basicOcspResponse)
  {
    AsnReader outer = new AsnReader(basicOcspResponse, AsnEncodingRules.DER);
    // Expects ResponseData as the first element of BasicOCSPResponse; any trailing signature and
    // certs are not read.
    AsnReader tbs = outer.ReadSequence().ReadSequence(); // BasicOCSPResponse > ResponseData

    // version [0] DEFAULT v1 OPTIONAL
    if (tbs.HasData && tbs.PeekTag().HasSameClassAndValue(Context0))
    {
      // Skipping an explicit version keeps the next element aligned on responderID.
      tbs.ReadEncodedValue();
    }

    // The tag is kept with the value, so callers can tell byName [1] from byKey [2].
    ReadOnlyMemory<byte> responderId = tbs.ReadEncodedValue();
    DateTimeOffset producedAt = tbs.ReadGeneralizedTime();
    return (responderId, producedAt);
  }

  /// <summary>
  /// Parses a minimal subset of an OCSPRequest: the first reqCert's hash algorithm
  /// OID, both issuer hashes and serial number, plus the nonce extension if present.
  /// </summary>
  public static (OcspCertId CertId, ReadOnlyMemory<byte>? Nonce) ParseRequestCertId(byte[] ocspRequest)
  {
    AsnReader outer = new AsnReader(ocspRequest, AsnEncodingRules.DER);
    AsnReader tbsRequest = outer.ReadSequence().ReadSequence(); // OCSPRequest > TBSRequest

    // version [0] DEFAULT v1 OPTIONAL
    if (tbsRequest.HasData && tbsRequest.PeekTag().HasSameClassAndValue(Context0))
    {
      tbsRequest.ReadEncodedValue();
    }

    // requestorName [1] GeneralName OPTIONAL
    if (tbsRequest.HasData && tbsRequest.PeekTag().HasSameClassAndValue(Context1))
    {
      tbsRequest.ReadEncodedValue();
    }

    // Only the first Request is read; further entries in requestList are ignored.
    AsnReader requestList = tbsRequest.ReadSequence(); // requestList SEQUENCE OF Request
    AsnReader firstRequest = requestList.ReadSequence(); // first Request
    AsnReader reqCert = firstRequest.ReadSequence(); // reqCert CertID

    AsnReader hashAlgorithm = reqCert.ReadSequence();
    string hashAlgorithmOid = hashAlgorithm.ReadObjectIdentifier();
    byte[] issuerNameHash = reqCert.ReadOctetString();
    byte[] issuerKeyHash = reqCert.ReadOctetString();
    // Serial bytes stay in their signed DER form so the response can echo them exactly.
    byte[] serialDerContent = reqCert.ReadIntegerBytes().ToArray();

    // Extensions follow requestList, so the nonce is read after the list is consumed.
    ReadOnlyMemory<byte>? nonce = ReadNonce(tbsRequest);

    return (new OcspCertId(hashAlgorithmOid, issuerNameHash, issuerKeyHash, serialDerContent), nonce);
  }

  private static ReadOnlyMemory<byte>? ReadNonce(AsnReader tbs)
  {
    // Returns null when no [2] requestExtensions are present.
    if (!tbs.HasData || !tbs.PeekTag().HasSameClassAndValue(Context2))
    {
      return null;
    }

    AsnReader extensionsWrapper = tbs.ReadSequence(Context2);
    AsnReader extensions = extensionsWrapper.ReadSequence();
    while (extensions.HasData)
    {
      AsnReader extension = extensions.ReadSequence();
      string extensionOid = extension.ReadObjectIdentifier();
      // The critical flag is optional with DEFAULT FALSE, so it is present only when true.
      if (extension.PeekTag() == Asn1Tag.Boolean)
      {
        extension.ReadBoolean(); // critical
      }

      byte[] extnValue = extension.ReadOctetString();
      if (extensionOid == "1.3.6.1.5.5.7.48.1.2")
      {
        // The raw extnValue contents are returned, still in their DER wrapper, and the first nonce
        // wins.
        return extnValue;
      }
    }

    return null;
  }

  /// <summary>
  /// Encodes a failure-only OCSPResponse (no responseBytes) carrying the given status.
  /// </summary>
  public static byte[] EncodeStatusResponse(OcspResponseStatus status)
  {
    // Without responseBytes the result carries only a status, so it suits non-successful codes.
    AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
    using (writer.PushSequence()) // OCSPResponse
    {
      writer.WriteEnumeratedValue(status);
    }

    return writer.Encode();
  }
}
