using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RentaRel.Signotaur.Common.Asn1;

public static class OcspCertIdExtensions
{
  /// <summary>
  /// The CertID IssuerKeyHash: SHA-1 over the issuer's subjectPublicKey bit-string value (RFC 6960
  /// §4.1.1). Protocol-mandated, not a general-purpose SHA-1.
  /// </summary>
  public static byte [] OcspCertIdKeyHash ( this X509Certificate2 issuer )
  {
    // Hashes only the subjectPublicKey value, not the whole SubjectPublicKeyInfo with its
    // algorithm identifier, so the result matches the issuer key hash an OCSP responder computes.
    return SHA1.HashData ( issuer.PublicKey.EncodedKeyValue.RawData );
  }

  /// <summary>
  /// The CertID IssuerNameHash: SHA-1 over the issuer's DER-encoded subject Name (RFC 6960
  /// §4.1.1). Protocol-mandated, not a general-purpose SHA-1.
  /// </summary>
  public static byte [] OcspCertIdNameHash ( this X509Certificate2 issuer )
  {
    // Hashes the issuer's subject name, which is the issuer name of the certificates it signed.
    return SHA1.HashData ( issuer.SubjectName.RawData );
  }
}
