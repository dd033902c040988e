/*
 * Holds one shared string constant, a prefix for server version mismatch notes.
 */
namespace RentaRel.Signotaur.Common
{
  public class CommonConstants
  {
    public const string VersionMismatchPrefix = "Note that server version is";
  }
}
