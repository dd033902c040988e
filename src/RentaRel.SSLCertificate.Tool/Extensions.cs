/*
 * Adds an In test: true when a value equals any given value.
 */
namespace RentaRel.SSLCertificate.Tool;

public static class Extensions
{
  public static bool In<T>(this T value, params T[] values)
  {
    return values.Contains(value);
  }
}
