using System.Formats.Asn1;

namespace RentaRel.Signotaur.Common.Asn1;

/// <summary>
/// Minimal DER encoders for the two X.509 extensions that carry URLs into the certificate:
/// Authority Information Access (RFC 5280 §4.2.2.1) and CRL Distribution Points (RFC 5280 §4.2.1.13).
/// </summary>
public static class AccessLocationEncoding
{
  // A URI is [6] IA5String inside the GeneralName, i.e. an IMPLICIT tag (number 6, context-specific,
  // primitive) carrying the IA5String bytes — used both for AIA's accessLocation and for
  // DistributionPointName.fullName (RFC 5280 Appendix A.1).
  private static readonly Asn1Tag UriTag = new(TagClass.ContextSpecific, 6, isConstructed: false);

  // Context-specific tag [0], used for the DistributionPointName and its fullName choice.
  private static readonly Asn1Tag Context0 = new(TagClass.ContextSpecific, 0, isConstructed: false);

  /// <summary>
  /// Encodes an Authority Information Access extension value: a SEQUENCE of AccessDescriptions.
  /// OCSP URLs use access method <c>id-ad-ocsp</c> (1.3.6.1.5.5.7.48.1); CA-issuer URLs use
  /// <c>id-ad-caIssuers</c> (1.3.6.1.5.5.7.48.2) (RFC 5280 §4.2.2.1, RFC 6960 §4.2.2.1).
  /// </summary>
  /// <param name="ocspUrls">OCSP responder URLs — empty when revocation is to be checked against a CRL instead.</param>
  /// <param name="caIssuersUrls">CA-Issuers URLs (RFC 5280 §4.2.2.1).</param>
  public static byte[] EncodeAia(IReadOnlyList<string> ocspUrls, IReadOnlyList<string> caIssuersUrls)
  {
    // The OCSP descriptions are written before the CA-issuer ones. With both lists empty, the
    // result is an empty SEQUENCE.
    var writer = new AsnWriter(AsnEncodingRules.DER);
    using (writer.PushSequence())
    {
      foreach (var url in ocspUrls)
      {
        WriteAccessDescription(writer, "1.3.6.1.5.5.7.48.1", url);
      }
      foreach (var url in caIssuersUrls)
      {
        WriteAccessDescription(writer, "1.3.6.1.5.5.7.48.2", url);
      }
    }

    return writer.Encode();
  }

  /// <summary>
  /// Encodes a CRL Distribution Points extension value (RFC 5280 §4.2.1.13): one DistributionPoint,
  /// carrying a DistributionPointName of CHOICE #1 (fullName, GeneralNames = SEQUENCE OF GeneralName).
  /// </summary>
  /// <remarks>Callers should pass more than one URL only where the same CRL is reachable by each:
  /// the fields are <i>alternatives</i>, so listing something that serves a different CRL is
  /// wrong, not redundant.</remarks>
  public static byte[] EncodeCdp(IReadOnlyList<string> crlUrls)
  {
    var writer = new AsnWriter(AsnEncodingRules.DER);
    // Every URL goes into one DistributionPoint as alternative names; the URLs are never split
    // into separate points.
    using (writer.PushSequence())                         // CRLDistPointsSyntax ::= SEQUENCE OF DistributionPoint
    {
      using (writer.PushSequence())                       // DistributionPoint
      {
        // PushSequence with a [0] tag writes a constructed encoding, so the primitive flag in
        // Context0 has no effect here. Both nested levels carry tag [0].
        using (writer.PushSequence(Context0))             // [0] DistributionPointName
        {
          using (writer.PushSequence(Context0))           // [0] fullName → GeneralNames SEQUENCE
          {
            foreach (var url in crlUrls)
            {
              // The UriTag replaces the IA5String tag, which gives each URL the GeneralName
              // uniformResourceIdentifier [6] form.
              writer.WriteCharacterString(UniversalTagNumber.IA5String, url, UriTag);
            }
          }
        }
      }
    }

    return writer.Encode();
  }

  private static void WriteAccessDescription(AsnWriter writer, string accessMethodOid, string url)
  {
    // An AccessDescription is a SEQUENCE of the accessMethod OID followed by a GeneralName URI;
    // the using closes the sequence.
    using var desc = writer.PushSequence();
    writer.WriteObjectIdentifier(accessMethodOid);
    writer.WriteCharacterString(UniversalTagNumber.IA5String, url, UriTag);
  }
}
