using System;
using System.Collections.Generic;

namespace RentaRel.Signotaur.Common.Asn1;

/// <summary>
/// Payload of the <c>id-aa-ets-archiveTimestampV3</c> signature time-stamp.
/// </summary>
/// <param name="EContentTypeDer">Full TLV of the encapsulated content's eContentType OID (typically id-ct-TSTInfo).</param>
/// <param name="CertificateElements">Each parsed-CMS certificate as its full DER TLV, order preserved.</param>
/// <param name="CrlElements">Each parsed-CMS CRL as its full DER TLV, order preserved.</param>
/// <param name="Signers">Per-signer fields covered by the archive timestamp.</param>
public sealed record CAdESArchiveSignedData(
    ReadOnlyMemory<byte> EContentTypeDer,
    IReadOnlyList<ReadOnlyMemory<byte>> CertificateElements,
    IReadOnlyList<ReadOnlyMemory<byte>> CrlElements,
    IReadOnlyList<CAdESArchiveSignerFields> Signers);

/// <summary>
/// Per-signer fields covered by the archive time-stamp.
/// </summary>
/// <param name="VersionDer">DER TLV of the SignerInfo version (INTEGER).</param>
/// <param name="SidDer">DER TLV of the sid: IssuerAndSerialNumber SEQUENCE, or context-tagged SubjectKeyIdentifier.</param>
/// <param name="DigestAlgorithmDer">DER TLV of the digestAlgorithm AlgorithmIdentifier.</param>
/// <param name="SignedAttributesDer">DER TLV of the signedAttrs SET (implicit [0] tag), or empty if absent.</param>
/// <param name="SignatureAlgorithmDer">DER TLV of the signatureAlgorithm AlgorithmIdentifier.</param>
/// <param name="SignatureDer">DER TLV of the signature OCTET STRING.</param>
/// <param name="UnsignedAttributes">DER TLVs of the SignerInfo unsignedAttrs values.</param>
public sealed record CAdESArchiveSignerFields(
    ReadOnlyMemory<byte> VersionDer,
    ReadOnlyMemory<byte> SidDer,
    ReadOnlyMemory<byte> DigestAlgorithmDer,
    ReadOnlyMemory<byte> SignedAttributesDer,
    ReadOnlyMemory<byte> SignatureAlgorithmDer,
    ReadOnlyMemory<byte> SignatureDer,
    IReadOnlyList<ReadOnlyMemory<byte>> UnsignedAttributes);
