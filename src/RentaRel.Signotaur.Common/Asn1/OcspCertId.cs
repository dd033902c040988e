/*
 * Bundles a hash algorithm OID, issuer name and key hashes, and serial bytes.
 */
namespace RentaRel.Signotaur.Common.Asn1;

public sealed record OcspCertId (
  string HashAlgorithmOid,
  byte [] IssuerNameHash,
  byte [] IssuerKeyHash,
  byte [] SerialNumber );
