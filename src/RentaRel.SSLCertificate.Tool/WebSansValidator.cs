using System.Net;
using RentaRel.Signotaur.Common;

namespace RentaRel.SSLCertificate.Tool
{
    // Validates a comma-separated SAN list. Each entry must be either a DNS hostname
    // (leading "*." wildcard allowed) or an IP address. Whitespace around commas is
    // trimmed and empty entries are dropped. Hostnames are checked with System.Uri,
    // IP addresses with System.Net.IPAddress.
    public static class WebSansValidator
    {
        public static Result<string> Validate(string sansCsv)
        {
            if (string.IsNullOrWhiteSpace(sansCsv))
                return Result<string>.Error("SAN list is empty.", statusCode: (int)ExitCodes.InvalidArguments);

            // With TrimEntries, whitespace-only entries become empty and are then dropped. So " ,
            // ," yields zero entries and reaches the next check.
            var entries = sansCsv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (entries.Length == 0)
                return Result<string>.Error("SAN list contains no entries after trimming.",
                    statusCode: (int)ExitCodes.InvalidArguments);

            // All bad entries are collected instead of stopping at the first, so a single run
            // reports every problem.
            var bad = new List<string>();
            foreach (var entry in entries)
            {
                if (!IsValidDns(entry) && !IsValidIp(entry))
                    bad.Add(entry);
            }

            if (bad.Count > 0)
                return Result<string>.Error(
                    $"Invalid SAN {(bad.Count == 1 ? "entry" : "entries")}: {string.Join(", ", bad)}. " +
                    "Each entry must be a DNS hostname or IP address (wildcard '*.' permitted on the leftmost DNS label).",
                    statusCode: (int)ExitCodes.InvalidArguments);

            return Result<string>.Success($"All {entries.Length} SAN {(entries.Length == 1 ? "entry is" : "entries are")} valid.");
        }

        private static bool IsValidDns(string value)
        {
            // Allow a single leading "*." wildcard (RFC 6125). The rest must pass
            // System.Uri's hostname parser, which requires DNS-style labels.
            var candidate = value.StartsWith("*.", StringComparison.Ordinal) ? value.Substring(2) : value;
            // A bare "*." becomes empty after stripping and is rejected.
            if (string.IsNullOrEmpty(candidate))
                return false;

            return Uri.CheckHostName(candidate) == UriHostNameType.Dns;
        }

        /// <summary>
        /// Both IPv4 and IPv6 text forms are accepted here.
        /// </summary>
        private static bool IsValidIp(string value) => IPAddress.TryParse(value, out _);
    }
}
