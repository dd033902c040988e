/*
 * Checks that every character fits the IA5 range, code points 0 to 127.
 */
namespace RentaRel.Signotaur.Common.Asn1;

public static class Ia5String
{
  private const char _maxIa5 = (char) 127;

  public static bool IsValid ( string value )
  {
    foreach ( char c in value )
    {
      if ( c > _maxIa5 )
        return false;
    }

    return true;
  }
}
