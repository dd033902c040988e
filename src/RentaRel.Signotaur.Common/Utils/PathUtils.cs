using System.IO;

namespace RentaRel.Signotaur.Common.Utils;

/// <summary>
/// Path comparison helpers that normalise paths and compare them case-insensitively.
/// </summary>
public static class PathUtils
{
    /// <summary>
    /// True when <paramref name="path"/> and <paramref name="baseDirectory"/> refer to the same
    /// location, or <paramref name="path"/> lives underneath <paramref name="baseDirectory"/>.
    /// No filesystem access — string prefix check only, but on
    /// <see cref="Path.GetFullPath(string)"/>-normalised text rather than raw input, so trailing
    /// separators / <c>..</c> segments / mixed slashes cannot defeat the check.
    /// </summary>
    public static bool IsSameOrUnder(string? path, string? baseDirectory)
    {
        // Null or blank input is never inside anything.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(baseDirectory))
        {
            return false;
        }

        try
        {
            // Trimming makes "C:\a\" and "C:\a" compare equal.
            var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var baseFullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory));
            // A root ("/", "C:\") keeps its separator after trimming, so it gets no second one.
            var basePrefix = Path.EndsInDirectorySeparator(baseFullPath) ? baseFullPath : baseFullPath + Path.DirectorySeparatorChar;
            // The comparison ignores case even on case-sensitive file systems, so "/Data/x" counts
            // as under "/data". Relative inputs are resolved against the current directory first.
            return string.Equals(fullPath, baseFullPath, StringComparison.OrdinalIgnoreCase)
                   || fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // a path that can't even be normalised is never inside anything
            return false;
        }
    }
}
