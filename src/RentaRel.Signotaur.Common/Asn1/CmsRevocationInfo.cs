/*
 * Reads a DER ContentInfo wrapping SignedData and either rebuilds it with extra revocation values
 * or reports whether any are present. Both methods step through the SignedData fields in fixed
 * order: version, digest algorithms, encapsulated content, optional [0] certificates, then an
 * optional [1] revocation set. This lets the [1] set be found by position. EmbedRevocation copies
 * every other field unchanged as raw encoded bytes. Malformed input surfaces as an exception from
 * the reader rather than as a false or unchanged result.
 */
using System.Formats.Asn1;
using System.Numerics;

namespace RentaRel.Signotaur.Common.Asn1;

public static class CmsRevocationInfo
{
  private static readonly Asn1Tag Context0 = new Asn1Tag ( TagClass.ContextSpecific, 0 );
  private static readonly Asn1Tag Context1 = new Asn1Tag ( TagClass.ContextSpecific, 1 );

  /// <summary>
  /// Returns a copy of the CMS content info with the supplied CRLs and OCSP responses (DER-encoded
  /// revocation values) added to its revocation values.
  /// </summary>
  public static byte[] EmbedRevocation ( byte[] cmsContentInfo, IReadOnlyList<byte[]> crls, IReadOnlyList<byte[]> ocspResponses )
  {
    // With nothing to add, the input array itself is returned, so callers get the same buffer
    // rather than a fresh one.
    if ( crls.Count == 0 && ocspResponses.Count == 0 )
      return cmsContentInfo;

    AsnReader contentInfoReader = new AsnReader ( cmsContentInfo, AsnEncodingRules.DER );
    AsnReader contentInfo = contentInfoReader.ReadSequence ();
    string contentType = contentInfo.ReadObjectIdentifier ();
    // The explicit [0] content wrapper is opened to reach the inner SignedData sequence.
    AsnReader signedData = contentInfo.ReadSequence ( Context0 ).ReadSequence ();

    BigInteger version = signedData.ReadInteger ();
    ReadOnlyMemory<byte> digestAlgorithms = signedData.ReadEncodedValue ();
    ReadOnlyMemory<byte> encapContentInfo = signedData.ReadEncodedValue ();

    ReadOnlyMemory<byte>? certificates = null;
    if ( signedData.HasData && signedData.PeekTag ().HasSameClassAndValue ( Context0 ) )
      certificates = signedData.ReadEncodedValue ();

    // Existing entries are kept as raw bytes and written back, so earlier revocation data survives
    // alongside the new values.
    List<ReadOnlyMemory<byte>> existingRevocationValues = new ();
    if ( signedData.HasData && signedData.PeekTag ().HasSameClassAndValue ( Context1 ) )
    {
      AsnReader revocationSet = signedData.ReadSetOf ( Context1 );
      while ( revocationSet.HasData )
        existingRevocationValues.Add ( revocationSet.ReadEncodedValue () );
    }

    ReadOnlyMemory<byte> signerInfos = signedData.ReadEncodedValue ();

    // CMS sets SignedData version 5 when other-format revocation entries are present, which the
    // [1]-wrapped OCSP entries below are. With CRLs only, the original version is kept, so for
    // example 1 stays 1.
    BigInteger newVersion = ocspResponses.Count > 0 ? 5 : version;

    AsnWriter writer = new AsnWriter ( AsnEncodingRules.DER );
    using ( writer.PushSequence () )
    {
      writer.WriteObjectIdentifier ( contentType );

      using ( writer.PushSequence ( Context0 ) )
      using ( writer.PushSequence () )
      {
        writer.WriteInteger ( newVersion );
        writer.WriteEncodedValue ( digestAlgorithms.Span );
        writer.WriteEncodedValue ( encapContentInfo.Span );
        if ( certificates != null )
          writer.WriteEncodedValue ( certificates.Value.Span );

        // Under DER the writer sorts SET OF elements when encoding, so the final order of
        // existing, CRL and OCSP entries may differ from the write order.
        using ( writer.PushSetOf ( Context1 ) )
        {
          foreach ( ReadOnlyMemory<byte> existing in existingRevocationValues )
            writer.WriteEncodedValue ( existing.Span );
          // Each CRL must be one complete DER value, since it is written as-is.
          foreach ( byte [] crl in crls )
            writer.WriteEncodedValue ( crl );
          foreach ( byte [] ocspResponse in ocspResponses )
          {
            // Each OCSP response is wrapped as a [1] sequence of a format OID plus the response,
            // which must itself be one complete encoded value.
            using ( writer.PushSequence ( Context1 ) )
            {
              writer.WriteObjectIdentifier ( "1.3.6.1.5.5.7.16.2" );
              writer.WriteEncodedValue ( ocspResponse );
            }
          }
        }

        writer.WriteEncodedValue ( signerInfos.Span );
      }
    }

    return writer.Encode ();
  }

  /// <summary>
  /// Returns true only when a [1] revocation set exists and holds at least one entry. An empty set
  /// counts as none.
  /// </summary>
  public static bool HasRevocationInfo ( byte [] cmsContentInfo )
  {
    AsnReader contentInfoReader = new AsnReader ( cmsContentInfo, AsnEncodingRules.DER );
    AsnReader contentInfo = contentInfoReader.ReadSequence ();
    contentInfo.ReadObjectIdentifier ();
    AsnReader signedData = contentInfo.ReadSequence ( Context0 ).ReadSequence ();

    signedData.ReadInteger ();                   // version
    signedData.ReadEncodedValue ();              // digestAlgorithms
    signedData.ReadEncodedValue ();              // encapContentInfo
    if ( signedData.HasData && signedData.PeekTag ().HasSameClassAndValue ( Context0 ) )
      signedData.ReadEncodedValue ();            // certificates
    if ( !signedData.HasData || !signedData.PeekTag ().HasSameClassAndValue ( Context1 ) )
      return false;
    AsnReader revocationSet = signedData.ReadSetOf ( Context1 );
    return revocationSet.HasData;
  }
}
