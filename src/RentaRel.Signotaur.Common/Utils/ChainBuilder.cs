using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace RentaRel.Signotaur.Common.Utils;


public static class ChainBuilder
{
    public static X509Chain BuildChain(
        X509Certificate2 leaf,
        IEnumerable<X509Certificate2> extras,
        bool disableDownloads,
        X509RevocationMode revocationMode,
        X509VerificationFlags verificationFlags,
        out bool success)
    {
        var chain = new X509Chain
        {
            ChainPolicy =
            {
                RevocationMode = revocationMode,
                VerificationFlags = verificationFlags,
                DisableCertificateDownloads = disableDownloads
            }
        };

        // A leaf with the same thumbprint is left out of ExtraStore; the thumbprints are compared
        // ignoring case.
        if (extras != null)
        {
            foreach (var extra in extras)
            {
                // Avoid adding the leaf itself to ExtraStore
                if (!string.Equals(extra.Thumbprint, leaf.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    chain.ChainPolicy.ExtraStore.Add(extra);
                }
            }
        }

        // The caller owns the returned chain and must dispose it, whatever success is.
        success = chain.Build(leaf);
        return chain;
    }

    /// <summary>
    /// Prefer to return only true intermediates (exclude leaf and root).
    /// </summary>
    public static IEnumerable<X509Certificate2> IntermediatesOnly(X509Chain chain)
    {
        // Index 0 is always the leaf. A chain with only a leaf has no intermediates.
        if (chain.ChainElements.Count <= 1)
            yield break;

        int lastIndex = chain.ChainElements.Count - 1;
        var last = chain.ChainElements[lastIndex].Certificate;

        // A self-signed last element is treated as the root and left out. If the last element is
        // not self-signed, the chain is partial and it is kept.
        bool lastIsSelfSigned = string.Equals(last.Subject, last.Issuer, StringComparison.OrdinalIgnoreCase);
        int end = lastIsSelfSigned ? lastIndex : lastIndex + 1;

        for (int i = 1; i < end; i++)
            yield return chain.ChainElements[i].Certificate;
    }

    /// <summary>
    /// Builds a certificate chain for verification, excluding the root CA from revocation checking.
    /// This is the recommended approach for PKI systems where roots are externally stored (HSM, enterprise CA).
    /// </summary>
    /// <param name="certificate">The certificate to build a chain for.</param>
    /// <param name="revocationMode">Determines how revocation checks are performed.</param>
    /// <param name="allowUntrustedRoot">
    /// If <c>true</c>, root certificates do not need to be in the system trust store.
    /// This is recommended for SigningCertificates and KeyPairs, which typically use non-public roots.
    /// </param>
    /// <param name="verificationTime">
    /// Optional UTC date and time used for certificate validity checks.
    /// If not specified, the current system time is used.
    /// </param>
    /// <param name="urlRetrievalTimeout">
    /// Optional timeout duration for retrieving certificates or CRLs from URLs.
    /// </param>
    /// <returns>A tuple containing the built <see cref="X509Chain"/> and a boolean indicating success.</returns>
    public static (X509Chain chain, bool result) BuildVerificationChain(
        X509Certificate2 certificate,
        X509RevocationMode revocationMode,
        bool allowUntrustedRoot,
        DateTime? verificationTime = null,
        TimeSpan? urlRetrievalTimeout = null)
    {
        // Builds a fresh chain policy each time; no extra certificates are added, so intermediates
        // must be reachable from the stores or downloaded.
        var chain = new X509Chain
        {
            ChainPolicy =
            {
                RevocationMode = revocationMode,
                // Exclude root from revocation checking - roots are typically trust anchors, not revoked directly
                // This aligns with RFC 5280 and PKI best practices
                RevocationFlag = X509RevocationFlag.ExcludeRoot,
                VerificationFlags = allowUntrustedRoot 
                    ? X509VerificationFlags.AllowUnknownCertificateAuthority 
                    : X509VerificationFlags.NoFlag
            }
        };

        if (verificationTime.HasValue)
        {
            chain.ChainPolicy.VerificationTime = verificationTime.Value;
        }

        if (urlRetrievalTimeout.HasValue)
        {
            chain.ChainPolicy.UrlRetrievalTimeout = urlRetrievalTimeout.Value;
        }

        // The caller must dispose the chain. A false result still gives a chain with ChainStatus
        // filled in.
        bool result = chain.Build(certificate);
        return (chain, result);
    }

    /// <summary>
    /// Formats the chain status reasons from an X509Chain into a readable string.
    /// </summary>
    /// <param name="chain">The certificate chain to format status reasons from.</param>
    /// <returns>A formatted string containing all chain status information.</returns>
    public static string FormatChainStatusReasons(X509Chain chain)
    {
        return string.Join(Environment.NewLine,
            chain.ChainStatus.Select(s => $"- {s.Status}: {s.StatusInformation?.Trim()}"));
    }

    /// <summary>
    /// Merges additional certificates (such as intermediates) into a deduplicated list that excludes the leaf certificate.
    /// Useful for building a chain where the leaf and intermediates may come from different sources.
    /// </summary>
    /// <param name="leaf">The primary (leaf) certificate that identifies this signer, e.g. the SPC certificate from the SPC data.</param>
    /// <param name="sources">One or more additional certificate collections to merge (e.g. certs from PKCS7 or an external provider). Null entries are skipped.</param>
    /// <returns>A deduplicated list of all certs from the provided sources, without the leaf.</returns>
    public static List<X509Certificate2> Merge(
        X509Certificate2 leaf,
        params IEnumerable<X509Certificate2>[] sources)
    {
        // The leaf's thumbprint is seeded here, so the leaf never appears in the output. Later
        // duplicates are dropped and the first one seen is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { leaf.Thumbprint };
        var merged = new List<X509Certificate2>();

        foreach (var source in sources)
        {
            if (source == null) continue;
            foreach (var cert in source)
            {
                if (seen.Add(cert.Thumbprint))
                    merged.Add(cert);
            }
        }

        return merged;
    }
}
