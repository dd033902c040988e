using System.Security.Cryptography.X509Certificates;
using RentaRel.Signotaur.Common;
using RentaRel.Signotaur.Common.Utils;

namespace RentaRel.SSLCertificate.Tool
{
    // Probe: builds a throw-away self-signed cert in memory and exports a PFX of it.
    // Nothing is added to any cert store. The point is to answer "will the self-signed
    // generator accept this subject" without committing to a name.
    public static class SelfSignedProbe
    {
        /// <summary>
        /// Returns InvalidArguments for name problems and UnknownError for generation or export
        /// failures. Neither outcome touches a certificate store.
        /// </summary>
        public static Result<string> Probe(string subjectName, string friendlyName, string password)
        {
            if (string.IsNullOrWhiteSpace(subjectName))
                return Result<string>.Error("Subject is required.", statusCode: (int)ExitCodes.InvalidArguments);

            // Check the subject's DNS labels before generating, so a name that breaks
            // the hostname rules (label too long, double dot, leading/trailing dot)
            // is rejected up front.
            var dnsError = ValidateDnsName(subjectName);
            if (dnsError != null)
                return Result<string>.Error($"Subject '{subjectName}' is not a valid certificate common name: {dnsError}",
                    statusCode: (int)ExitCodes.InvalidArguments);

            try
            {
                // The certificate is valid for 1 year and uses a 2048-bit key. The default friendly
                // name is built from the subject when none is given.
                using var cert = SelfSignedServerCertificateBuilder.Generate(
                    subjectName,
                    string.IsNullOrEmpty(friendlyName) ? $"Signotaur Web Certificate: {subjectName}" : friendlyName,
                    1,
                    SelfSignedServerCertificateBuilder.DefaultKeySize);

                // An empty password is treated as no password, so the exported PFX is unprotected
                // in that case.
                var bytes = cert.Export(X509ContentType.Pfx, string.IsNullOrEmpty(password) ? null : password);
                // The export is done only to prove that the key can be exported on this machine.
                // The bytes are discarded.
                if (bytes.Length == 0)
                    return Result<string>.Error("Self-signed certificate export produced an empty PFX.",
                        statusCode: (int)ExitCodes.UnknownError);

                return Result<string>.Success($"Self-signed certificate for '{subjectName}' can be generated on this machine.");
            }
            catch (ArgumentException ex)
            {
                return Result<string>.Error($"Subject '{subjectName}' is not valid: {ex.Message}",
                    statusCode: (int)ExitCodes.InvalidArguments);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                return Result<string>.Error($"Cryptographic failure: {ex.Message}",
                    statusCode: (int)ExitCodes.UnknownError);
            }
            catch (Exception ex)
            {
                return Result<string>.Error($"Self-signed probe failed: {ex.Message}",
                    statusCode: (int)ExitCodes.UnknownError);
            }
        }

        // Mirrors the per-label DNS rules from RFC 1035 §2.3 / RFC 5280 §7.2:
        // individual labels up to 63 characters and the full name up to 253.
        // Returns null when the name is fine, otherwise a short reason string for
        // the caller to format into its own error message.
        private static string? ValidateDnsName(string name)
        {
            // Checks run from cheapest to most specific. For example, "a..b" is reported by the
            // double-dot check before the label loop ever sees its empty label.
            if (name.Length > 253)
                return $"the total length is {name.Length} characters but certificates only allow up to 253.";

            if (name.StartsWith('.'))
                return "it cannot start with a dot.";

            if (name.EndsWith('.'))
                return "it cannot end with a dot.";

            if (name.Contains(".."))
                return "it cannot contain two dots in a row (empty label).";

            foreach (var label in name.Split('.'))
            {
                // Once the dot checks above have passed, this can no longer trigger.
                if (label.Length == 0)
                    return "it contains an empty label (check for double dots).";

                if (label.Length > 63)
                    return $"the label '{label}' is {label.Length} characters long but each section between dots must be 63 or fewer.";
            }

            return null;
        }
    }
}
