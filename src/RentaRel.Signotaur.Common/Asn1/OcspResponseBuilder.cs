using System.Collections.Generic;
using System.Formats.Asn1;

namespace RentaRel.Signotaur.Common.Asn1;

/// <summary>
/// Assembles the pieces of a BasicOCSPResponse per RFC 6960 §4.2.1:
/// ResponseData and BasicOCSPResponse (signed envelope). These are pure
/// DER encoders — SEQUENCE framing of already-encoded inner elements
/// (serial, raw DER cert, BIT STRING signature) — with no signing or
/// cryptography, and no filesystem access.
/// </summary>
public static class OcspResponseBuilder
{
  /// <summary>
  /// As in OcspEncoding, the constructed bit comes from PushSequence, so these serve as explicit
  /// wrappers too.
  /// </summary>
  private static readonly Asn1Tag _context0 = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: false);
  private static readonly Asn1Tag _context1 = new Asn1Tag(TagClass.ContextSpecific, 1, isConstructed: false);
  private static readonly Asn1Tag _context2 = new Asn1Tag(TagClass.ContextSpecific, 2, isConstructed: false);

  /// <summary>
  /// Encodes ResponseData. serialDerContent is the raw
  /// CertificateSerialNumber.DerContent and is copied verbatim as
  /// CertID.serialNumber (matches the requesting client).
  /// </summary>
  public static byte[] BuildResponseData(
    ReadOnlySpan<byte> responderKeyHashSha1,
    string certIdHashAlgorithmOid,
    ReadOnlySpan<byte> certIdIssuerNameHash,
    ReadOnlySpan<byte> certIdIssuerKeyHash,
    ReadOnlySpan<byte> serialDerContent,
    OcspCertStatus status,
    DateTimeOffset? revokedAt,
    DateTimeOffset producedAt,
    DateTimeOffset thisUpdate,
    DateTimeOffset nextUpdate,
    ReadOnlyMemory<byte>? nonce)
  {
    AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);

    using (writer.PushSequence()) // ResponseData SEQUENCE
    {
      // responderID [2] ByKey: KeyHash, SHA-1 of the responder's BIT STRING value bytes.
      using (writer.PushSequence(_context2))
      {
        writer.WriteOctetString(responderKeyHashSha1);
      }

      // DER requires GeneralizedTime without fractional seconds and in UTC, so the fraction is
      // dropped on every timestamp.
      writer.WriteGeneralizedTime(producedAt, omitFractionalSeconds: true);

      // responses SEQUENCE OF SingleResponse — single-element.
      using (writer.PushSequence())
      {
        // SingleResponse
        using (writer.PushSequence())
        {
          // certID CertID
          using (writer.PushSequence())
          {
            // The algorithm and hashes are echoed from the request so the client can match this
            // SingleResponse to its CertID.
            EssAsn1.WriteAlgorithmIdentifier(writer, certIdHashAlgorithmOid);
            writer.WriteOctetString(certIdIssuerNameHash);
            writer.WriteOctetString(certIdIssuerKeyHash);
            EssAsn1.WriteSerialFromDerContent(writer, serialDerContent);
          }

          WriteCertStatus(writer, status, revokedAt);
          writer.WriteGeneralizedTime(thisUpdate, omitFractionalSeconds: true);

          using (writer.PushSequence(_context0)) // [0] EXPLICIT nextUpdate GeneralizedTime
          {
            writer.WriteGeneralizedTime(nextUpdate, omitFractionalSeconds: true);
          }
        }
      }

      // The nonce is echoed only when the request carried one; it is written back unchanged as
      // extnValue.
      if (nonce.HasValue)
      {
        using (writer.PushSequence(_context1)) // responseExtensions
        {
          using (writer.PushSequence()) // Extensions
          {
            using (writer.PushSequence()) // Extension
            {
              writer.WriteObjectIdentifier("1.3.6.1.5.5.7.48.1.2");
              writer.WriteOctetString(nonce.Value.Span);
            }
          }
        }
      }
    }

    return writer.Encode();
  }

  /// <summary>
  /// Good maps to [0] NULL and Revoked to [1]; every other status is written as unknown, [2] NULL.
  /// </summary>
  private static void WriteCertStatus(AsnWriter writer, OcspCertStatus status, DateTimeOffset? revokedAt)
  {
    switch (status)
    {
      case OcspCertStatus.Good:
        writer.WriteNull(_context0);
        break;
      case OcspCertStatus.Revoked:
        using (writer.PushSequence(_context1))
        {
          // A revoked status with no time falls back to the Unix epoch, so the field is never left
          // empty.
          writer.WriteGeneralizedTime(revokedAt ?? DateTimeOffset.UnixEpoch, omitFractionalSeconds: true);
        }

        break;
      default:
        writer.WriteNull(_context2);
        break;
    }
  }

  /// <summary>
  /// Assembles BasicOCSPResponse (the signed envelope). responseData is the
  /// DER encoding produced by BuildResponseData; the caller computes the
  /// signature over it and passes both. Certificates are emitted once, in order.
  /// </summary>
  public static byte[] AssembleBasicResponse(
    ReadOnlySpan<byte> responseData,
    string signatureAlgorithmOid,
    ReadOnlySpan<byte> signature,
    IReadOnlyList<byte[]> responderCertDers)
  {
    AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
    using (writer.PushSequence())
    {
      // responseData must be a complete DER element, because it is copied in as-is and the
      // signature has to cover these exact bytes.
      writer.WriteEncodedValue(responseData);
      EssAsn1.WriteAlgorithmIdentifier(writer, signatureAlgorithmOid);

      // BIT STRING, unused bits = 0.
      writer.WriteBitString(signature);

      // The [0] certs wrapper is always written, even when the list is empty.
      using (writer.PushSequence(_context0))
      using (writer.PushSequence())
      {
        foreach (byte[] der in responderCertDers)
        {
          // Each entry must be a full DER certificate, because it is inserted without checking.
          writer.WriteEncodedValue(der);
        }
      }
    }

    return writer.Encode();
  }
}
