/*
 * Hash algorithm choices; Unset is zero and so the default value.
 */
namespace RentaRel.Signotaur.Common.Enums;

public enum HashAlgorithm
{
  Unset = 0,
  SHA1 = 1,
  SHA256 = 2,
  SHA384 = 3,
  SHA512 = 4,
}
