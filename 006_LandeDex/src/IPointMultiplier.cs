/*
 * Multiplies a dlxhp point by a BigInteger scalar k.
 */
using Org.BouncyCastle.Math;

internal interface IPointMultiplier
{
	dlxhp Multiply(dlxhp point, BigInteger k);
}
