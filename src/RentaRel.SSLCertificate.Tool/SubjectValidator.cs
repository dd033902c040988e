using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RentaRel.Signotaur.Common;

namespace RentaRel.SSLCertificate.Tool
{
    // Pure-local check: does the string parse as an X.500 distinguished name. Useful
    // as a pre-flight before generating or importing. Doesn't touch the network.
    public static class SubjectValidator
    {
        public static Result<string> Validate(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
                return Result<string>.Error("Subject is required.", statusCode: (int)ExitCodes.InvalidArguments);

            // Plain host names ("localhost", "*.example.com") have no attribute prefix,
            // so treat them as a common name.
            var dnString = subject.Contains('=') ? subject : $"CN={subject}";

            try
            {
                // Only parsing is tested here. The constructed name is discarded, and no attribute
                // types or values are checked further.
                _ = new X500DistinguishedName(dnString);
                return Result<string>.Success($"Subject '{subject}' is a valid distinguished name.");
            }
            // Malformed names surface as either CryptographicException or ArgumentException.
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            {
                return Result<string>.Error($"Subject '{subject}' is not a valid distinguished name: {ex.Message}",
                    statusCode: (int)ExitCodes.InvalidArguments);
            }
        }
    }
}
