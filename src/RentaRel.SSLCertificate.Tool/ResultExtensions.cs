using RentaRel.Signotaur.Common;

namespace RentaRel.SSLCertificate.Tool;

public static class ResultExtensions
{
    // Maps a Result to a process exit code: 0 on success, ErrorStatusCode when set,
    // otherwise UnknownError.
    public static ExitCodes GetExitCode(this Result r)
    {
        // Success is checked first, so a successful result maps to 0 whatever status code it
        // carries.
        if (r.IsSuccess)
            return ExitCodes.Success;
        if (r.ErrorStatusCode.HasValue)
            return (ExitCodes)r.ErrorStatusCode.Value;
        return ExitCodes.UnknownError;
    }

    // True when the result carries ExitCodes.Warning as its status code — a non-fatal
    // concern (e.g. ADCS connected, but with TLS verification disabled) that callers
    // should distinguish from a plain success and from a true failure.
    public static bool IsWarning(this Result r)
        => r.ErrorStatusCode == (int)ExitCodes.Warning;
}
