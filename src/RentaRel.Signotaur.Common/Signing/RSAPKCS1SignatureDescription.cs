using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace RentaRel.Signotaur.Common.Signing;

/// <summary>
/// Signature description for RSA PKCS#1 v1.5 signatures with the hash algorithm named in the
/// constructor, kept as DigestAlgorithm. The formatter and deformatter it creates carry that hash
/// algorithm, so they can sign and verify a hash as soon as they are returned.
/// </summary>
public abstract class RSAPKCS1SignatureDescription : SignatureDescription
{
    protected RSAPKCS1SignatureDescription(string hashAlgorithm)
    {
        KeyAlgorithm = typeof(RSA).AssemblyQualifiedName;
        DigestAlgorithm = hashAlgorithm;
        FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).AssemblyQualifiedName;
        DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).AssemblyQualifiedName;
    }

    [RequiresUnreferencedCode("Matches base SignatureDescription.CreateFormatter annotation.")]
    public sealed override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
    {
        var formatter = new RSAPKCS1SignatureFormatter(key);
        formatter.SetHashAlgorithm(DigestAlgorithm!);
        return formatter;
    }

    [RequiresUnreferencedCode("Matches base SignatureDescription.CreateDeformatter annotation.")]
    public sealed override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
    {
        var deformatter = new RSAPKCS1SignatureDeformatter(key);
        deformatter.SetHashAlgorithm(DigestAlgorithm!);
        return deformatter;
    }
}
