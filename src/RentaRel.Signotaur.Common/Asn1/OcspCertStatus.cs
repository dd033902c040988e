/*
 * Per-certificate OCSP status; RevocationValidator keeps a response only when it is Good.
 */
namespace RentaRel.Signotaur.Common.Asn1;

public enum OcspCertStatus
{
  Good = 0,
  Revoked = 1,
  Unknown = 2,
}
