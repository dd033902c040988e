/*
 * Pairs a responder identifier's bytes with a flag marking the by-key form.
 */
namespace RentaRel.Signotaur.Common.Asn1;

public sealed record OcspResponderId(byte[] NameOrKey, bool ByKey);
