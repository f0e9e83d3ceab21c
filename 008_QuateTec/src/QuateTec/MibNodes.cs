using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Windows.Forms;

namespace QuateTec
{
	/// <summary>
	/// MibNodes is a dictionary of MibNode values keyed by string, with methods that load MIB
	/// definitions and fill a TreeView.
	/// </summary>
	public class MibNodes : Dictionary<string, MibNode>
	{
		/// <summary>
		/// Populate fills the given TreeView from the given collection of nodes.
		/// </summary>
		public void Populate(System.Windows.Forms.TreeView treeView, ICollection<MibNode> nodes) { }
		public void Parse(Stream stream) { }
		public void Import(List<MibDefinition> definitions) { }
		public void Reset() { }
		public void GenerateNodes() { }
	}
}
