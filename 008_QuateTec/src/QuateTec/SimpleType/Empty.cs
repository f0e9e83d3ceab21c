/*
 * Sealed value type that MibNodes assigns to nodes holding no value.
 */
namespace QuateTec.SimpleType
{
	public sealed class Empty : SimpleTaggedType
	{
		public Empty() { }
	}
}
