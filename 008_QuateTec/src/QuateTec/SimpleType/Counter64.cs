/*
 * Sealed 64-bit counter value, constructed from a ulong or a string.
 */
using Briderix.Common;

namespace QuateTec.SimpleType
{
	public sealed class Counter64 : SimpleTaggedType
	{
		public Counter64(ulong value) { }
		public Counter64(string value) { }
	}
}
