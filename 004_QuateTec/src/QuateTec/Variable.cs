/*
 * Represents one variable binding as a two-element sequence: an Id at element 0 and a value at
 * element 1, optionally linked to a MibNode Definition. Bindings come either from decoding through
 * PerformMagic or from constructors that parse a string according to the definition's ValueType.
 * Duplicate deep-copies the pair, ValueName maps integer values to labels in the definition's
 * Syntax, and hv encodes the pair into a stream.
 */
using System;
using System.IO;

namespace QuateTec
{
	public class Variable : Sequence
	{
		public MibNode Definition;

		private Variable(byte[] data, ref int pos, MibNodes nodes) : base(data, ref pos, nodes)
		{
		}

		/// <summary>
		/// The definition is looked up by the Id minus its last dotted part, so "1.3.6.1.2.1.1.5.0"
		/// is looked up as "1.3.6.1.2.1.1.5"; when nodes is null, Definition stays null.
		/// </summary>
		internal static Variable PerformMagic(byte[] data, ref int pos, MibNodes nodes)
		{
			var _var = new Variable(data, ref pos, nodes);
			var _idstr = _var.Id.Substring(0, _var.Id.LastIndexOf('.'));
			if (nodes != null) nodes.MibNodesByOid.TryGetValue(_idstr, out _var.Definition);
			return _var;
		}

		public Variable(string id, SimpleTaggedType value)
		{
			this.hq(new SimpleType.Id(id));
			this.hq(value);
		}

		public Variable(string id)
		{
			this.hq(new SimpleType.Id(id));
			this.hq(new SimpleType.Empty());
		}

		/// <summary>
		/// The OID always gets ".0" appended, and the string is parsed by the constructor matching
		/// the definition's ValueType; any other ValueType throws ArgumentException after the Id
		/// has been added.
		/// </summary>
		public Variable(MibNode definition, string value)
		{
			this.Definition = definition;
			this.hq(new SimpleType.Id(definition.Oid + ".0"));
			if (definition.ValueType == typeof(SimpleType.Integer))
				this.hq(new SimpleType.Integer(value));
			else if (definition.ValueType == typeof(SimpleType.OctetString))
				this.hq(new SimpleType.OctetString(value));
			else if (definition.ValueType == typeof(SimpleType.Id))
				this.hq(new SimpleType.Id(value));
			else if (definition.ValueType == typeof(SimpleType.Counter))
				this.hq(new SimpleType.Counter(value));
			else if (definition.ValueType == typeof(SimpleType.Gauge))
				this.hq(new SimpleType.Gauge(value));
			else if (definition.ValueType == typeof(SimpleType.TimeTicks))
				this.hq(new SimpleType.TimeTicks(value));
			else if (definition.ValueType == typeof(SimpleType.Nsap))
				this.hq(new SimpleType.Nsap(value));
			else if (definition.ValueType == typeof(SimpleType.Counter64))
				this.hq(new SimpleType.Counter64(value));
			else if (definition.ValueType == typeof(SimpleType.UInteger))
				this.hq(new SimpleType.UInteger(value));
			else if (definition.ValueType == typeof(SimpleType.IpAddress))
				this.hq(new SimpleType.IpAddress(value));
			else if (definition.ValueType == typeof(SimpleType.Opaque))
				this.hq(new SimpleType.Opaque(value));
			else if (definition.ValueType == typeof(SimpleType.Empty))
				this.hq(new SimpleType.Empty());
			else
				throw new ArgumentException("MibNode object does not have a valid ValueType property (that is needed to interpret the 'value' parameter).", "definition");
		}

		/// <summary>
		/// Only Usage.Object definitions get the ".0" instance suffix; the value starts as Empty.
		/// </summary>
		public Variable(MibNode definition) : this(definition.Usage == Usage.Object ? definition.Oid + ".0" : definition.Oid)
		{
			this.Definition = definition;
		}

		public virtual SimpleTaggedType Value
		{
			get { return (SimpleTaggedType)this.hp[1]; }
			set { this.hp[1] = value; }
		}

		public string Id
		{
			get { return this.hp[0].ToString(); }
		}

		public string GetName()
		{
			return this.Definition == null ? this.Id : this.Definition.Name;
		}

		#region internal methods
		internal Variable Duplicate()
		{
			// GetConstructor with an empty type array finds only a public parameterless
			// constructor, so a subclass that has one is copied as its own type. Variable itself
			// has none, so it falls through to the plain copy at the end, which leaves Definition
			// null.
			var _cons = this.GetType().GetConstructor(new Type[0]);
			if (_cons != null)
			{
				var _var = _cons.Invoke(null) as Variable;
				if (_var != null)
				{
					_var.hp[0] = new SimpleType.Id(this.Id);
					_var.hp[1] = (this.hp[1] as SimpleTaggedType).UWOGUZ() as SimpleTaggedType;
					return _var;
				}
			}
			return new Variable(this.Id, this.Value.UWOGUZ() as SimpleTaggedType);
		}
		#endregion internal methods

		public string ValueName
		{
			get
			{
				// For a Syntax such as "INTEGER { up(1), down(2) }", the text inside the outer
				// braces is split on commas and each name(number) entry is compared; a value of 2
				// returns "down", and no match returns an empty string.
				if (this.Definition != null && this.Value is SimpleType.Integer && this.Definition.Syntax.Length > 0)
				{
					var _idx = this.Definition.Syntax.IndexOf('{');
					var _idx2 = this.Definition.Syntax.LastIndexOf('}');
					if (_idx != -1 && _idx2 != -1)
					{
						var _str = this.Definition.Syntax.Substring(_idx + 1, _idx2 - _idx - 1);
						var _arr = _str.Split(',');
						for (var i = 0; i < _arr.GetLength(0); i++)
						{
							_idx = _arr[i].IndexOf('(');
							_idx2 = _arr[i].IndexOf(')', _idx);
							if (_idx != -1 && _idx2 != -1)
							{
								var _str2 = _arr[i].Substring(_idx + 1, _idx2 - _idx - 1);
								var _num = Convert.ToInt32(_str2);
								if (_num == (this.Value as SimpleType.Integer).Value)
								{
									return _arr[i].Substring(0, _idx).Trim();
								}
							}
						}
					}
				}
				return string.Empty;
			}
		}

		public override string ToString()
		{
			return this.GetName() + ": " + this.Value.ToString();
		}

		#region internal methods
		/// <summary>
		/// Element 1 is written before element 0, then ef receives the number of bytes those writes
		/// added, measured as the change in stream position.
		/// </summary>
		internal override void hv(MemoryStream ms)
		{
			var _mslen = (int)ms.Position;
			this[1].ef(ms);
			this[0].ef(ms);
			this.ef(ms, (int)ms.Position - _mslen);
		}
		#endregion internal methods
	}
}
