/*
 * Builds CipherEngine-based specs from a name, and uses AlgorithmMode.NONE when no mode is given.
 */
using Org.BouncyCastle.Fips.Crypto;

internal class AlgorithmSpec : CipherEngine
{
	internal AlgorithmSpec(string hashAlgorithmName) : base(hashAlgorithmName, AlgorithmMode.NONE)
	{
	}

	internal AlgorithmSpec(string hashAlgorithmName, AlgorithmMode mode) : base(hashAlgorithmName, mode)
	{
	}

	/// <summary>
	/// Reuses the blockLengthName of threeBase, so the new spec differs only in its mode.
	/// </summary>
	internal AlgorithmSpec(AlgorithmSpec threeBase, AlgorithmMode newMode) : base(threeBase.blockLengthName, newMode)
	{
	}
}
