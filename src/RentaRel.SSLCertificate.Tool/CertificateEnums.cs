namespace RentaRel.SSLCertificate.Tool
{
    public enum CertificateAction
    {
        NotSet,
        Verify,
        GetFriendlyName,
        ValidateSubject,
        ValidateAdcs,
        TrySelfSigned,
        ValidateWebSans

    }

    /// <summary>
    /// These numeric values are the process exit codes that scripts match on. Changing a value
    /// breaks those callers.
    /// </summary>
    public enum ExitCodes
    {
        Success = 0,
        NotFound = 1,
        InvalidArguments = 2,
        AccessDenied = 3,
        MultipleResults = 4,
        AlreadyExists = 5,
        InvalidPassword = 6,
        AdcsPingFailed = 7,
        // Validator found something concerning but didn't fail outright (e.g. ADCS
        // connects but with TLS verification disabled). Distinct from Success so
        // callers and scripts can branch on the lighter outcome.
        Warning = 10,

        UnknownError = 99
    }
}
