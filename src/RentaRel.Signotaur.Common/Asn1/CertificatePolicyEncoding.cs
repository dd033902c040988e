using System.Formats.Asn1;

namespace RentaRel.Signotaur.Common.Asn1;

/// <summary>
/// Encodes the <c>certificatePolicies</c> extension (RFC 5280 §4.2.1.4), asserting policy OIDs
/// and the CP/CPS documents that anchor them.
/// </summary>
public static class CertificatePolicyEncoding
{
  /// <summary>
  /// The DER of a certificate-policies extension asserting each of
  /// <paramref name="policyOids"/>. When <paramref name="cpsUris"/> is non-empty, each
  /// policy carries a cPSuri <c>PolicyQualifierInfo</c> entry for each of those URIs
  /// (a qualifier may be repeated across policies).
  /// </summary>
  public static byte[] Encode ( IReadOnlyList<string> policyOids, IReadOnlyList<string> cpsUris )
  {
    // Checked before any writing so that no partial encoding is produced.
    if ( policyOids.Count == 0 )
      // A certificatePolicies extension with an empty sequence is malformed and is rejected
      // by verifiers — callers must omit the extension instead.
      throw new ArgumentException ( "At least one policy OID is required; omit the extension instead of encoding an empty certificatePolicies.", nameof ( policyOids ) );

    // Every URI is validated before encoding begins, so one bad URI rejects the whole call.
    foreach ( string uri in cpsUris )
    {
      // cPSuri is an IA5String; hostnames and paths are ASCII in practice, but an accented
      // character or a smart/typographic dash (U+2010 pasted from a wiki) would otherwise be
      // encoded as its UTF-8 bytes rather than the single IA5 byte a verifier expects. Refuse
      // here so the problem surfaces at sign time instead of as an invisible broken anchor.
      if ( !Ia5String.IsValid ( uri ) )
        throw new ArgumentException (
          $"The CPS URI '{uri}' contains a character that is not plain ASCII. A cPSuri is encoded as an IA5String, so it cannot be stored in a certificate " +
          "— correct the CP/CPS document URL.",
          nameof ( cpsUris ) );
    }

    AsnWriter writer = new AsnWriter ( AsnEncodingRules.DER );
    using ( writer.PushSequence () )
    {
      foreach ( string policyOid in policyOids )
      {
        using ( writer.PushSequence () )
        {
          writer.WriteObjectIdentifier ( policyOid );

          // Policy qualifiers are optional, so a policy without CPS URIs is encoded as the bare
          // OID sequence.
          if ( cpsUris.Count == 0 )
            continue;

          using ( writer.PushSequence () )
          {
            // Every policy receives the same full list of URIs; with two policies and three URIs,
            // six qualifiers are written.
            foreach ( string cpsUri in cpsUris )
              WriteCpsQualifier ( writer, cpsUri );
          }
        }
      }
    }

    return writer.Encode ();
  }

  private static void WriteCpsQualifier ( AsnWriter writer, string uri )
  {
    using ( writer.PushSequence () )
    {
      writer.WriteObjectIdentifier ( "1.3.6.1.5.5.7.2.1" ); // id-qt-cps
      writer.WriteCharacterString ( UniversalTagNumber.IA5String, uri );
    }
  }
}
