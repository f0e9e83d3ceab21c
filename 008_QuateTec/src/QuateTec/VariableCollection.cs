/*
 * Sequence of Variable items offering list-style access and ICollection-shaped SyncRoot,
 * IsSynchronized and CopyTo; Count, the indexer and Insert are virtual for subclasses.
 */
using System;
using QuateTec.SimpleType;

namespace QuateTec
{
	public class VariableCollection : Sequence
	{
		public VariableCollection() { }

		public virtual int Count { get { return 0; } }
		public virtual Variable this[int index] { set { } }

		public object SyncRoot { get { return null; } }
		public bool IsSynchronized { get { return false; } }

		public void Add(Variable value) { }
		public void Clear() { }
		public virtual void Insert(int index, Variable value) { }
		public void Remove(Variable value) { }
		public void CopyTo(Array array, int index) { }
	}
}
