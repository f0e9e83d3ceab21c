/*
 * Forwards a name, and optionally an AlgorithmMode, to the CryptoModeException base constructors
 * and adds no fields of its own.
 */
using Org.BouncyCastle.Fips.Crypto;

internal class NamedAlgorithm : CryptoModeException
{
	internal NamedAlgorithm(string messageDigestAlgorithmName) : base(messageDigestAlgorithmName)
	{
	}

	internal NamedAlgorithm(string messageDigestAlgorithmName, AlgorithmMode mode) : base(messageDigestAlgorithmName, mode)
	{
	}
}
