namespace RentaRel.Signotaur.Common.Utils;

using System.Security.Cryptography;

/// <summary>
/// Shared helpers for hashing raw byte content with a chosen algorithm and for
/// mapping between <see cref="HashAlgorithmName"/> and the ASN.1 hash-algorithm OIDs.
/// </summary>
public static class HashUtils
{
    /// <summary>
    /// Any algorithm other than SHA1, SHA384 or SHA512, including MD5 and a default value, is
    /// hashed with SHA-256.
    /// </summary>
    public static byte[] ComputeHash(HashAlgorithmName algorithm, ReadOnlySpan<byte> data)
    {
        if (algorithm == HashAlgorithmName.SHA1)
        {
            return SHA1.HashData(data);
        }

        if (algorithm == HashAlgorithmName.SHA384)
        {
            return SHA384.HashData(data);
        }

        if (algorithm == HashAlgorithmName.SHA512)
        {
            return SHA512.HashData(data);
        }

        return SHA256.HashData(data);
    }

    /// <summary>
    /// This uses the same SHA-256 fallback as ComputeHash, so FromOid(ToOid(x)) round-trips for the
    /// four supported algorithms.
    /// </summary>
    public static string ToOid(this HashAlgorithmName algorithm)
    {
        if (algorithm == HashAlgorithmName.SHA1)
        {
            return "1.3.14.3.2.26";
        }

        if (algorithm == HashAlgorithmName.SHA384)
        {
            return "2.16.840.1.101.3.4.2.2";
        }

        if (algorithm == HashAlgorithmName.SHA512)
        {
            return "2.16.840.1.101.3.4.2.3";
        }

        return "2.16.840.1.101.3.4.2.1";
    }

    /// <summary>
    /// Resolves the algorithm for an OID, returning SHA-256 for any OID it
    /// does not explicitly recognise (the default).
    /// </summary>
    public static HashAlgorithmName FromOid(string? oid)
    {
        return oid switch
        {
            "1.3.14.3.2.26" => HashAlgorithmName.SHA1,
            "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
            "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
            _ => HashAlgorithmName.SHA256
        };
    }

    /// <summary>
    /// Resolves the algorithm for an OID, reporting whether the OID was recognised.
    /// Useful for strict callers that must distinguish an unknown OID from the
    /// SHA-256 default.
    /// </summary>
    public static bool TryFromOid(string? oid, out HashAlgorithmName algorithm)
    {
        switch (oid)
        {
            case "1.3.14.3.2.26":
                algorithm = HashAlgorithmName.SHA1;
                return true;
            case "2.16.840.1.101.3.4.2.1":
                algorithm = HashAlgorithmName.SHA256;
                return true;
            case "2.16.840.1.101.3.4.2.2":
                algorithm = HashAlgorithmName.SHA384;
                return true;
            case "2.16.840.1.101.3.4.2.3":
                algorithm = HashAlgorithmName.SHA512;
                return true;
            default:
                // The default HashAlgorithmName has a null Name, so it does not compare equal to
                // any real algorithm.
                algorithm = default;
                return false;
        }
    }
}
