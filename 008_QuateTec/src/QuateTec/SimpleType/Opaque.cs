/*
 * Value built from raw bytes or a string; MibNodes maps Opaque syntax here.
 */
using Briderix.Common;

namespace QuateTec.SimpleType
{
	public class Opaque : SimpleTaggedType
	{
		public Opaque(byte[] value) { }
		public Opaque(string value) { }
	}
}
