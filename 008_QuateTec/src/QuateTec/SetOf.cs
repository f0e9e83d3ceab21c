/*
 * Sealed Sequence subtype, alongside SequenceOf.
 */
namespace QuateTec
{
	public sealed class SetOf : Sequence
	{
		public SetOf() { }
	}
}
