namespace RentaRel.Signotaur.Common.Utils
{
    public static class FileSizeFormatter
    {
        /// <summary>
        /// Uses 1024 steps; for example 1536 becomes "1.5 KB". Negative values stay in bytes.
        /// </summary>
        public static string FormatFileSize(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            double dblBytes = bytes;
            int i = 0;
            // Stops at EB, which is enough for long.MaxValue.
            while (dblBytes >= 1024 && i < suffix.Length - 1)
            {
                dblBytes /= 1024;
                i++;
            }
            return $"{dblBytes:0.##} {suffix[i]}";
        }
    }
}
