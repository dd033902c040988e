/*
 * Treats byte arrays as in-memory ZIP archives. It opens them for reading, copies entry contents
 * into new arrays, and adds entries with optimal compression to archives the caller opened for
 * writing and must dispose.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;

namespace RentaRel.Signotaur.Common.Utils;
public static class ZipUtils
{
    /// <summary>
/// Opens a byte array as a ZIP archive; returns false (without throwing)
/// if the bytes aren't a valid ZIP.
/// </summary>
public static bool TryOpenRead(byte[] bytes, [NotNullWhen(true)] out ZipArchive? archive)
        {
            // Only InvalidDataException, raised for bytes that are not a ZIP, becomes false. Other
            // exceptions, such as null bytes, still propagate.
            try
            {
                archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
                return true;
            }
            catch (InvalidDataException)
            {
                archive = null;
                return false;
            }
        }

        public static byte[] ReadEntry(ZipArchive zip, string entryName)
        {
            var entry = zip.GetEntry(entryName);
            // A missing entry gives null rather than an exception, so callers must check the
            // result.
            return entry != null ? ReadEntryBytes(entry) : null;
        }

        public static byte[] ReadEntryBytes(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static void WriteEntry(ZipArchive zip, string entryName, byte[] bytes)
        {
            var entry = zip.CreateEntry(entryName, CompressionLevel.Optimal);
            using (var stream = entry.Open())
            {
                // Disposing this stream at the end of the using block completes the entry's data.
                stream.Write(bytes, 0, bytes.Length);
            }
        }
    }
