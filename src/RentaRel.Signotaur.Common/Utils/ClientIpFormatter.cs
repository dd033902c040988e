using System;
using System.Net;

namespace RentaRel.Signotaur.Common.Utils;

public static class ClientIpFormatter
{
    public static string? FormatClientIp(string? clientIp)
    {
        // Null or blank input comes back unchanged, not normalised.
        if (string.IsNullOrWhiteSpace(clientIp))
        {
            return clientIp;
        }

        // Text that does not parse is returned as it was given, untrimmed.
        if (!IPAddress.TryParse(clientIp.Trim(), out var ipAddress))
        {
            return clientIp;
        }

        if (ipAddress.IsIPv4MappedToIPv6)
        {
            return ipAddress.MapToIPv4().ToString();
        }

        return ipAddress.ToString();
    }
}
