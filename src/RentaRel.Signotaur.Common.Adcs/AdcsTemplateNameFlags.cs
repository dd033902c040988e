namespace RentaRel.Signotaur.Common.Adcs;

// MS-CRTD CT_FLAG_* constants from a certificate template's msPKI-Certificate-Name-Flag.
// Lifting just the bits we need keeps the helper free of a full MS-CRTD model.
public static class AdcsTemplateNameFlags
{
    /// <summary>The template lets the applicant supply the subject DN.</summary>
    public const int CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT = 0x00000001;

    /// <summary>The template lets the applicant supply the subject-alt-name.</summary>
    public const int CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT_ALT_NAME = 0x00010000;

    /// <summary>The template requires the SAN to carry an rfc822Name email SAN.</summary>
    public const int CT_FLAG_SUBJECT_ALT_REQUIRE_EMAIL = 0x04000000;

    /// <summary>
    /// Reads <paramref name="nameFlag"/> and returns the three AD-CS SAN policy bits.
    /// Tuple field names intentionally match the corresponding
    /// <c>CT_FLAG_*</c> constants (minus the <c>CT_FLAG_</c> prefix) so call sites read
    /// <c>.ENROLLEE_SUPPLIES_SUBJECT</c> / <c>.ENROLLEE_SUPPLIES_SUBJECT_ALT_NAME</c> /
    /// <c>.SUBJECT_ALT_REQUIRE_EMAIL</c> directly. The upper-case naming is a deliberate
    /// match-the-AD-CS-spec exception to the usual C# PascalCase convention.
    /// </summary>
#pragma warning disable IDE1006 // Naming rule violation — mirrors AD-CS MS-CRTD CT_FLAG_* constant names verbatim.
    public static (bool ENROLLEE_SUPPLIES_SUBJECT, bool ENROLLEE_SUPPLIES_SUBJECT_ALT_NAME, bool SUBJECT_ALT_REQUIRE_EMAIL) Parse(int nameFlag)
#pragma warning restore IDE1006
    {
        // Each field is true when its bit is set; other bits are ignored. For example, 0x04010001
        // gives (true, true, true), and 0x00010000 gives (false, true, false).
        return (
            (nameFlag & CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT) != 0,
            (nameFlag & CT_FLAG_ENROLLEE_SUPPLIES_SUBJECT_ALT_NAME) != 0,
            (nameFlag & CT_FLAG_SUBJECT_ALT_REQUIRE_EMAIL) != 0);
    }
}
