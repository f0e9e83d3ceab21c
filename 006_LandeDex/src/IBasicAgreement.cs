/*
 * Agreement contract: Init with parameters, then compute a BigInteger from a peer key.
 */
using Org.BouncyCastle.Math;

internal interface IBasicAgreement
{
	void Init(dlxkc parameters);

	int GetFieldSize();

	BigInteger CalculateAgreement(dlxkc publicKey);
}
