/*
 * MIB definition entry constructed from a name, an OID string and a description.
 */
using System.Drawing.Design;
using QuateTec.SimpleType;
using QuateTec.Trap;

namespace QuateTec
{
	public class MibDefinition
	{
		public MibDefinition(string name, string oid, string description) { }
	}
}
