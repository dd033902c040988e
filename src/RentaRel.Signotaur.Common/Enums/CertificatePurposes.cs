/*
 * Bit flags for certificate purposes, so several combine in one value; None is zero.
 */
namespace RentaRel.Signotaur.Common.Enums;

[Flags]
public enum CertificatePurposes
{
  None = 0,
  CodeSigning = 1,
  ServerAuthentication = 2,
  ClientAuthentication = 4,
  EmailProtection = 8,
  TimeStamping = 16,
  DocumentSigning = 32,
  AnyPurpose = 64,
  UnknownPurpose = 128,
}
