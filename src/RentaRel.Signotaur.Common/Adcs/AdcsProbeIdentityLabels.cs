/*
 * Carries caller-supplied phrases for the integrated identity and for how to enable untrusted
 * certificates, letting probe messages be worded per host.
 */
using System;

namespace RentaRel.Signotaur.Common.Adcs;

public sealed record AdcsProbeIdentityLabels
{
  public required string IntegratedAuth { get; init; }
  public required string IntegratedAuthSentenceStart { get; init; }
  /// <summary>
  /// Lowercases only the first character, e.g. "The service account" becomes "the service account",
  /// and an empty start yields an empty string.
  /// </summary>
  public string IntegratedAuthMidSentence() => IntegratedAuthSentenceStart.Length == 0
    ? string.Empty
    : char.ToLowerInvariant(IntegratedAuthSentenceStart[0]) + IntegratedAuthSentenceStart[1..];
  public required string AllowUntrustedHowToEnable { get; init; }
}
