/*
 * Carries one certificate ID's status and update times; NextUpdate may be null.
 */
namespace RentaRel.Signotaur.Common.Asn1;

public sealed record OcspSingleResponse(
  OcspCertId CertId,
  OcspCertStatus Status,
  DateTimeOffset ThisUpdate,
  DateTimeOffset? NextUpdate);
