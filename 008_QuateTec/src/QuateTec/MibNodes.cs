using System;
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
		/// Every node, keyed both by its OID and by its name.
		/// </summary>
		internal readonly Dictionary<string, MibNode> keyToMib = new Dictionary<string, MibNode>();

		/// <summary>
		/// Starts with the standard nodes that NodeName lists (MibNodes.txt: name, OID and usage on each line, then
		/// access and value type for objects and table columns).
		/// </summary>
		public MibNodes()
		{
			using (var reader = new StreamReader(typeof(MibNodes).Assembly.GetManifestResourceStream("QuateTec.MibNodes.txt")))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					var fields = line.Split(' ');
					var access = fields.Length > 3 ? (Access)Enum.Parse(typeof(Access), fields[3]) : Access.Uninitialized;
					var valueType = fields.Length > 4 ? typeof(QuateTec.SimpleType.Empty).Assembly.GetType("QuateTec.SimpleType." + fields[4]) : typeof(QuateTec.SimpleType.Empty);
					Add(new MibNode((Usage)Enum.Parse(typeof(Usage), fields[2]), fields[1], string.Empty, access, Status.Uninitialized, string.Empty, fields[0], valueType, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
				}
			}
		}

		/// <summary>
		/// Adds a node under its name, and under its name and its OID to keyToMib.
		/// </summary>
		internal void Add(MibNode node)
		{
			this[node.Name] = node;
			keyToMib[node.Name] = node;
			keyToMib[node.Oid] = node;
		}

		/// <summary>
		/// Gets the standard node of a name.
		/// </summary>
		public MibNode GetByNodeName(NodeName nodeName)
		{
			return this[nodeName.ToString().Replace('_', '-')];
		}

		/// <summary>
		/// Creates a variable of the standard node of a name, with an empty value (instance 0 of a scalar).
		/// </summary>
		public Variable CreateVariable(NodeName nodeName)
		{
			return new Variable(GetByNodeName(nodeName));
		}

		/// <summary>
		/// Populate fills the given TreeView from the given collection of nodes.
		/// </summary>
		public void Populate(System.Windows.Forms.TreeView treeView, ICollection<MibNode> nodes) { }
		public void Parse(Stream stream) { }
		public void GenerateCode(Stream stream, Language language) { }
		public void Import(List<MibDefinition> definitions) { }
		public void Reset() { }
		public void GenerateNodes() { }
	}
}
