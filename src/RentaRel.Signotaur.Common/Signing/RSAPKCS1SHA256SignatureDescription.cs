using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RentaRel.Signotaur.Common.Signing;

/// <summary>
/// Signature description for RSA PKCS#1 v1.5 signatures with SHA-256, built on
/// <see cref="RSAPKCS1SignatureDescription"/> with "SHA256" as the hash algorithm name.
///
/// SignatureMethod URI: http://www.w3.org/2001/04/xmldsig-more#rsa-sha256
/// </summary>
public sealed class RSAPKCS1SHA256SignatureDescription : RSAPKCS1SignatureDescription
{
    /// <summary>
    /// The hash name given to the base and the algorithm from CreateDigest must both be SHA-256. A
    /// mismatch would digest with one algorithm and sign as another.
    /// </summary>
    public RSAPKCS1SHA256SignatureDescription()
        : base("SHA256") { }

    /// <summary>
    /// Returns a new <see cref="SHA256"/> instance as the digest algorithm.
    /// </summary>
    [RequiresUnreferencedCode("Matches base SignatureDescription.CreateDigest annotation.")]
    public override sealed HashAlgorithm CreateDigest() => SHA256.Create();
}
