/*
 * A map from OID strings to Variable, kept sorted by IdComparer, whose Add, GetNext and Populate
 * lock a per-instance SyncRoot. GetNext binary-searches for the first key sorting after a given
 * id, the XML methods store entries as Item elements, and Populate builds a TreeView hierarchy
 * under a root OID.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace QuateTec {
	[Serializable()]
	public class VariableList : SortedList<string, Variable>, IXmlSerializable {
		private static readonly XmlSerializer KeySerializer = new XmlSerializer(typeof(string));
		private static readonly XmlSerializer ValueSerializer = new XmlSerializer(typeof(Variable));

		public VariableList()
			: base(new IdComparer()) {
			SyncRoot = new Object();
		}

		public VariableList(IDictionary<string, Variable> dictionary)
			: base(dictionary, new IdComparer()) {
			SyncRoot = new Object();
		}

		public Object SyncRoot { get; private set; }

		public void Add(Variable variable) {
			lock (this.SyncRoot) {
				// Keyed by the variable's Id; a duplicate Id throws, as SortedList.Add does.
				base.Add(variable.Id, variable);
			}
		}

		/// <summary>
		/// With keys 1.1, 1.2, 1.3: id 1.2 matches at mid 1 and returns 1.3; id 1.2.5 moves lower
		/// to 2, and 1.3 sorts after it, so 1.3 is returned.
		/// </summary>
		public Variable GetNext(string id) {
			lock (this.SyncRoot) {
				int lower = 0;
				int upper = this.Count - 1;

				if (upper == -1)
					return null;

				while (lower < upper) {
					int mid = (lower + upper) / 2;

					string current = this.Keys[mid];

					int compare = this.Comparer.Compare(current, id);

					if (compare == 0) {
						// An exact match returns the following entry, or null when it is the last.
						mid++;
						if (mid >= this.Count)
							return null;

						return Values[mid];
					} else if (compare == -1) {
						lower = mid + 1;
					} else if (compare == 1) {
						upper = mid - 1;
					}
				}

				// The loop leaves lower on the closest candidate, which may still sort at or
				// before id, so step past it.
				string lastID = this.Keys[lower];

				if (this.Comparer.Compare(lastID, id) <= 0)
					lower++;

				if (lower >= this.Count)
					return null;

				return Values[lower];
			}
		}

		#region IXmlSerializable Members

		public XmlSchema GetSchema() {
			return null;
		}

		public void ReadXml(XmlReader reader) {
			bool empty = reader.IsEmptyElement;
			reader.Read();
			if (empty)
				return;
			try {
				while (reader.NodeType != System.Xml.XmlNodeType.EndElement) {
					// Each Item holds Key then Variable, the order WriteXml writes; the finally
					// blocks consume each closing tag.
					reader.ReadStartElement("Item");
					try {
						reader.ReadStartElement("Key");
						string key;
						try {
							key = (string)KeySerializer.Deserialize(reader);
						} finally {
							reader.ReadEndElement();
						}
						reader.ReadStartElement("Variable");
						Variable value;
						try {
							value = (Variable)ValueSerializer.Deserialize(reader);
						} finally {
							reader.ReadEndElement();
						}

						this.Add(key, value);
					} finally {
						reader.ReadEndElement();
					}
					reader.MoveToContent();
				}
			} finally {
				reader.ReadEndElement();
			}
		}

		public void WriteXml(XmlWriter writer) {
			foreach (KeyValuePair<string, Variable> kvp in this) {
				writer.WriteStartElement("Item");
				try {
					writer.WriteStartElement("Key");
					try {
						KeySerializer.Serialize(writer, kvp.Key);
					} finally {
						writer.WriteEndElement();
					}
					writer.WriteStartElement("Variable");
					try {
						ValueSerializer.Serialize(writer, kvp.Value);
					} finally {
						writer.WriteEndElement();
					}
				} finally {
					writer.WriteEndElement();
				}
			}
		}

		#endregion

		/// <summary>
		/// With one entry the root carries it as Tag and no children are built; otherwise each
		/// Variable becomes a leaf under its closest existing ancestor, creating missing folders
		/// one OID component at a time.
		/// </summary>
		public void Populate(TreeView treeView, string rootOid, MibNodes mibNodes) {
			lock (this.SyncRoot) {
				Cursor.Current = Cursors.WaitCursor;
				treeView.BeginUpdate();
				treeView.Nodes.Clear();

				Dictionary<string, TreeNode> nodes = new Dictionary<string, TreeNode>();

				String text = "";
				MibNode node;
				if (mibNodes.keyToMib.TryGetValue(rootOid, out node)) {
					text = rootOid + " (" + node.Name + ")";
				} else
					text = rootOid;
				TreeNode temp = new TreeNode(text, 2, 3);
				temp.Name = text;
				if (Count == 1)
					temp.Tag = this.Values[0];
				nodes.Add(rootOid, temp);
				treeView.Nodes.Add(temp);

				if (Values.Count > 1) {
					foreach (Variable var in Values) {
						if (var.Definition != null)
							text = var.GetName();
						else
							text = var.Id;

						TreeNode child = new TreeNode(text, 0, 1);
						child.Name = text;
						child.Tag = var;

						string parentOid = var.Id;
						String oid = "";

						// A .0 instance not defined as a table column skips its object id:
						// 1.3.6.1.2.1.1.1.0 hangs under 1.3.6.1.2.1.1. Otherwise the parent is the
						// definition's Oid, or the id minus its last component.
						if (var.Id.EndsWith(".0") == false || (var.Definition != null && var.Definition.Usage == Usage.TableColumn)) {
							if (var.Definition != null)
								oid = var.Definition.Oid;
							else
								oid = parentOid.Substring(0, parentOid.LastIndexOf("."));
						} else {
							// remove the next to last id and call it the table entry
							parentOid = parentOid.Substring(0, parentOid.Length - 2);
							oid = parentOid.Substring(0, parentOid.LastIndexOf("."));
						}

						// Each missing prefix gets a folder that wraps the current child; the walk
						// stops at an existing node or at a one-component OID.
						while (!nodes.ContainsKey(oid)) {
							if (mibNodes.keyToMib.TryGetValue(oid, out node))
								text = oid + " (" + node.Name + ")";
							else
								text = oid;
							temp = new TreeNode(text, 2, 3);
							temp.Name = text;

							nodes.Add(oid, temp);
							temp.Nodes.Add(child);
							child = temp;
							if (!oid.Contains("."))
								break;
							oid = oid.Substring(0, oid.LastIndexOf("."));
						}

						// If the walk ended on a node it just created, that chain becomes a new
						// top-level tree node.
						if (nodes[oid] == child)
							treeView.Nodes.Add(child);
						else
							nodes[oid].Nodes.Add(child);
					}
				}
				treeView.EndUpdate();
			}
		}
	}
}
