using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Text;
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
		/// The parsed modules by name; their definitions stay here until their OIDs can be resolved.
		/// </summary>
		private readonly Dictionary<string, Module> modules = new Dictionary<string, Module>();

		/// <summary>
		/// The parsed textual conventions (and SEQUENCE types) by name.
		/// </summary>
		private readonly Dictionary<string, TextualConvention> textualConventions = new Dictionary<string, TextualConvention>();

		/// <summary>
		/// The names (module.name) whose definitions Resolve is following.
		/// </summary>
		private readonly HashSet<string> resolving = new HashSet<string>();

		/// <summary>
		/// Populate fills the given TreeView from the given collection of nodes.
		/// </summary>
		public void Populate(System.Windows.Forms.TreeView treeView, ICollection<MibNode> nodes)
		{
			List<MibNode> sorted = SortByOid(nodes);
			treeView.BeginUpdate();
			treeView.Nodes.Clear();
			// Each node goes under its nearest ancestor in the collection, or at the top; objects and
			// columns use images 0/1, the other nodes 2/3, as VariableList.Populate does.
			Dictionary<string, TreeNode> treeNodes = new Dictionary<string, TreeNode>();
			foreach (MibNode node in sorted)
			{
				bool isValue = node.Usage == Usage.Object || node.Usage == Usage.TableColumn;
				TreeNode treeNode = new TreeNode(node.Name, isValue ? 0 : 2, isValue ? 1 : 3);
				treeNode.Name = node.Oid;
				treeNode.Tag = node;
				treeNodes[node.Oid] = treeNode;
				TreeNode parent = null;
				for (string oid = node.Oid; parent == null && oid.LastIndexOf('.') > 0; )
				{
					oid = oid.Substring(0, oid.LastIndexOf('.'));
					treeNodes.TryGetValue(oid, out parent);
				}
				if (parent == null)
					treeView.Nodes.Add(treeNode);
				else
					parent.Nodes.Add(treeNode);
			}
			treeView.EndUpdate();
		}

		/// <summary>
		/// Parses the MIB modules of a stream and adds their nodes. OIDs are resolved through the
		/// modules' imports and the nodes already known; a definition whose parent is still unknown
		/// waits for a later Parse that brings it. The parser's error (module and line) is thrown.
		/// </summary>
		public void Parse(Stream stream)
		{
			MibParser.Parse(stream,
				delegate(object source, MibParser.ObjectTypeEventArgs e)
				{
					GetModule(e.ModuleName).Objects.Add(e);
					GetModule(e.ModuleName).NodeNameDefinitions[e.Name] = e.Definition;
				},
				delegate(object source, MibParser.TrapTypeEventArgs e) { GetModule(e.ModuleName).Traps.Add(e); },
				delegate(object source, MibParser.NotificationTypeEventArgs e) { GetModule(e.ModuleName).Notifications.Add(e); },
				delegate(object source, MibParser.MibEntryEventArgs e)
				{
					GetModule(e.ModuleName).Identifiers.Add(e);
					GetModule(e.ModuleName).NodeNameDefinitions[e.Name] = e.Definition;
				},
				delegate(object source, MibParser.TextualConventionEventArgs e) { textualConventions[e.Name] = new TextualConvention(e.Syntax, e.DisplayHint); },
				delegate(object source, MibParser.ObjectGroupEventArgs e) { GetModule(e.ModuleName).Groups.Add(e); },
				delegate(object source, MibParser.ImportsEventArgs e)
				{
					foreach (string name in e.ImportedNames)
						GetModule(e.ModuleName).ImportedModuleNames[name] = e.ImportedModuleName;
				},
				delegate(object source, MibParser.ImportsEventArgs e) { GetModule(e.ModuleName); });
			GenerateNodes();
		}

		/// <summary>
		/// Writes C#, Visual Basic or C++/CLI source of the parsed nodes: a class Mib whose Import adds
		/// them to a MibNodes (such as Manager.Mib), and a Trap2Message class for each notification.
		/// </summary>
		public void GenerateCode(Stream stream, Language language)
		{
			List<MibNode> nodes = new List<MibNode>();
			List<string> moduleNames = new List<string>();
			foreach (MibNode node in SortByOid(Values))
			{
				// The standard nodes have no module; they are there in every MibNodes.
				if (node.Module == string.Empty)
					continue;
				nodes.Add(node);
				if (!moduleNames.Contains(node.Module))
					moduleNames.Add(node.Module);
			}

			// Each line of the three languages' templates; {0} is a name, {1} the node arguments or
			// the OID, {2} the description.
			string[] head, add, tail, notification;
			if (language == Language.CSharp)
			{
				head = new string[] { "// Generated from the MIB modules {0}.", "using System.Collections.Generic;", "using QuateTec;", "", "namespace Mibs", "{", "    /// <summary>The nodes of the imported MIB modules.</summary>", "    public class Mib", "    {", "        /// <summary>Adds the nodes to mibNodes, such as Manager.Mib or Agent.Mib.</summary>", "        public static void Import(MibNodes mibNodes)", "        {", "            List<MibDefinition> definitions = new List<MibDefinition>();" };
				add = new string[] { "            definitions.Add(new MibNode({1}));" };
				notification = new string[] { "", "    /// <summary>Builds a {0} notification.</summary>", "    public class {0} : Trap2Message", "    {", "        public const string OidConst = {1};", "", "        public {0}(long sysUpTime) : base(OidConst, {2}, sysUpTime)", "        {", "        }", "    }" };
				tail = new string[] { "            mibNodes.Import(definitions);", "        }", "    }" };
			}
			else if (language == Language.VisualBasic)
			{
				head = new string[] { "' Generated from the MIB modules {0}.", "Imports System.Collections.Generic", "Imports QuateTec", "", "Namespace Mibs", "    ''' <summary>The nodes of the imported MIB modules.</summary>", "    Public Class Mib", "        ''' <summary>Adds the nodes to mibNodes, such as Manager.Mib or Agent.Mib.</summary>", "        Public Shared Sub Import(ByVal mibNodes As MibNodes)", "            Dim definitions As New List(Of MibDefinition)()" };
				add = new string[] { "            definitions.Add(New MibNode({1}))" };
				notification = new string[] { "", "    ''' <summary>Builds a {0} notification.</summary>", "    Public Class {0}", "        Inherits Trap2Message", "        Public Const OidConst As String = {1}", "", "        Public Sub New(ByVal sysUpTime As Long)", "            MyBase.New(OidConst, {2}, sysUpTime)", "        End Sub", "    End Class" };
				tail = new string[] { "            mibNodes.Import(definitions)", "        End Sub", "    End Class" };
			}
			else
			{
				head = new string[] { "// Generated from the MIB modules {0}.", "using namespace System::Collections::Generic;", "using namespace QuateTec;", "", "namespace Mibs", "{", "    /// <summary>The nodes of the imported MIB modules.</summary>", "    public ref class Mib", "    {", "    public:", "        /// <summary>Adds the nodes to mibNodes, such as Manager.Mib or Agent.Mib.</summary>", "        static void Import(MibNodes^ mibNodes)", "        {", "            List<MibDefinition^>^ definitions = gcnew List<MibDefinition^>();" };
				add = new string[] { "            definitions->Add(gcnew MibNode({1}));" };
				notification = new string[] { "", "    /// <summary>Builds a {0} notification.</summary>", "    public ref class {0} : public Trap2Message", "    {", "    public:", "        literal System::String^ OidConst = {1};", "", "        {0}(long long sysUpTime) : Trap2Message(OidConst, {2}, sysUpTime)", "        {", "        }", "    };" };
				tail = new string[] { "            mibNodes->Import(definitions);", "        }", "    };" };
			}

			StreamWriter writer = new StreamWriter(stream);
			WriteLines(writer, head, string.Join(", ", moduleNames.ToArray()), null, null);
			foreach (MibNode node in nodes)
				WriteLines(writer, add, null, GetArguments(node, language), null);
			WriteLines(writer, tail, null, null, null);
			foreach (MibNode node in nodes)
				if (node.Usage == Usage.Notification)
					WriteLines(writer, notification, node.Name.Replace('-', '_'), GetString(node.Oid, language), GetString(node.Description, language));
			writer.WriteLine(language == Language.VisualBasic ? "End Namespace" : "}");
			writer.Flush();
		}

		/// <summary>
		/// Adds the nodes of a list of definitions (the form the generated Import uses).
		/// </summary>
		public void Import(List<MibDefinition> definitions)
		{
			foreach (MibDefinition definition in definitions)
			{
				MibNode node = definition as MibNode;
				if (node != null)
					Add(node);
			}
		}

		/// <summary>
		/// Forgets the parsed modules and their nodes, keeping the standard nodes.
		/// </summary>
		public void Reset()
		{
			modules.Clear();
			textualConventions.Clear();
			List<MibNode> standard = new List<MibNode>();
			foreach (MibNode node in Values)
				if (node.Module == string.Empty)
					standard.Add(node);
			Clear();
			keyToMib.Clear();
			foreach (MibNode node in standard)
				Add(node);
		}

		/// <summary>
		/// Turns the parsed definitions whose OIDs can be resolved into nodes.
		/// </summary>
		public void GenerateNodes()
		{
			string oid;
			foreach (Module module in modules.Values)
			{
				foreach (MibParser.MibEntryEventArgs e in module.Identifiers)
					if ((oid = ResolveDefinition(module, e.Definition)) != null)
						Add(new MibNode(Usage.Identifier, oid, string.Empty, Access.Uninitialized, Status.Uninitialized, e.Description ?? string.Empty, e.Name, typeof(QuateTec.SimpleType.Empty), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, module.Name, string.Empty));
				foreach (MibParser.ObjectTypeEventArgs e in module.Objects)
				{
					if ((oid = ResolveDefinition(module, e.Definition)) == null)
						continue;
					// A SEQUENCE OF is a table, an INDEX or AUGMENTS a row, and an object under a row a
					// column.
					string parent = e.Definition.Split(' ')[0];
					Usage usage = Usage.Object;
					if (e.Syntax.StartsWith("SEQUENCE OF"))
						usage = Usage.Table;
					else if (e.Index != string.Empty || e.Augments != string.Empty)
						usage = Usage.TableEntry;
					else if (module.Objects.Exists(delegate(MibParser.ObjectTypeEventArgs row) { return row.Name == parent && (row.Index != string.Empty || row.Augments != string.Empty); }))
						usage = Usage.TableColumn;
					// A textual convention gives its syntax and display hint; a SEQUENCE type is the
					// row's composed syntax.
					string syntax = e.Syntax;
					string displayHint = string.Empty;
					string composedSyntax = string.Empty;
					TextualConvention convention;
					while (textualConventions.TryGetValue(syntax.Split(' ')[0], out convention))
					{
						if (convention.Syntax.StartsWith("SEQUENCE"))
						{
							composedSyntax = convention.Syntax;
							break;
						}
						syntax = convention.Syntax;
						if (displayHint == string.Empty)
							displayHint = convention.DisplayHint;
					}
					Type valueType = usage == Usage.Object || usage == Usage.TableColumn ? GetValueType(syntax) : typeof(QuateTec.SimpleType.Empty);
					Add(new MibNode(usage, oid, syntax, e.Access, e.Status, e.Description, e.Name, valueType, e.Units, e.DefVal, e.Index, e.Augments, string.Empty, string.Empty, module.Name, composedSyntax, displayHint));
				}
				foreach (MibParser.NotificationTypeEventArgs e in module.Notifications)
					if ((oid = ResolveDefinition(module, e.Definition)) != null)
						Add(new MibNode(Usage.Notification, oid, string.Empty, Access.Uninitialized, e.Status, e.Description, e.Name, typeof(QuateTec.SimpleType.Empty), string.Empty, string.Empty, string.Empty, string.Empty, e.Objects, string.Empty, module.Name, string.Empty));
				foreach (MibParser.ObjectGroupEventArgs e in module.Groups)
					if ((oid = ResolveDefinition(module, e.Definition)) != null)
						Add(new MibNode(Usage.Group, oid, string.Empty, Access.Uninitialized, e.Status, e.Description, e.Name, typeof(QuateTec.SimpleType.Empty), string.Empty, string.Empty, string.Empty, string.Empty, e.Objects, e.Notifications, module.Name, string.Empty));
				// A version 1 trap is the notification enterprise.0.number (RFC 3584).
				foreach (MibParser.TrapTypeEventArgs e in module.Traps)
					if ((oid = ResolveDefinition(module, e.Enterprise)) != null)
						Add(new MibNode(Usage.Notification, oid + ".0." + e.Definition, string.Empty, Access.Uninitialized, Status.Uninitialized, e.Description, e.Name, typeof(QuateTec.SimpleType.Empty), string.Empty, string.Empty, string.Empty, string.Empty, e.Variables, string.Empty, module.Name, string.Empty));
			}
		}

		private Module GetModule(string name)
		{
			Module module;
			if (!modules.TryGetValue(name, out module))
				modules.Add(name, module = new Module(name));
			return module;
		}

		/// <summary>
		/// Resolves a value such as "parent 5", "iso(1) org(3) 6" or "1 3 6" to a dotted OID, or null
		/// while its parent is unknown.
		/// </summary>
		private string ResolveDefinition(Module module, string definition)
		{
			string oid = null;
			foreach (string part in definition.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int open = part.IndexOf('(');
				string number = open < 0 ? part : part.Substring(open + 1, part.IndexOf(')') - open - 1);
				uint arc;
				if (oid != null)
					oid += "." + number;
				else if ((oid = Resolve(module, open < 0 ? part : part.Substring(0, open))) == null)
				{
					if (!uint.TryParse(number, out arc))
						return null;
					oid = number;
				}
			}
			return oid;
		}

		/// <summary>
		/// Finds the OID of a name: defined in the module, imported from a parsed module, or a node
		/// already known.
		/// </summary>
		private string Resolve(Module module, string name)
		{
			string definition;
			// A definition that leads back to itself (one with no "{", say) stays unresolved.
			if (module.NodeNameDefinitions.TryGetValue(name, out definition) && resolving.Add(module.Name + "." + name))
				try { return ResolveDefinition(module, definition); }
				finally { resolving.Remove(module.Name + "." + name); }
			string importedModuleName;
			Module imported;
			if (module.ImportedModuleNames.TryGetValue(name, out importedModuleName) && modules.TryGetValue(importedModuleName, out imported) && imported != module)
				return Resolve(imported, name);
			MibNode node;
			return keyToMib.TryGetValue(name, out node) ? node.Oid : null;
		}

		private static List<MibNode> SortByOid(ICollection<MibNode> nodes)
		{
			List<MibNode> sorted = new List<MibNode>(nodes);
			IdComparer comparer = new IdComparer();
			sorted.Sort(delegate(MibNode x, MibNode y) { return comparer.Compare(x.Oid, y.Oid); });
			return sorted;
		}

		private static Type GetValueType(string syntax)
		{
			switch (syntax.Split(' ', '(', '{')[0])
			{
				case "INTEGER":
				case "Integer32":
					return typeof(QuateTec.SimpleType.Integer);
				case "OBJECT":
					return typeof(QuateTec.SimpleType.Id);
				case "Counter":
				case "Counter32":
					return typeof(QuateTec.SimpleType.Counter);
				case "Gauge":
				case "Gauge32":
				case "Unsigned32":
					return typeof(QuateTec.SimpleType.Gauge);
				case "UInteger32":
					return typeof(QuateTec.SimpleType.UInteger);
				case "TimeTicks":
					return typeof(QuateTec.SimpleType.TimeTicks);
				case "Counter64":
					return typeof(QuateTec.SimpleType.Counter64);
				case "IpAddress":
					return typeof(QuateTec.SimpleType.IpAddress);
				case "NsapAddress":
					return typeof(QuateTec.SimpleType.Nsap);
				case "Opaque":
					return typeof(QuateTec.SimpleType.Opaque);
				default:
					// OCTET STRING, BITS, and the string conventions (DisplayString ...) of modules
					// not parsed.
					return typeof(QuateTec.SimpleType.OctetString);
			}
		}

		private static void WriteLines(StreamWriter writer, string[] lines, string name, string value, string description)
		{
			foreach (string line in lines)
				writer.WriteLine(line.Replace("{0}", name).Replace("{1}", value).Replace("{2}", description));
		}

		/// <summary>
		/// The MibNode constructor's arguments for a node, in the language's form.
		/// </summary>
		private static string GetArguments(MibNode node, Language language)
		{
			string scope = language == Language.Cpp ? "::" : ".";
			string type = language == Language.CSharp ? "typeof(" + node.ValueType.FullName + ")" : language == Language.VisualBasic ? "GetType(" + node.ValueType.FullName + ")" : node.ValueType.FullName.Replace(".", "::") + "::typeid";
			StringBuilder arguments = new StringBuilder("Usage" + scope + node.Usage + ", " + GetString(node.Oid, language) + ", " + GetString(node.Syntax, language) + ", Access" + scope + node.Access + ", Status" + scope + node.Status);
			foreach (string value in new string[] { node.Description, node.Name, null, node.Units, node.DefVal, node.Index, node.Augments, node.Objects, node.Notifications, node.Module, node.ComposedSyntax, node.DisplayHint })
				arguments.Append(", " + (value == null ? type : GetString(value, language)));
			return arguments.ToString();
		}

		private static string GetString(string value, Language language)
		{
			value = value ?? string.Empty;
			if (language == Language.VisualBasic)
				return "\"" + value.Replace("\"", "\"\"") + "\"";
			return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}
	}
}
