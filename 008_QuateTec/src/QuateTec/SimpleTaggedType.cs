using Briderix.Common;

namespace QuateTec
{
	/// <summary>
	/// Abstract base of the scalar value types that Variable.Value accepts.
	/// </summary>
	public abstract class SimpleTaggedType : TaggedType
	{
		public SimpleTaggedType() { }
	}
}
