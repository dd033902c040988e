namespace RentaRel.Signotaur.Common.Utils;

/// <summary>
/// Three file access policies, with CurrentUserOnly as zero and the default.
/// </summary>
public enum SecureFilePolicy
{
  CurrentUserOnly = 0,
  CurrentUserAndSystem = 1,
  CurrentUserSystemAndAdministrators = 2,
}
