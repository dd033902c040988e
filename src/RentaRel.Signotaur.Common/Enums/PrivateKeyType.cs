/*
 * Names private key kinds: four algorithms, plus None and Unknown.
 */
namespace RentaRel.Signotaur.Common.Enums
{
	public enum PrivateKeyType
	{
		/// <summary>
		/// None is 0, so an unset value reads as None.
		/// </summary>
		None,
		Unknown,
		RSA,
		DSA,
		ECDSA,
		ECDiffieHellman
	}
}
