namespace RentaRel.Signotaur.Common.Asn1;

/// <summary>
/// One entry of a parsed <c>certificatePolicies</c> extension (RFC 5280 §4.2.1.4):
/// a policy OID and the CPS URIs carried by its cPSuri qualifiers.
/// </summary>
public sealed record CertificatePolicyInformation (
  string PolicyOid,
  IReadOnlyList<string> CpsUris );
