/*
 * Sealed integer value, constructed from an int or a string.
 */
using Briderix.Common;

namespace QuateTec.SimpleType
{
	public sealed class Integer : SimpleTaggedType
	{
		public Integer(string value) { }
		public Integer(int value) { }
	}
}
