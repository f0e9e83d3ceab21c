/*
 * Tagged type from which Variable, VariableCollection, SequenceOf and SetOf derive.
 */
using Briderix.Common;

namespace QuateTec
{
	public class Sequence : TaggedType
	{
		public Sequence() { }
	}
}
