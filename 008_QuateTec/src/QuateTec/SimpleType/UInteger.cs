/*
 * MibNodes maps UInteger32 here; built from long or string, Value returns 0.
 */
using Briderix.Common;

namespace QuateTec.SimpleType
{
	public class UInteger : SimpleTaggedType
	{
		public UInteger(long value) { }
		public UInteger(string value) { }

		public long Value { get { return 0; } }
	}
}
