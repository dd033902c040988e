namespace RentaRel.Signotaur.Common;

/// <summary>
/// Named integer result codes as compile-time constants, usable in switch cases and attributes.
/// </summary>
public static class ServerResultCode
{
  public const int AccessDenied = 3;
  public const int InvalidArgument = 6;
  public const int AlreadyRotated = 63;
  public const int RateLimited = 86;
}
