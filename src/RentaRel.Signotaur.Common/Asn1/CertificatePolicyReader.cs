using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace RentaRel.Signotaur.Common.Asn1;

/// <summary>
/// Reads the <c>certificatePolicies</c> extension (RFC 5280 §4.2.1.4) back out of a
/// certificate — the counterpart to <see cref="CertificatePolicyEncoding"/>.
/// </summary>
public static class CertificatePolicyReader
{
  /// <summary>
  /// The certificate's policies, each with the CPS URIs named by its cPSuri qualifiers,
  /// in the order they appear in the extension. Empty when the certificate carries no
  /// <c>certificatePolicies</c> extension, or when the extension cannot be parsed.
  /// </summary>
  public static IReadOnlyList<CertificatePolicyInformation> GetPolicies ( X509Certificate2 certificate )
  {
    foreach ( X509Extension extension in certificate.Extensions )
    {
      // Only the first certificatePolicies extension is parsed.
      if ( extension.Oid?.Value == "2.5.29.32" )
        return Parse ( extension.RawData );
    }

    return Array.Empty<CertificatePolicyInformation> ();
  }

  /// <summary>
  /// The DER of a <c>certificatePolicies</c> extension, split into its policies. Returns
  /// an empty list when the extension cannot be parsed.
  /// </summary>
  public static IReadOnlyList<CertificatePolicyInformation> Parse ( byte[] rawExtension )
  {
    List<CertificatePolicyInformation> policies = new ();

    try
    {
      AsnReader reader = new AsnReader ( rawExtension, AsnEncodingRules.DER );
      AsnReader sequence = reader.ReadSequence ();
      // Any malformed entry discards the entire result, not just that policy, so a partial list is
      // never returned.
      while ( sequence.HasData )
      {
        AsnReader policyInformation = sequence.ReadSequence ();
        string policyOid = policyInformation.ReadObjectIdentifier ();
        policies.Add ( new CertificatePolicyInformation ( policyOid, ReadCpsUris ( policyInformation ) ) );
      }
    }
    catch ( AsnContentException )
    {
      // Unparseable extension — report nothing rather than guess.
      return Array.Empty<CertificatePolicyInformation> ();
    }

    return policies;
  }

  private static IReadOnlyList<string> ReadCpsUris ( AsnReader policyInformation )
  {
    // The policyQualifiers sequence is optional, so its absence means the policy has no CPS URIs.
    if ( !policyInformation.HasData )
      return Array.Empty<string> ();

    List<string> cpsUris = new ();
    AsnReader qualifiers = policyInformation.ReadSequence ();
    while ( qualifiers.HasData )
    {
      AsnReader qualifier = qualifiers.ReadSequence ();
      // Qualifiers of other types, such as a user notice, and a cPSuri with no value are skipped;
      // reading each qualifier through its own sub-reader keeps the loop aligned.
      if ( qualifier.ReadObjectIdentifier () == "1.3.6.1.5.5.7.2.1" && qualifier.HasData )
        cpsUris.Add ( qualifier.ReadCharacterString ( UniversalTagNumber.IA5String ) );
    }

    return cpsUris;
  }
}
