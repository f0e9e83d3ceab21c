/*
 * Sequence built from an id, an id with a SimpleTaggedType value, or a MibNode with or without an
 * instance; it exposes Id and ValueName.
 */
using System.Drawing.Design;
using System.Security.Policy;
using System.Windows.Forms;

namespace QuateTec
{
	public class Variable : Sequence
	{
		public Variable(string id, SimpleTaggedType value) { }
		public Variable(string id) { }
		public Variable(MibNode node, string instance) { }
		public Variable(MibNode node) { }

		public virtual SimpleTaggedType Value { set { } }

		public string Id { get { return null; } }
		public string ValueName { get { return null; } }
	}
}
