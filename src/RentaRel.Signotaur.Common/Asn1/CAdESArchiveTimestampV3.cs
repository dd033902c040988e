using System.Formats.Asn1;
using System.Security.Cryptography;
using RentaRel.Signotaur.Common.Utils;

namespace RentaRel.Signotaur.Common.Asn1;

/// <summary>
/// Reading and rebuilding of an RFC 5652 SignedData for the CAdES archive-timestamp-v3: the hash
/// index over certificates, revocation elements and unsigned attributes, the message-imprint input
/// for the time-stamp request, and the rebuild that embeds the time-stamp token as an
/// archive-timestamp-v3 unsigned attribute on the targeted SignerInfo.
/// </summary>
public static class CAdESArchiveTimestampV3
{
	// [0] context-specific tag.
	private static readonly Asn1Tag Context0 = new(TagClass.ContextSpecific, 0);

	// [1] context-specific tag.
	private static readonly Asn1Tag Context1 = new(TagClass.ContextSpecific, 1);

	/// <summary>
	/// Reads the encapsulated content type, certificate and revocation elements, and signers out of a
	/// CMS ContentInfo, retaining the element encodings verbatim for imprint computation.
	/// </summary>
	public static CAdESArchiveSignedData Read(byte[] cmsContentInfo)
	{
		var info = new AsnReader(cmsContentInfo, AsnEncodingRules.DER);
		var outer = info.ReadSequence();
		outer.ReadObjectIdentifier(); // id-signedData
		var inner = outer.ReadSequence(Context0).ReadSequence();
		inner.ReadEncodedValue(); // version
		inner.ReadEncodedValue(); // DigestAlgorithmIdentifiers SET
		// Only the first element of encapContentInfo is read. The eContent is not needed here,
		// because the content enters the imprint through the separately supplied digest.
		var eContentType = inner.ReadSequence().ReadEncodedValue(); // encapContentInfo carries the eContentType DER.

		var certificates = new List<ReadOnlyMemory<byte>>();
		// Certificates and CRLs are optional. If they are absent, the lists stay empty and the
		// hash index holds empty groups for them.
		if (inner.HasData && inner.PeekTag().HasSameClassAndValue(Context0))
		{
			var set = inner.ReadSetOf(Context0);
			while (set.HasData)
			{
				certificates.Add(set.ReadEncodedValue());
			}
		}

		var crls = new List<ReadOnlyMemory<byte>>();
		if (inner.HasData && inner.PeekTag().HasSameClassAndValue(Context1))
		{
			var set = inner.ReadSetOf(Context1);
			while (set.HasData)
			{
				crls.Add(set.ReadEncodedValue());
			}
		}

		var signers = new List<CAdESArchiveSignerFields>();
		// The signer set follows the optional [0] and [1] sets. A SignedData with no signers
		// yields an empty list rather than an error.
		var signerSet = inner.ReadSetOf();
		while (signerSet.HasData)
		{
			signers.Add(ReadSignerInfo(signerSet.ReadSequence()));
		}

		return new CAdESArchiveSignedData(eContentType, certificates, crls, signers);
	}

	/// <summary>
	/// Every field is kept as raw DER, including tag and length. The signed attributes therefore
	/// keep their [0] tag, and that tagged form is what enters the imprint.
	/// </summary>
	private static CAdESArchiveSignerFields ReadSignerInfo(AsnReader signerInfo)
	{
		var version = signerInfo.ReadEncodedValue();
		var sid = signerInfo.ReadEncodedValue();
		var digestAlgorithm = signerInfo.ReadEncodedValue();

		// The message imprint covers the signed attributes, so a SignerInfo without them cannot be
		// archive-time-stamped.
		if (!signerInfo.HasData || !signerInfo.PeekTag().HasSameClassAndValue(Context0))
		{
			throw new CryptographicException("CAdES SignerInfo has no signedAttrs; it cannot be archive-time-stamped.");
		}

		var signedAttributes = signerInfo.ReadEncodedValue();
		var signatureAlgorithm = signerInfo.ReadEncodedValue();
		var signature = signerInfo.ReadEncodedValue();

		var unsignedAttributes = new List<ReadOnlyMemory<byte>>();
		// Without unsigned attributes, the list stays empty and contributes no digests to the hash
		// index.
		if (signerInfo.HasData && signerInfo.PeekTag().HasSameClassAndValue(Context1))
		{
			var attributes = signerInfo.ReadSetOf(Context1);
			while (attributes.HasData)
			{
				unsignedAttributes.Add(attributes.ReadEncodedValue());
			}
		}

		return new CAdESArchiveSignerFields(version, sid, digestAlgorithm, signedAttributes, signatureAlgorithm, signature, unsignedAttributes);
	}

	/// <summary>
	/// Builds the hash index: the hash algorithm identifier, then the digests of each certificate
	/// element, each revocation element, and each unsigned-attribute value (hashed over attrType DER
	/// followed by attrValue DER). All digests use <paramref name="hashAlgorithm"/>.
	/// </summary>
	public static byte[] BuildHashIndex(
		IReadOnlyList<ReadOnlyMemory<byte>> certificateElements,
		IReadOnlyList<ReadOnlyMemory<byte>> crlElements,
		IReadOnlyList<ReadOnlyMemory<byte>> unsignedAttributes,
		HashAlgorithmName hashAlgorithm)
	{
		var writer = new AsnWriter(AsnEncodingRules.DER);
		// All four groups are always present, even when a group is empty. Each element's full DER,
		// including its tag, is hashed.
		using (writer.PushSequence())
		{
			using (writer.PushSequence())
			{
				// Only the OID is written, with no parameters field, so the algorithm identifier
				// is an OID-only sequence.
				writer.WriteObjectIdentifier(hashAlgorithm.ToOid());
			}

			using (writer.PushSequence())
			{
				foreach (var element in certificateElements)
				{
					writer.WriteOctetString(HashUtils.ComputeHash(hashAlgorithm, element.Span));
				}
			}

			using (writer.PushSequence())
			{
				foreach (var element in crlElements)
				{
					writer.WriteOctetString(HashUtils.ComputeHash(hashAlgorithm, element.Span));
				}
			}

			using (writer.PushSequence())
			{
				foreach (var attribute in unsignedAttributes)
				{
					// A single attribute with several values contributes one digest per value. For
					// example, an attribute with two values adds two octet strings to this group.
					foreach (var imprint in AttributeValueImprints(attribute))
					{
						writer.WriteOctetString(HashUtils.ComputeHash(hashAlgorithm, imprint));
					}
				}
			}
		}

		return writer.Encode();
	}

	/// <summary>
	/// Returns the attrType DER followed by the attrValue DER for each value of an attribute.
	/// </summary>
	private static IEnumerable<byte[]> AttributeValueImprints(ReadOnlyMemory<byte> attribute)
	{
		var attributeReader = new AsnReader(attribute, AsnEncodingRules.DER);
		var pair = attributeReader.ReadSequence();
		var attrTypeDer = pair.ReadEncodedValue();
		// Each imprint is attrType DER directly followed by one attrValue DER. For a 12-byte type
		// and a 300-byte value, that is 312 bytes.
		var values = pair.ReadSetOf();
		var imprints = new List<byte[]>();
		while (values.HasData)
		{
			var attrValueDer = values.ReadEncodedValue();
			var imprint = new byte[attrTypeDer.Length + attrValueDer.Length];
			attrTypeDer.Span.CopyTo(imprint);
			attrValueDer.Span.CopyTo(imprint.AsSpan(attrTypeDer.Length));
			imprints.Add(imprint);
		}

		return imprints;
	}

	/// <summary>
	/// Builds the input hashed for the archive time-stamp request: the eContentType DER, the content
	/// digest, the signer's fields in SignerInfo order, then the hash index value DER.
	/// </summary>
	public static byte[] BuildMessageImprintInput(
		ReadOnlyMemory<byte> eContentTypeDer,
		ReadOnlyMemory<byte> contentDigest,
		CAdESArchiveSignerFields signer,
		ReadOnlyMemory<byte> hashIndexValueDer)
	{
		// The order is fixed and the parts are joined with no separators or lengths. Any
		// reordering, or adding a field, changes the imprint and breaks the match with the
		// time-stamp.
		var parts = new[]
		{
			eContentTypeDer, contentDigest, signer.VersionDer, signer.SidDer, signer.DigestAlgorithmDer,
			signer.SignedAttributesDer, signer.SignatureAlgorithmDer, signer.SignatureDer, hashIndexValueDer,
		};

		var length = 0;
		foreach (var part in parts)
		{
			length += part.Length;
		}

		var bytes = new byte[length];
		var offset = 0;
		foreach (var part in parts)
		{
			part.Span.CopyTo(bytes.AsSpan(offset));
			offset += part.Length;
		}

		return bytes;
	}

	/// <summary>
	/// Rebuilds the CMS ContentInfo with <paramref name="archiveTimestampTokenDer"/> embedded as an
	/// archive-timestamp-v3 unsigned attribute on the SignerInfo whose
	/// SignerIdentifier DER equals <paramref name="signerSidDer"/>; every other SignerInfo, field,
	/// and element is re-emitted verbatim.
	/// </summary>
	public static byte[] AddArchiveTimestamp(byte[] cmsContentInfo, ReadOnlyMemory<byte> signerSidDer, byte[] archiveTimestampTokenDer)
	{
		var info = new AsnReader(cmsContentInfo, AsnEncodingRules.DER);
		var outer = info.ReadSequence();
		var contentType = outer.ReadObjectIdentifier(); // id-signedData
		var inner = outer.ReadSequence(Context0).ReadSequence();
		var version = inner.ReadEncodedValue();
		var digestAlgorithms = inner.ReadEncodedValue();
		var encapContentInfo = inner.ReadEncodedValue();
		// The certificate and revocation sets are kept as whole encoded values with their [0]/[1]
		// tags, so they are re-emitted byte for byte. The imprint computed by Read therefore still
		// matches the rebuilt structure.
		var certificates = inner.HasData && inner.PeekTag().HasSameClassAndValue(Context0) ? inner.ReadEncodedValue() : (ReadOnlyMemory<byte>?)null;
		var crls = inner.HasData && inner.PeekTag().HasSameClassAndValue(Context1) ? inner.ReadEncodedValue() : (ReadOnlyMemory<byte>?)null;
		var signerInfos = new List<ReadOnlyMemory<byte>>();
		var signerSet = inner.ReadSetOf();
		while (signerSet.HasData)
		{
			signerInfos.Add(signerSet.ReadEncodedValue());
		}

		// The attribute is built once and reused for every matching signer.
		var archiveAttribute = BuildArchiveTimestampAttribute(archiveTimestampTokenDer);

		var writer = new AsnWriter(AsnEncodingRules.DER);
		using (writer.PushSequence())
		{
			writer.WriteObjectIdentifier(contentType);
			// The [0] explicit wrapper around SignedData is rebuilt, and its length is recomputed
			// to cover the enlarged SignerInfo.
			using (writer.PushSequence(Context0))
			using (writer.PushSequence())
			{
				writer.WriteEncodedValue(version.Span);
				writer.WriteEncodedValue(digestAlgorithms.Span);
				writer.WriteEncodedValue(encapContentInfo.Span);
				if (certificates.HasValue)
				{
					writer.WriteEncodedValue(certificates.Value.Span);
				}

				if (crls.HasValue)
				{
					writer.WriteEncodedValue(crls.Value.Span);
				}

				using (writer.PushSetOf())
				{
					foreach (var signerInfo in signerInfos)
					{
						WriteSignerInfo(writer, signerInfo, signerSidDer.Span, archiveAttribute);
					}
				}
			}
		}

		return writer.Encode();
	}

	private static void WriteSignerInfo(AsnWriter writer, ReadOnlyMemory<byte> signerInfo, ReadOnlySpan<byte> targetSidDer, byte[] archiveTimestampAttribute)
	{
		var reader = new AsnReader(signerInfo, AsnEncodingRules.DER);
		var sequence = reader.ReadSequence();
		var version = sequence.ReadEncodedValue();
		var sid = sequence.ReadEncodedValue();

		// Only the SignerInfo whose SignerIdentifier DER matches byte for byte is rebuilt. Any
		// other signer, or a target with a differently encoded but equivalent sid, is copied
		// unchanged, and then no time-stamp is added anywhere.
		if (!sid.Span.SequenceEqual(targetSidDer))
		{
			writer.WriteEncodedValue(signerInfo.Span);
			return;
		}

		var digestAlgorithm = sequence.ReadEncodedValue();
		// Unlike Read, the target signer is not required to have signed attributes here. When they
		// are absent, the field is simply omitted on output.
		ReadOnlyMemory<byte>? signedAttributes = null;
		if (sequence.HasData && sequence.PeekTag().HasSameClassAndValue(Context0))
		{
			signedAttributes = sequence.ReadEncodedValue();
		}

		var signatureAlgorithm = sequence.ReadEncodedValue();
		var signature = sequence.ReadEncodedValue();
		var unsignedAttributes = new List<ReadOnlyMemory<byte>>();
		if (sequence.HasData && sequence.PeekTag().HasSameClassAndValue(Context1))
		{
			var attributes = sequence.ReadSetOf(Context1);
			while (attributes.HasData)
			{
				unsignedAttributes.Add(attributes.ReadEncodedValue());
			}
		}

		using (writer.PushSequence())
		{
			writer.WriteEncodedValue(version.Span);
			writer.WriteEncodedValue(sid.Span);
			writer.WriteEncodedValue(digestAlgorithm.Span);
			if (signedAttributes.HasValue)
			{
				writer.WriteEncodedValue(signedAttributes.Value.Span);
			}

			writer.WriteEncodedValue(signatureAlgorithm.Span);
			writer.WriteEncodedValue(signature.Span);
			// This [1] set is always emitted, even when the signer had no unsigned attributes
			// before, because it must hold the new time-stamp.
			using (writer.PushSetOf(Context1))
			{
				foreach (var attribute in unsignedAttributes)
				{
					writer.WriteEncodedValue(attribute.Span);
				}

				// The new attribute is written after the existing unsigned attributes. The writer
				// sorts SET OF contents under DER, so its final position follows byte order rather
				// than insertion order.
				writer.WriteEncodedValue(archiveTimestampAttribute);
			}
		}
	}

	private static byte[] BuildArchiveTimestampAttribute(byte[] archiveTimestampTokenDer)
	{
		var writer = new AsnWriter(AsnEncodingRules.DER);
		using (writer.PushSequence())
		{
			writer.WriteObjectIdentifier("0.4.0.1733.2.4");
			using (writer.PushSetOf())
			{
				writer.WriteEncodedValue(archiveTimestampTokenDer);
			}
		}

		return writer.Encode();
	}
}
