/*
 * Abstract root of Sequence and SimpleTaggedType.
 */
using Briderix.Common;

namespace QuateTec
{
	public abstract class TaggedType
	{
		public TaggedType() { }
	}
}
