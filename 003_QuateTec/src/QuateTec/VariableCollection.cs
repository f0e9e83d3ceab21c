using System;
using System.Collections;
using System.Collections.Generic;
using QuateTec.SimpleType;

namespace QuateTec
{
	/// <summary>
	/// A convenience class, containing 0..n briderix.snmp.variable objects.
	/// </summary>
	[Serializable()]
	public class VariableCollection : Sequence, ICollection, IEnumerable
	{
		/// <summary>
		/// Decoding is left to the base Sequence, which passes mibs on so each entry can resolve
		/// its definition.
		/// </summary>
		internal VariableCollection(byte[] message, ref int ptr, MibNodes mibs) : base(message, ref ptr, mibs) {}

		/// <summary>
		/// Constructs a new instance.
		/// </summary>
		public VariableCollection() { }

		/// <summary>
		/// Adds a variable to this collection.
		/// </summary>
		/// <param name="variable"></param>
		public void Add(Variable variable)
		{
			AddValue(variable);
		}

		/// <summary>
		/// Removes all variables from this collection.
		/// </summary>
		public void Clear()
		{
			// Removes the entries only; the Variable objects themselves stay unchanged and may
			// still be referenced elsewhere.
			Values.Clear();
		}

		internal override TaggedType CreateCopy()
		{
			VariableCollection result = new VariableCollection();
            // Each variable is copied through Variable.CreateCopy, so values are copied while
            // definitions remain shared.
            foreach (Variable v in this)
                result.Add(v.CreateCopy() as Variable);
			return result;
		}

		/// <summary>
		/// Gets the number of variable objects populating this collection.
		/// </summary>
        public virtual int Count
        {
            get { return Values.Count; }
        }
		
		/// <summary>
		/// Gets an enumerator for traversing this collection.
		/// </summary>
		/// <returns></returns>
        public virtual IEnumerator GetEnumerator()
        {
            return Values.GetEnumerator();
        }

		/// <summary>
		/// Inserts a variable into the collection.
		/// </summary>
		/// <param name="index"></param>
		/// <param name="variable"></param>
        public virtual void Insert(int index, Variable variable)
        {
            // No type check here; the cast in the indexer and the Variable loops in the finders
            // assume every entry is a Variable.
            Values.Insert(index, variable);
        }

		/// <summary>
		/// Gets or sets a variable in the collection.
		/// </summary>
		/// <param name="index"></param>
        public virtual Variable this[int index]
        {
            get { return (Variable)Values[index]; }
            set { Values[index] = value; }
        }

		/// <summary>
		/// Removes a variable from the collection.
		/// </summary>
		/// <param name="variable"></param>
        public void Remove(Variable variable)
        {
            // ArrayList.Remove drops only the first entry equal to variable, and does nothing when
            // none is present.
            Values.Remove(variable);
        }

		/// <summary>
		/// Copies the instance to an array.
		/// </summary>
		/// <param name="array"></param>
		/// <param name="arrayIndex"></param>
        public void CopyTo(System.Array array, int arrayIndex)
        {
            Values.CopyTo(array, arrayIndex);
        }

		/// <summary>
		/// Gets an object for synchronizing access.
		/// </summary>
        public object SyncRoot
        {
            get { return Values.SyncRoot; }
        }

		/// <summary>
		/// Gets a boolean value indicating whether the instance is synchronized.
		/// </summary>
        public bool IsSynchronized
        {
            get { return Values.IsSynchronized; }
        }

		/// <summary>
		/// Finds all variables by the Definition.Name property value.
		/// </summary>
		/// <param name="nodeName"></param>
		/// <returns></returns>
        public Variable[] GetByNodeName(Enum nodeName)
        {
			// The enum member's name is compared exactly with Definition.Name, so it has to be
			// spelled exactly like the MIB node name.
			string name = nodeName.ToString();
			List<Variable> result = new List<Variable>();
            foreach (Variable v in Values)
            {
                // Variables without a definition never match a name.
                if (v.Definition == null)
                    continue;
                if (v.Definition.Name == name)
                    result.Add(v);
            }
            return result.ToArray();
        }

		/// <summary>
		/// Finds all variables by the exactly matching Definition.Name property value.
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
        public Variable[] GetByName(string name)
        {
            List<Variable> result = new List<Variable>();
            foreach (Variable v in Values)
            {
                if (v.Definition == null)
                    continue;
                if (v.Definition.Name == name)
                    result.Add(v);
            }
            return result.ToArray();
        }

		/// <summary>
		/// Finds all variables by matching the beginning of the Id property value.
		/// </summary>
		/// <param name="oid"></param>
		/// <returns></returns>
        public Variable[] GetByOid(string oid)
        {
            List<Variable> result = new List<Variable>();
            foreach (Variable v in Values)
            {
                // A plain prefix test, so "1.3.6.1.2.1.1" also matches "1.3.6.1.2.1.10"; ordinal
                // comparison keeps it independent of culture.
                if (v.Id.StartsWith(oid, StringComparison.Ordinal))
                    result.Add(v);
            }
            return result.ToArray();
        }

		/// <summary>
		/// Finds all variables by exactly matching the Id property value.
		/// </summary>
		/// <param name="iid"></param>
		/// <returns></returns>
		public Variable[] GetByIid(string iid)
        {
            List<Variable> result = new List<Variable>();
            foreach (Variable v in Values)
            {
                // Exact string equality; a duplicate oid in the list gives more than one result.
                if (v.Id == iid)
                    result.Add(v);
            }
            return result.ToArray();
        }

		/// <summary>
		/// Finds all variables by exactly matching the Definition property value.
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		public Variable[] GetByMibNode(MibNode node)
        {
            List<Variable> result = new List<Variable>();
            foreach (Variable v in Values)
            {
                // Compares references, so an equal but separate MibNode instance does not match; a
                // null node returns every variable without a definition.
                if (v.Definition == node)
                    result.Add(v);
            }
            return result.ToArray();
        }
	}
}
