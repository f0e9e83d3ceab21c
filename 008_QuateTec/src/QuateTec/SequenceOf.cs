/*
 * Sealed Sequence subtype, so no class can derive further.
 */
namespace QuateTec
{
	public sealed class SequenceOf : Sequence
	{
		public SequenceOf() { }
	}
}
