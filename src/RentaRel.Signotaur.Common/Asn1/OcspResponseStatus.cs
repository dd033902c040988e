namespace RentaRel.Signotaur.Common.Asn1;

/// <summary>
/// OCSPResponseStatus of RFC 6960 §4.2.1; value 4 is not used.
/// </summary>
public enum OcspResponseStatus
{
  Successful = 0,
  MalformedRequest = 1,
  InternalError = 2,
  TryLater = 3,
  SigRequired = 5,
  Unauthorized = 6,
}
