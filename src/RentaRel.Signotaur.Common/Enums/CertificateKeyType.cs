/*
 * Key algorithm categories a certificate may carry; None and Unknown are separate values.
 */
namespace RentaRel.Signotaur.Common.Enums;

public enum CertificateKeyType
{
  None = 0,
  Unknown = 1,
  RSA = 2,
  DSA = 3,
  ECDSA = 4,
  ECDiffieHellman = 5,
}
