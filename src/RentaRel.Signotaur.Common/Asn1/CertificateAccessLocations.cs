/*
 * Pulls HTTP and HTTPS URLs out of two certificate extensions: access-information entries filtered
 * by a caller-chosen access method OID, and distribution-point entries. Each public method finds
 * its extension through FindExtension, walks the DER with AsnReader, and keeps only URI-form names
 * that IsHttpUri accepts. Results keep their encoded order, duplicates included. A missing
 * extension gives an empty list, and a malformed one stops parsing at the fault, returning
 * whatever was collected before it.
 */
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace RentaRel.Signotaur.Common.Asn1;

public static class CertificateAccessLocations
{
  /// <summary>
  /// The [6] context tag marks the URI choice of a GeneralName, whose text is read as an IA5String.
  /// </summary>
  private static readonly Asn1Tag UriTag = new Asn1Tag ( TagClass.ContextSpecific, 6 );
  private static readonly Asn1Tag Context0 = new Asn1Tag ( TagClass.ContextSpecific, 0 );

  public static IReadOnlyList<string> GetOcspUrls ( X509Certificate2 certificate )
  {
    return GetAiaUrls ( certificate, "1.3.6.1.5.5.7.48.1" );
  }

  public static IReadOnlyList<string> GetCaIssuerUrls ( X509Certificate2 certificate )
  {
    return GetAiaUrls ( certificate, "1.3.6.1.5.5.7.48.2" );
  }

  /// <summary>
  /// Each entry is a sequence of a method OID then a location. An entry whose location is not
  /// URI-tagged is passed over unread, which is harmless because the outer loop moves on by whole
  /// sequences.
  /// </summary>
  private static IReadOnlyList<string> GetAiaUrls ( X509Certificate2 certificate, string accessMethodOid )
  {
    List<string> results = new ();

    X509Extension? extension = FindExtension ( certificate, "1.3.6.1.5.5.7.1.1" );
    if ( extension == null )
      return results;

    try
    {
      AsnReader reader = new AsnReader ( extension.RawData, AsnEncodingRules.DER );
      AsnReader sequence = reader.ReadSequence ();
      while ( sequence.HasData )
      {
        AsnReader description = sequence.ReadSequence ();
        string method = description.ReadObjectIdentifier ();
        if ( description.HasData && description.PeekTag ().HasSameClassAndValue ( UriTag ) )
        {
          string uri = description.ReadCharacterString ( UniversalTagNumber.IA5String, UriTag );
          // The OID is matched by exact string, so only entries for the requested method with an
          // http or https URI are kept.
          if ( method == accessMethodOid && IsHttpUri ( uri ) )
            results.Add ( uri );
        }
      }
    }
    catch ( AsnContentException )
    {
      // Unparseable extension — nothing to retrieve.
    }

    return results;
  }

  /// <summary>
  /// Only points that begin with a [0] distributionPoint whose own content starts with a [0]
  /// full-name list contribute URLs. Points carrying just reasons or an issuer add nothing.
  /// </summary>
  public static IReadOnlyList<string> GetCrlUrls ( X509Certificate2 certificate )
  {
    List<string> results = new ();

    X509Extension? extension = FindExtension ( certificate, "2.5.29.31" );
    if ( extension == null )
      return results;

    try
    {
      AsnReader reader = new AsnReader ( extension.RawData, AsnEncodingRules.DER );
      AsnReader points = reader.ReadSequence ();
      while ( points.HasData )
      {
        AsnReader point = points.ReadSequence ();
        // Each DistributionPoint field carries a context tag: [0] distributionPoint,
        // [1] reasons, [2] cRLIssuer.
        if ( point.HasData && point.PeekTag ().HasSameClassAndValue ( Context0 ) )
        {
          // The [0] wrapper is read as a constructed value so its content can be peeked for the
          // inner [0] full-name choice.
          AsnReader distributionPoint = point.ReadSequence ( Context0 );
          if ( distributionPoint.HasData && distributionPoint.PeekTag ().HasSameClassAndValue ( Context0 ) )
          {
            AsnReader fullName = distributionPoint.ReadSequence ( Context0 );
            while ( fullName.HasData )
            {
              if ( fullName.PeekTag ().HasSameClassAndValue ( UriTag ) )
              {
                string uri = fullName.ReadCharacterString ( UniversalTagNumber.IA5String, UriTag );
                if ( IsHttpUri ( uri ) )
                  results.Add ( uri );
              }
              else
              {
                fullName.ReadEncodedValue (); // skip other GeneralName forms
              }
            }
          }
        }
      }
    }
    catch ( AsnContentException )
    {
      // Unparseable extension — nothing to retrieve.
    }

    return results;
  }

  /// <summary>
  /// Returns the first extension whose OID string matches exactly, or null, which both callers turn
  /// into an empty list.
  /// </summary>
  private static X509Extension? FindExtension ( X509Certificate2 certificate, string oid )
  {
    foreach ( X509Extension extension in certificate.Extensions )
    {
      if ( extension.Oid?.Value == oid )
        return extension;
    }
    return null;
  }

  private static bool IsHttpUri ( string uri ) =>
    uri.StartsWith ( "http://", StringComparison.OrdinalIgnoreCase ) ||
    uri.StartsWith ( "https://", StringComparison.OrdinalIgnoreCase );
}
