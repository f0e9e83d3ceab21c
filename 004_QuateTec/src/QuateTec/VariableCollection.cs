/*
 * Provides an ordered, indexable list of Variable bindings held in the underlying sequence. Its
 * notification variant keeps two leading stored entries hidden: its indexer, enumerator, Insert
 * and Count all shift by two, while Id and Duplicate still reach the hidden entries. UWOGUZ and
 * Duplicate build copies by duplicating each Variable.
 */
using System;
using System.Collections;

namespace QuateTec
{
	public class VariableCollection : Sequence, ICollection, IEnumerable
    {
		internal VariableCollection(byte[] data, ref int pos, MibNodes nodes) : base (data, ref pos, nodes)
		{
		}

		public VariableCollection()
		{
		}

		public void Add(Variable variable)
		{
			this.hq(variable);
		}
		public void Clear()
		{
			this.hp.Clear();
		}
		#region internal methods
		/// <summary>
		/// Builds a new VariableCollection by calling Duplicate on each Variable that the
		/// enumerator yields.
		/// </summary>
		internal override TaggedType UWOGUZ()
		{
			var _col = new VariableCollection();
			foreach (Variable var in this)
			{
				_col.Add(var.Duplicate());
			}
			return _col;
		}
		#endregion internal methods
		public virtual int Count {
			get { return this.hp.Count; }
		}

		public virtual IEnumerator GetEnumerator()
		{
			return this.hp.GetEnumerator();
		}

		public virtual void Insert(int index, Variable variable)
		{
			this.hp.Insert(index, variable);
		}

		public virtual Variable this[int index] {
			get { return (Variable)this.hp[index]; }
			set { this.hp[index] = value; }
		}

		public void Remove(Variable variable)
		{
			this.hp.Remove(variable);
		}

		#region ICollection Members

		public void CopyTo(Array array, int arrayIndex)
		{
			this.hp.CopyTo(array, arrayIndex);
		}

		public object SyncRoot
		{
			get { return this.hp.SyncRoot; }
		}

		public bool IsSynchronized
		{
			get { return this.hp.IsSynchronized; }
		}

		#endregion
	}
}

namespace QuateTec
{
	internal class NotificationVariableCollection : VariableCollection
	{
		internal NotificationVariableCollection(byte[] data, ref int pos, QuateTec.MibNodes nodes) : base(data, ref pos, nodes)
		{
		}

		internal NotificationVariableCollection() : base()
		{
		}

		/// <summary>
		/// Copies entries from position 2 onward into a new list, so enumeration skips the two
		/// hidden entries and later changes to the collection do not affect it.
		/// </summary>
		public override System.Collections.IEnumerator GetEnumerator()
		{
			var _cl = new System.Collections.ArrayList();
			for (var i = 2; i < this.hp.Count; i++) _cl.Add(this.hp[i]);
			return _cl.GetEnumerator();
		}

		public override void Insert(int index, QuateTec.Variable value)
		{
			// Index 0 maps to storage position 2, after the hidden entries.
			base.Insert(index + 2, value);
		}

		internal QuateTec.SimpleType.Id Id
		{
			// Reads the value of the second stored entry, at base index 1.
			get { return base[1].Value as QuateTec.SimpleType.Id; }
		}

		internal NotificationVariableCollection Duplicate()
		{
			var _col = new NotificationVariableCollection();
			// Iterates the raw storage, so the copy keeps the two hidden entries in their original
			// positions.
			foreach (QuateTec.Variable _v in this.hp)
			{
				_col.Add(_v.Duplicate());
			}
			return _col;
		}

		public override QuateTec.Variable this[int index]
		{
			get { return base[index + 2]; }
			set { base[index + 2] = value; }
		}

		public override int Count
		{
			// Reports only the visible entries; for example, 5 stored items give a Count of 3.
			get { return base.Count - 2; }
		}
	}
}
