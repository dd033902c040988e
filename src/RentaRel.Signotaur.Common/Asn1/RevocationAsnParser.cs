/*
 * Parses DER-encoded OCSP basic responses and X.509 CRLs into records that keep the signed bytes,
 * the outer signature algorithm OID and the signature, so signatures can be checked elsewhere. For
 * OCSP, the outer sequence yields signature and embedded certificates, then ParseResponseData
 * re-reads the signed bytes for responder id and single responses. For CRLs, the signed bytes are
 * re-read in the same method for update times and revoked serials. AsnReader is forward-only, so
 * fields are read in schema order, and an unexpected tag makes it throw.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RentaRel.Signotaur.Common.Asn1
{
  /// <summary>
  /// TbsData is the TBSCertList with its own tag and length, and each revoked serial is the raw
  /// content bytes of its INTEGER.
  /// </summary>
  public sealed record ParsedCrl(
    ReadOnlyMemory<byte> TbsData,
    string SignatureAlgorithmOid,
    byte[] Signature,
    DateTimeOffset ThisUpdate,
    DateTimeOffset? NextUpdate,
    IReadOnlyList<byte[]> RevokedSerialNumbers);

  /// <summary>
  /// ResponderId holds either a key hash or an encoded Name, and CertificateDers is empty when the
  /// response carries no certificates.
  /// </summary>
  public sealed record ParsedOcspResponse(
    ReadOnlyMemory<byte> TbsData,
    string SignatureAlgorithmOid,
    byte[] Signature,
    IReadOnlyList<byte[]> CertificateDers,
    OcspResponderId ResponderId,
    IReadOnlyList<OcspSingleResponse> Responses);

  public static class RevocationAsnParser
  {
    /// <summary>
    /// Context-specific tags compared against peeked tags to detect optional or CHOICE fields.
    /// </summary>
    private static readonly Asn1Tag Context0 = new Asn1Tag(TagClass.ContextSpecific, 0);
    private static readonly Asn1Tag Context1 = new Asn1Tag(TagClass.ContextSpecific, 1);
    private static readonly Asn1Tag Context2 = new Asn1Tag(TagClass.ContextSpecific, 2);

    public static ParsedOcspResponse ParseBasicOcspResponse(byte[] basicOcspResponse)
    {
      var reader = new AsnReader(basicOcspResponse, AsnEncodingRules.DER);
      var basic = reader.ReadSequence(); // BasicOCSPResponse

      // Kept encoded, tag and length included, because the signature covers exactly these bytes;
      // it is decoded later by ParseResponseData.
      var tbsBytes = basic.ReadEncodedValue();
      var algo = basic.ReadSequence();
      var algoOid = algo.ReadObjectIdentifier();
      // The unused-bit count is discarded; the signature is returned as the bit string's bytes.
      var signature = basic.ReadBitString(out _);

      var certs = new List<byte[]>();
      if (basic.HasData)
      {
        var tag = basic.PeekTag();
        // The certificate list is optional, so a response without [0] yields an empty list.
        if (tag.HasSameClassAndValue(Context0))
        {
          // [0] EXPLICIT Certificates (SEQUENCE OF Certificate)
          var certsOuter = basic.ReadSequence(Context0);
          var certsInner = certsOuter.ReadSequence();
          while (certsInner.HasData)
          {
            certs.Add(certsInner.ReadEncodedValue().ToArray());
          }
        }
      }

      var (responderId, responses) = ParseResponseData(tbsBytes);

      return new ParsedOcspResponse(tbsBytes, algoOid, signature, certs, responderId, responses);
    }

    private static (OcspResponderId ResponderId, List<OcspSingleResponse> Responses) ParseResponseData(ReadOnlyMemory<byte> tbs)
    {
      var reader = new AsnReader(tbs, AsnEncodingRules.DER);
      var responseData = reader.ReadSequence();

      // version [0] EXPLICIT DEFAULT v1
      if (responseData.PeekTag().HasSameClassAndValue(Context0))
      {
        // Version is skipped whole; any present value is accepted without checking it.
        responseData.ReadEncodedValue();
      }

      var responderId = ReadResponderId(responseData);
      // producedAt is read only to move past it.
      responseData.ReadGeneralizedTime(); // producedAt

      var responses = new List<OcspSingleResponse>();
      var responsesReader = responseData.ReadSequence();
      while (responsesReader.HasData)
      {
        responses.Add(ReadSingleResponse(responsesReader.ReadSequence()));
      }

      return (responderId, responses);
    }

    private static OcspResponderId ReadResponderId(AsnReader responseData)
    {
      // byKey is tag [2]; anything else is read as byName [1], and a tag other than [1] throws
      // there.
      if (responseData.PeekTag().HasSameClassAndValue(Context2))
      {
        // byKey [2] EXPLICIT KeyHash (OCTET STRING)
        return new OcspResponderId(responseData.ReadSequence(Context2).ReadOctetString(), ByKey: true);
      }

      // byName [1] EXPLICIT Name — keep the encoded Name as is.
      return new OcspResponderId(responseData.ReadSequence(Context1).ReadEncodedValue().ToArray(), ByKey: false);
    }

    private static OcspSingleResponse ReadSingleResponse(AsnReader single)
    {
      var certIdReader = single.ReadSequence();
      var hashAlgorithmOid = certIdReader.ReadSequence().ReadObjectIdentifier();
      var issuerNameHash = certIdReader.ReadOctetString();
      var issuerKeyHash = certIdReader.ReadOctetString();
      // ReadIntegerBytes gives two's-complement content, so serial 0x80 arrives as the two bytes
      // 00 80; callers must compare in that form.
      var serialNumber = certIdReader.ReadIntegerBytes().ToArray();

      var certStatus = ReadCertStatus(single);
      var thisUpdate = single.ReadGeneralizedTime();

      DateTimeOffset? nextUpdate = null;
      // HasData guards against a response that ends after thisUpdate; singleExtensions after
      // nextUpdate are left unread.
      if (single.HasData && single.PeekTag().HasSameClassAndValue(Context0))
      {
        // nextUpdate [0] EXPLICIT GeneralizedTime
        nextUpdate = single.ReadSequence(Context0).ReadGeneralizedTime();
      }

      var certId = new OcspCertId(hashAlgorithmOid, issuerNameHash, issuerKeyHash, serialNumber);
      return new OcspSingleResponse(certId, certStatus, thisUpdate, nextUpdate);
    }

    private static OcspCertStatus ReadCertStatus(AsnReader single)
    {
      // The tag alone decides the status: [0] good, [1] revoked, other context tags unknown; the
      // whole value is consumed, so revocation time and reason are dropped.
      var tag = single.PeekTag();
      single.ReadEncodedValue();

      if (tag.TagClass != TagClass.ContextSpecific)
      {
        return OcspCertStatus.Unknown;
      }

      return tag.TagValue switch
      {
        0 => OcspCertStatus.Good,
        1 => OcspCertStatus.Revoked,
        _ => OcspCertStatus.Unknown,
      };
    }

    public static ParsedCrl ParseCertList(byte[] crl)
    {
      var reader = new AsnReader(crl, AsnEncodingRules.DER);
      var certList = reader.ReadSequence(); // CertificateList

      var tbsBytes = certList.ReadEncodedValue();
      var outerAlgoOid = certList.ReadSequence().ReadObjectIdentifier();
      var signature = certList.ReadBitString(out _);

      var tbsReader = new AsnReader(tbsBytes, AsnEncodingRules.DER).ReadSequence();

      // version [OPTIONAL] INTEGER
      if (tbsReader.PeekTag() == Asn1Tag.Integer)
      {
        tbsReader.ReadEncodedValue();
      }

      tbsReader.ReadSequence(); // signature AlgorithmIdentifier
      tbsReader.ReadEncodedValue(); // issuer Name

      var thisUpdate = ReadTime(tbsReader);
      // nextUpdate is optional, so it is read only when the next element has a time tag rather
      // than the revoked list or extensions.
      DateTimeOffset? nextUpdate = PeekIsTime(tbsReader) ? ReadTime(tbsReader) : null;

      var revoked = new List<byte[]>();
      // The revoked list is absent when nothing is revoked; the [0] crlExtensions tag fails this
      // check and is ignored.
      if (tbsReader.HasData && tbsReader.PeekTag() == Asn1Tag.Sequence)
      {
        var revokedReader = tbsReader.ReadSequence();
        while (revokedReader.HasData)
        {
          var entry = revokedReader.ReadSequence();
          // Only the serial number is taken; revocation date and entry extensions are skipped with
          // the rest of the entry.
          revoked.Add(entry.ReadIntegerBytes().ToArray());
        }
      }

      return new ParsedCrl(tbsBytes, outerAlgoOid, signature, thisUpdate, nextUpdate, revoked);
    }

    private static bool PeekIsTime(AsnReader reader)
    {
      if (!reader.HasData)
      {
        return false;
      }

      var tag = reader.PeekTag();
      return tag == Asn1Tag.UtcTime || tag == Asn1Tag.GeneralizedTime;
    }

    /// <summary>
    /// Any tag other than UTCTime is read as GeneralizedTime, which throws if the element is
    /// neither.
    /// </summary>
    private static DateTimeOffset ReadTime(AsnReader reader) =>
      reader.PeekTag() == Asn1Tag.UtcTime ? reader.ReadUtcTime() : reader.ReadGeneralizedTime();
  }
}
