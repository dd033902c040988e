namespace RentaRel.Signotaur.Common.Logging;

/// <summary>
/// Console theme modes; General is zero and so the default value.
/// </summary>
public enum ConsoleThemeMode
{
  General = 0,
  Dark = 1,
  Light = 2,
  None = 3,
}
