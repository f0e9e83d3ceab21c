/*
 * Sealed Briderix.Common type with only a parameterless constructor.
 */
namespace Briderix.Common
{
	public sealed class X509ChainPolicy
	{
		public X509ChainPolicy() { }
	}
}
