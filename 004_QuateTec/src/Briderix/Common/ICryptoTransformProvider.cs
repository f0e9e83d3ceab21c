/*
 * Lets a type supply an ICryptoTransform chosen by the encrypt flag.
 */
using System.Security.Cryptography;

namespace Briderix.Common
{
	internal interface ICryptoTransformProvider
	{
		ICryptoTransform GetCryptoTransform(bool encrypt);
	}
}
