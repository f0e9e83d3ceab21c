/*
 * Sealed marker value with only a parameterless constructor.
 */
using Briderix.Common;

namespace QuateTec.SimpleType
{
	public sealed class NoSuchInstance : SimpleTaggedType
	{
		public NoSuchInstance() { }
	}
}
