using System.Diagnostics;
using System.IO;

namespace RentaRel.Signotaur.Common.Utils;

public class VersionUtils
{
    /// <summary>
    /// Marker that separates the version from the source hash in a product
    /// (informational) version.
    /// </summary>
    public const string SourceHashPrefix = "+sourcehash.SHA256:";

    /// <summary>
    /// Returns the version of a file and the source hash it was built from.
    /// The part of the product version before <see cref="SourceHashPrefix"/> is
    /// preferred over the file version; the hash is the text after the prefix.
    /// </summary>
    public static (string Version, string Hash) GetVersionInfo(string filePath)
    {
        // When the file exists, these fall back to "Version not available" for the version and an
        // empty hash.
        var version = string.Empty;
        var hash = string.Empty;
        if (File.Exists(filePath))
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(filePath);
            if (!string.IsNullOrWhiteSpace(versionInfo.FileVersion))
            {
                // The file version is only a fallback; a non-blank product version before the hash
                // prefix overrides it.
                version = versionInfo.FileVersion;
            }

            (string prerelease, string sourceHash) split = SplitInformationalVersion(versionInfo.ProductVersion ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(split.prerelease))
            {
                version = split.prerelease;
            }

            hash = split.sourceHash;

            if (string.IsNullOrWhiteSpace(version))
            {
                version = "Version not available";
            }
        }
        else
        {
            // For a missing file, Version holds this message and Hash is empty, so callers cannot
            // tell a version from an error by type.
            version = $"File does not exist";
        }

        return (version, hash);
    }

    private static (string prerelease, string sourceHash) SplitInformationalVersion(string informationalVersion)
    {
        if (string.IsNullOrWhiteSpace(informationalVersion))
        {
            return (string.Empty, string.Empty);
        }

        string prerelease;
        var sourceHash = string.Empty;
        // Only the first occurrence of the prefix counts. Example:
        // "1.2.3-beta+sourcehash.SHA256:abc" splits into "1.2.3-beta" and "abc".
        var sourceHashIndex = informationalVersion.IndexOf(SourceHashPrefix);
        if (sourceHashIndex > -1)
        {
            var hashStart = sourceHashIndex + SourceHashPrefix.Length;
            // A prefix at the very end of the string leaves the hash empty.
            if (hashStart < informationalVersion.Length)
            {
                sourceHash = informationalVersion[hashStart..].Trim();
            }

            prerelease = informationalVersion[..sourceHashIndex].Trim();
        }
        else
        {
            // Without the prefix the whole value is kept, untrimmed, including any other "+"
            // metadata.
            prerelease = informationalVersion;
        }

        return (prerelease, sourceHash);
    }
}
