/*
 * Sealed marker value, the object-level counterpart of NoSuchInstance.
 */
using Briderix.Common;

namespace QuateTec.SimpleType
{
	public sealed class NoSuchObject : SimpleTaggedType
	{
		public NoSuchObject() { }
	}
}
