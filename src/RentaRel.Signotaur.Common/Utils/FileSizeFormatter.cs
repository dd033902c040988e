/*
 * Turns a byte count into a readable size by dividing by 1024 per unit step, so 1536 gives "1.5
 * KB"; negative counts stay in bytes.
 */
namespace RentaRel.Signotaur.Common.Utils
{
    public static class FileSizeFormatter
    {
        public static string FormatFileSize(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            double size = bytes;
            int i = 0;
            while (size >= 1024 && i < suffixes.Length - 1)
            {
                size /= 1024;
                i++;
            }
            return $"{size:0.##} {suffixes[i]}";
        }
    }
}
