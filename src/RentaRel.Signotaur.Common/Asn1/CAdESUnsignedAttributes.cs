using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RentaRel.Signotaur.Common.Utils;

namespace RentaRel.Signotaur.Common.Asn1;

/// <summary>
/// Encoders for the CAdES unsigned attributes that carry validation data: certificate-values,
/// revocation-values, complete-certificate-references and complete-revocation-references.
/// Certificates, CRLs and OCSP responses are embedded as DER passthroughs.
/// </summary>
public static class CAdESUnsignedAttributes
{
	/// <summary>Builds certificate-values (id-aa-ets-certValues): the DER CA certificates verbatim.</summary>
	public static AsnEncodedData BuildCertificateValues(IReadOnlyList<X509Certificate2> caCertificates)
	{
		var writer = new AsnWriter(AsnEncodingRules.DER);
		using (writer.PushSequence())
		{
			foreach (var caCertificate in caCertificates)
			{
				// RawData is written as an already-encoded value, so each certificate must be a
				// single complete DER element.
				writer.WriteEncodedValue(caCertificate.RawData);
			}
		}

		return new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.23"), writer.Encode());
	}

	/// <summary>
	/// Builds revocation-values (id-aa-ets-revocationValues): zero or more DER CertificateLists under
	/// [0] crlVals and zero or more BasicOCSPResponses under [1] ocspVals, verbatim.
	/// </summary>
	public static AsnEncodedData BuildRevocationValues(IReadOnlyList<byte[]> crls, IReadOnlyList<byte[]> ocspResponses)
	{
		var crlTag = new Asn1Tag(TagClass.ContextSpecific, 0);
		var ocspTag = new Asn1Tag(TagClass.ContextSpecific, 1);

		var writer = new AsnWriter(AsnEncodingRules.DER);
		using (writer.PushSequence())
		{
			// An empty list omits its choice entirely, so with no CRLs and no OCSP responses the
			// result is an empty sequence.
			if (crls.Count > 0)
			{
				// The [0] and [1] tags are written as explicit wrappers around a SEQUENCE OF, so
				// each list is nested twice.
				using (writer.PushSequence(crlTag))
				using (writer.PushSequence())
				{
					foreach (var crl in crls)
					{
						// Each CRL and OCSP response must already be one complete DER element. It
						// is inserted without being parsed.
						writer.WriteEncodedValue(crl);
					}
				}
			}

			if (ocspResponses.Count > 0)
			{
				using (writer.PushSequence(ocspTag))
				using (writer.PushSequence())
				{
					foreach (var ocsp in ocspResponses)
					{
						writer.WriteEncodedValue(ocsp);
					}
				}
			}
		}

		return new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.24"), writer.Encode());
	}

	/// <summary>
	/// Builds complete-certificate-references (id-aa-ets-certificateRefs): per CA certificate, the
	/// certificate digest under <paramref name="referenceDigest"/> followed by its issuer serial.
	/// </summary>
	public static AsnEncodedData BuildCompleteCertificateReferences(IReadOnlyList<X509Certificate2> caCertificates, HashAlgorithmName referenceDigest)
	{
		var digestOid = referenceDigest.ToOid();
		var writer = new AsnWriter(AsnEncodingRules.DER);
		using (writer.PushSequence())
		{
			foreach (var caCertificate in caCertificates)
			{
				using (writer.PushSequence())
				{
					// The digest covers the whole certificate DER. The algorithm OID written next
					// must match the algorithm used here, so both come from referenceDigest.
					var digest = HashUtils.ComputeHash(referenceDigest, caCertificate.RawData);
					EssAsn1.WriteOtherHashAlgAndValue(writer, digestOid, digest);
					EssAsn1.WriteIssuerSerial(writer, caCertificate);
				}
			}
		}

		return new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.21"), writer.Encode());
	}

	/// <summary>
	/// Builds complete-revocation-references (id-aa-ets-revocationRefs): under [0] a reference per CRL
	/// holding the digest of the DER CertificateList, and under [1] a reference per OCSP response
	/// holding the responder identity, the producedAt time and the digest of the response. All
	/// digests use <paramref name="referenceDigest"/>.
	/// </summary>
	public static AsnEncodedData BuildCompleteRevocationReferences(IReadOnlyList<byte[]> crls, IReadOnlyList<byte[]> ocspResponses, HashAlgorithmName referenceDigest)
	{
		var digestOid = referenceDigest.ToOid();
		var crlTag = new Asn1Tag(TagClass.ContextSpecific, 0);
		var ocspTag = new Asn1Tag(TagClass.ContextSpecific, 1);

		var writer = new AsnWriter(AsnEncodingRules.DER);
		// The outer sequence is the attribute value list, and the inner one is the single entry
		// that holds the references.
		using (writer.PushSequence())
		using (writer.PushSequence())
		{
			if (crls.Count > 0)
			{
				// The [0] and [1] entries are wrapped three deep: the tag wrapper, the list, and
				// one more sequence around the list. Each CRL then gets its own reference sequence
				// holding only the digest.
				using (writer.PushSequence(crlTag))
				using (writer.PushSequence())
				using (writer.PushSequence())
				{
					foreach (var crl in crls)
					{
						using (writer.PushSequence())
						{
							EssAsn1.WriteOtherHashAlgAndValue(writer, digestOid, HashUtils.ComputeHash(referenceDigest, crl));
						}
					}
				}
			}

			if (ocspResponses.Count > 0)
			{
				using (writer.PushSequence(ocspTag))
				using (writer.PushSequence())
				using (writer.PushSequence())
				{
					foreach (var ocsp in ocspResponses)
					{
						// The responder identity and producedAt are parsed from the response
						// itself. A response that cannot be parsed stops the whole attribute from
						// being built.
						var (responderIdentity, producedAt) = OcspEncoding.ParseOcspIdentity(ocsp);
						using (writer.PushSequence())
						{
							using (writer.PushSequence())
							{
								// The responder identity is copied as already-encoded DER, so its
								// choice tag is kept as received.
								writer.WriteEncodedValue(responderIdentity.Span);
								writer.WriteGeneralizedTime(producedAt);
							}

							// The digest covers the complete OCSP response bytes as supplied to
							// this method.
							EssAsn1.WriteOtherHashAlgAndValue(writer, digestOid, HashUtils.ComputeHash(referenceDigest, ocsp));
						}
					}
				}
			}
		}

		return new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.22"), writer.Encode());
	}
}
