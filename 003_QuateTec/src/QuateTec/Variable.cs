using System;
using System.Collections;
using System.Reflection;
using QuateTec.SimpleType;

namespace QuateTec
{
	/// <summary>
	/// Specifies a SNMP variable pair, containing a unique object identifier (oid) and an associated value.
	/// </summary>
	[Serializable()]
	public class Variable : Sequence
	{
		/// <summary>
		/// The MIB node definition associated with this variable, if any.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore()]
		public MibNode Definition;

		private Variable()
		{
			// Slot 0 holds the oid and slot 1 the value; Id, Value and WriteTo all index these two
			// positions, so the order must not change.
			Values = new ArrayList();
			Values.Add(null); //oid
			Values.Add(null); //value
		}
		
		/// <summary>
		/// Decodes the message as a Variable.
		/// </summary>
		/// <param name="message">A byte array containing the encoded value.</param>
		/// <param name="ptr">A int that points to the byte after the final byte in message consumed by this Variable.</param>
		internal Variable(byte[] message, ref int ptr, MibNodes mibs) : base(message, ref ptr, mibs)
		{
			if (mibs != null)
			{
				// Exact match first; on a miss the oid is shortened one arc at a time, e.g.
				// 1.3.6.1.2.1.2.2.1.10.3 tries 1.3.6.1.2.1.2.2.1.10, then 1.3.6.1.2.1.2.2.1, and
				// so on.
				bool success = mibs.keyToMib.TryGetValue(Id, out Definition);

				//iterate up the oid tree until root is found
				string oid_ = String.Empty;
				// The non-short-circuit & still evaluates Id.Contains, so Id must not be null
				// here.
				if (!success & Id.Contains("."))
				{
					oid_ = Id.Substring(0, Id.LastIndexOf("."));
					success = mibs.keyToMib.TryGetValue(oid_, out Definition);
				}
				// When the first trim already matched, success stops the loop and that definition
				// is kept as found.
				while (!success & oid_.Contains("."))
				{
					oid_ = oid_.Substring(0, oid_.LastIndexOf("."));
					success = mibs.keyToMib.TryGetValue(oid_, out Definition);

					// A match further up the tree is kept only when its parent's name ends in
					// "entry" (a table column); any other ancestor is discarded and the climb
					// continues.
					if (success && oid_.Contains("."))
					{
						MibNode subnode = null;
						mibs.keyToMib.TryGetValue(oid_.Substring(0, oid_.LastIndexOf(".")), out subnode);
						if (subnode != null)
						{
							if (subnode.Name.EndsWith("entry", StringComparison.OrdinalIgnoreCase))
								continue;
						}
						// Clearing Definition here leaves success true, so the loop ends and the
						// variable has no definition.
						Definition = null;
					}
				}
			}
		}

		/// <summary>
		/// Constructs a new instance, with an empty unmanaged value.
		/// </summary>
		public Variable(string id) : this(id, new QuateTec.SimpleType.Empty()) { }

		/// <summary>
		/// Constructs a new instance.
		/// </summary>
		/// <param name="id">The object ID for this variable.</param>
		/// <param name="value">The managed value to be associated.</param>
		public Variable(string id, SimpleTaggedType value)
		{
			AddValue(new QuateTec.SimpleType.Id(id));
			AddValue(value);
		}

		/// <summary>
		/// Constructs a minimalistic new instance, using the provided MIB node definition.
		/// </summary>
		/// <param name="definition">The MIB node with preset definitions to initialize with.</param>
		public Variable(MibNode definition) : this(definition, null, "0") {}

		/// <summary>
		/// Constructs a minimalistic new instance, using the provided MIB node definition and a variant value.
		/// Appends .0 to the mib basic oid.
		/// </summary>
		/// <param name="definition">The MIB node with preset definitions to initialize with.</param>
		/// <param name="value">The variant value to be converted to a managed value as instructed in the definition parameter.</param>
		public Variable(MibNode definition, string value) : this(definition, value, "0")
		{
			// Runs after the chained constructor has built the variable, so a non-Object node
			// still builds fully before this throws.
			if (definition.Usage == Usage.Object)
				return;

			throw new ArgumentException("definition.Usage is not Usage.Object. Use Variable(MibNode) or Variable(MibNode, string, string) instead.");
		}

		/// <summary>
		/// Constructs a minimalistic new instance, using the provided MIB node definition, a variant value and an indexer.
		/// Appends .+indexer to the mib basic oid.
		/// </summary>
		/// <param name="definition">The MIB node with preset definitions to initialize with.</param>
		/// <param name="value">The variant value to be converted to a managed value as instructed in the definition parameter.</param>
		/// <param name="indexer">The indexer to be appended to the mib node basic oid.</param>
		public Variable(MibNode definition, string value, string indexer)
		{
			Definition = definition;

			// Only scalar objects and table columns take an index suffix; for any other usage the
			// bare node oid is used.
			if (indexer == null || (definition.Usage != Usage.Object && definition.Usage != Usage.TableColumn))
				indexer = String.Empty;
			
			// A leading dot is added when missing, so "3" and ".3" both give Oid + ".3".
			if (indexer.Length > 0 && !indexer.StartsWith("."))
				indexer = "." + indexer;

			AddValue(new QuateTec.SimpleType.Id(definition.Oid + indexer));

			// A null value, or an Empty value type, gives an Empty value whatever else the
			// definition says.
			if (value == null | definition.ValueType == typeof(QuateTec.SimpleType.Empty))
				AddValue(new QuateTec.SimpleType.Empty());
			else if (definition.ValueType == typeof(QuateTec.SimpleType.Integer))
				AddValue(new QuateTec.SimpleType.Integer(value));
			else if (definition.ValueType == typeof(QuateTec.SimpleType.OctetString))
				AddValue(new QuateTec.SimpleType.OctetString(value));
			else if (definition.ValueType == typeof(QuateTec.SimpleType.Id))
				AddValue(new QuateTec.SimpleType.Id(value));
			else if (definition.ValueType == typeof(QuateTec.SimpleType.Counter))
				AddValue(new QuateTec.SimpleType.Counter(value));
			else if (definition.ValueType == typeof(QuateTec.SimpleType.Gauge))
				AddValue(new QuateTec.SimpleType.Gauge(value));
			else if (definition.ValueType == typeof(QuateTec.SimpleType.TimeTicks))
				AddValue(new QuateTec.SimpleType.TimeTicks(value));
			else if (definition.ValueType == typeof(QuateTec.SimpleType.Nsap))
				AddValue(new QuateTec.SimpleType.Nsap(value));
			else if (definition.ValueType == typeof(QuateTec.SimpleType.Counter64))
				AddValue(new QuateTec.SimpleType.Counter64(value));
			else if (definition.ValueType == typeof(QuateTec.SimpleType.UInteger))
				AddValue(new QuateTec.SimpleType.UInteger(value));
			else if (definition.ValueType == typeof(QuateTec.SimpleType.IpAddress))
				AddValue(new QuateTec.SimpleType.IpAddress(value));
			else if (definition.ValueType == typeof(QuateTec.SimpleType.Opaque))
				AddValue(new QuateTec.SimpleType.Opaque(value));
			else
				throw new ArgumentException("MibNode object does not have a valid ValueType property value, required to interpret the 'value' argument.", "definition");
		}

		/// <summary>
		/// Gets or sets the value associated with the variable (oid) of this instance.
		/// </summary>
		public virtual SimpleTaggedType Value
		{
			get
			{
				// A variable whose decoding failed rethrows the stored exception on every read
				// instead of returning a partial value.
				if (DecodingException != null)
					throw DecodingException;

				return (SimpleTaggedType)Values[1];
			}
			set
			{
				Values[1] = value;
			}
		}

		/// <summary>
		/// Formats the value, using the definition DisplayHint when one is available.
		/// </summary>
		public string FormatValue()
		{
			if (DecodingException != null)
				throw DecodingException;

			if (Definition != null && !string.IsNullOrEmpty(Definition.DisplayHint))
			{
				// Looked up by reflection because only some value types offer ToString(string);
				// types without it fall back to plain ToString.
				MethodInfo ToString = Values[1].GetType().GetMethod("ToString", new Type[] { typeof(string) });
				if (ToString != null)
					return ToString.Invoke(Values[1], new object[] { Definition.DisplayHint }) as string;
			}

			return this.Value.ToString();
		}

		/// <summary>
		/// Gets a value representing the unique object id for this variable.
		/// </summary>
		public string Id
		{
			get { return Values[0].ToString(); }
			set { Values[0] = new QuateTec.SimpleType.Id(value); }
		}

		/// <summary>
		/// Gets a value that represents either the object id for the variable, 
		/// or a combination of the object id and the value of Definition.Name, as: oid (name)
		/// </summary>
		public string GetName()
		{
			if (Definition == null)
				return this.Id;
			else
				return Id + " (" + Definition.Name + ")";
		}

		internal override TaggedType CreateCopy()
		{
			// The value is copied; Definition is shared by reference with the original.
			return new Variable(Id, Value.CreateCopy() as SimpleTaggedType) { Definition = Definition };
		}

		/// <summary>
		/// Gets or sets the value of this variable, using subordinate MIB node syntax rule information to map the integer
		/// result to a valid symbolic value.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore()]
		public string ValueName
		{
			get
			{
				if (Definition != null)
				{
					// Only Integer values can be mapped to enumerated names; every other case
					// returns an empty string.
					if (Value is QuateTec.SimpleType.Integer)
					{
						// The loop body always ends in break, so the syntax text is parsed only
						// once.
						for (int c = 0; c < Definition.Syntax.Length; c++)
						{
							//example: { e1F0(0), e1F1(1), e1F2(2) }
							//match: (#,), } with the end of the final oid (integer) of this variable
							int start = Definition.Syntax.IndexOf('{');
							int end = Definition.Syntax.LastIndexOf('}');

							if (start >= 0 && end >= 0)
							{
								// Syntax such as "{ up(1), down(2) }" splits into " up(1)" and "
								// down(2)"; a value of 2 returns "down".
								string[] enums = Definition.Syntax.Substring(start + 1, end - start - 1).Split(',');
								for (int i = 0; i < enums.GetLength(0); i++)
								{
									start = enums[i].IndexOf('(');
									end = enums[i].IndexOf(')', start);

									if (start >= 0 && end >= 0)
									{
										if (Convert.ToInt32(enums[i].Substring(start + 1, end - start - 1)) == (Value as QuateTec.SimpleType.Integer).Value)
											return enums[i].Substring(0, start).Trim();
									}
								}
							}
							// No matching entry returns an empty string rather than throwing.
							break;
						}
					}
				}

				return String.Empty;
			}
			set
			{
				if (Definition == null)
					throw new Exception("This object lacks a definition.");

				if (Definition.Syntax.Length == 0)
					throw new Exception("This definition does not have an INTEGER Syntax.");

				for (int c = 0; c < Definition.Syntax.Length; c++)
				{
					// The INTEGER check is case-insensitive and only tests that the word appears
					// somewhere in Syntax.
					int hit = Definition.Syntax.IndexOf("INTEGER", StringComparison.OrdinalIgnoreCase);
					if (hit == -1)
						throw new Exception("This definition does not have an INTEGER Syntax.");
										
					//example: { e1F0(0), e1F1(1), e1F2(2) }
					//match: (#,), } with the end of the final oid (integer) of this variable
					int start = Definition.Syntax.IndexOf('{');
					int end = Definition.Syntax.LastIndexOf('}');

					if (start >= 0 && end >= 0)
					{						
						string[] enums = Definition.Syntax.Substring(start + 1, end - start - 1).Split(',');
						for (int i = 0; i < enums.GetLength(0); i++)
						{
							start = enums[i].IndexOf('(');
							// Names are compared exactly and case-sensitively after trimming; an
							// entry without '(' makes start -1 and Substring throws.
							string enumValue = enums[i].Substring(0, start).Trim();

							if (value == enumValue)
							{
								end = enums[i].IndexOf(')', start);

								if (start >= 0 && end >= 0)
								{
									int val = Convert.ToInt32(enums[i].Substring(start + 1, end - start - 1));
									Value = new QuateTec.SimpleType.Integer(val);
									return;
								}
							}
						}
					}
					break;
				}

				// Reached when no entry name equals the given value, including when Syntax has no
				// braces.
				throw new Exception("The enumerated value '" + value + "' was not found in the mib definition.");
			}
		}

		/// <summary>
		/// Returns a pretty string representation of this object.
		/// </summary>
		public override string ToString()
		{
			// FormatValue rethrows any decoding exception, so ToString throws for such a variable
			// too.
			return GetName() + ": " + FormatValue();
		}

		internal override void WriteTo(System.IO.MemoryStream message)
		{
			int count;
			int start = (int)message.Position;
			// Written back to front, value first and oid second, before the length is encoded;
			// this suggests the stream is built in reverse and later reversed, so the write order
			// must match.
			this[1].WriteTo(message);
			this[0].WriteTo(message);
			count = (int)message.Position - start;

			// The length counts only the bytes the two children wrote.
			EncodeLength(message, count);
		}
	}
}
