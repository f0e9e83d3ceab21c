using System;
using System.Text;
using System.IO;
using QuateTec;

namespace QuateTec.SimpleType
{
	/// <summary>
	/// A signed 32-bit integer value.
	/// </summary>
	[Serializable]
	public class Integer : SimpleTaggedType
	{
		public int Value;
		internal override AsnTag Tag
		{
			get { return AsnTag.Int; }
		}

		internal Integer()
		{
		}

		/// <summary>
		/// An empty content (length 0) decodes as zero.
		/// </summary>
		internal Integer(byte[] result, ref int offset) : base(result, ref offset)
		{
			Value = 0;
			if (m_Length <= 0) return; // Means value is zero
			// The first octet is cast to sbyte so the sign is extended into the high bits. For
			// example, FF 7F becomes -1, then -256 | 0x7F, giving -129.
			Value = (sbyte)result[offset++];
		    for (int i = 1; i < m_Length; ++i)
		    {
		        Value <<= 8;
		        Value |= result[offset++];
		    }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Integer"/> class.
		/// </summary>
		/// <param name="value">The value in string form.</param>
		public Integer(string value) : base()
		{
			Value = Convert.ToInt32(value);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Integer"/> class.
		/// </summary>
		/// <param name="value">The value.</param>
		public Integer(int value) : base()
		{
			Value = value;
		}

		/// <summary>
		/// Octets are written least significant first and the length follows them, so the stream is
		/// built back to front. For example, 300 writes 0x2C, then 0x01, then length 2.
		/// </summary>
		internal override void WriteTo(MemoryStream stream)
		{
			int val = Value;
			int octets = 1;
			// The magnitude decides how many octets are written: one more for each 8 bits beyond
			// the first 7, up to 4.
			int magnitude = val < 0 ? -val : val;
			uint c = (uint)magnitude >> 7;

			stream.WriteByte((byte)val);
			while (c != 0 && octets < 4)
			{
				val = val >> 8;
				stream.WriteByte((byte)val);
				++octets;
				c >>= 8;
			}

			EncodeLength(stream, octets);
		}

		public override string ToString()
		{
			return Value.ToString();
		}

		/// <summary>
		/// Returns this Integer as a formatted string.
		/// </summary>
		/// <param name="displayHint">A string to augment the text representation of the value.
		/// Possible values are:
		/// <UL>
		///   <LI>"x" for hexadecimal format</LI>
		///   <LI>"o" for octal format</LI>
		///   <LI>"b" for binary format</LI>
		///   <LI>"d-n" for decimal format with <c>n</c> representing the implied decimal position</LI>
		/// </UL>
		/// </param>
		public string ToString(string displayHint)
		{
			if (displayHint == "x")
			{
				return Value.ToString("x");
			}
			if (displayHint == "o")
			{
				return Convert.ToString(Value, 8);
			}
			if (displayHint == "b")
			{
				return Convert.ToString(Value, 2);
			}
			// "d-2" applied to 12345 gives "123.45". A scale longer than the digit string falls
			// back to plain decimal. A null hint throws here, after the equality checks.
			if (displayHint.StartsWith("d-") && (displayHint.Length > 2))
			{
				int scale = Convert.ToInt32(displayHint.Substring(2));
				string valueString = Value.ToString();
				if (scale <= valueString.Length)
				{
					return valueString.Insert(valueString.Length - scale, ".");
				}
			}
			return Value.ToString();
		}

		internal override TaggedType CreateCopy()
		{
			return new Integer(Value);
		}
	}

	/// <summary>
	/// A null value.
	/// </summary>
	[Serializable]
	public class Empty : SimpleTaggedType
	{
		internal override AsnTag Tag { get { return AsnTag.Null; } }

		internal Empty(byte[] result, ref int offset) : base (result, ref offset)
		{
		}

		public Empty()
		{
		}

		internal override TaggedType CreateCopy()
		{
			return new Empty();
		}

		public override string ToString()
		{
			return string.Empty;
		}
	}

	/// <summary>
	/// An object identifier.
	/// </summary>
	[Serializable]
	public class Id : Opaque
	{
		/// <summary>
		/// True only for the single-component id "0", which WriteTo encodes with a different
		/// trailer.
		/// </summary>
		bool IsOnlyZero;
		internal override AsnTag Tag
		{
			get { return AsnTag.Id; }
		}

		internal Id()
		{
		}

		internal Id(byte[] result, ref int offset) : base (result, ref offset)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Id"/> class.
		/// </summary>
		/// <param name="id">The object identifier.</param>
		public Id(string id) : base(EncodeBytes(id))
		{
			// Set after EncodeBytes has already validated and encoded the string.
			IsOnlyZero = id.Length == 1 && id == "0";
		}

		public override string ToString()
		{
			return EncodeString(Value, false);
		}

		static string EncodeString(byte[] raw, bool isOnly0or1)
		{
			int i = 0;
			uint firstOid = DecodeId(raw, ref i);
			// The first encoded component packs the first two arcs as X*40+Y. For example, 43
			// gives "1.3", and 180 gives c=2 with a second arc of 100, since arc 2 allows a second
			// arc above 39.
			uint c = Math.Min(2, (uint) (firstOid / 40U));
			if (isOnly0or1)
			{
				return c.ToString();
			}
			string s = c.ToString() + "." + (firstOid - (c * 40)).ToString();
			while (i < raw.Length)
			{
				s += "." + DecodeId(raw, ref i).ToString();
			}
			return s;
		}

		static string[] CheckOidString(string s)
		{
			if (s.Length == 1 && s == "0")
			{
				return new string[] {s};
			}
			string[] ss = s.Split(new char[] {'.'}, StringSplitOptions.RemoveEmptyEntries);
			// ITU-T->0, ISO->1, Joint ISO/TU->2
			if ((ss.Length < 2))
			{
				throw new ArgumentException("OID component count of " + ss.Length.ToString() +
				                            " is below minimum value of 2. '0.0' is the minimum value that may be encoded.");
			}
			if (ss.Length > 128)
			{
				throw new ArgumentException("OID component count of " + ss.Length.ToString() + " exceeds maximum value of 128.");
			}

			String oidstrSub0 = ss[0];
			switch (oidstrSub0)
			{
				case "0":
				case "1":
					if (Convert.ToUInt32(ss[1]) > 39)
					{ // 40/0x28
						throw new ArgumentException("Second OID component (" + ss[1] + ") must be 39 or less for a value of 0 or 1 for the first OID component.");
					}
					break;
				case "2":
					break;
				default:
					throw new ArgumentException("First OID component (" + ss[0] + ") must be a 0, 1, or 2.");
			}
			return ss;
		}

		/// <summary>
		/// Like the other types, content is written in reverse, followed by the trailer byte or the
		/// length.
		/// </summary>
		internal override void WriteTo(MemoryStream stream)
		{
			for (int i = Value.Length-1; i >= 0; --i)
			{
				stream.WriteByte(Value[i]);
			}
			if (IsOnlyZero)
			{
				stream.WriteByte((byte) Tag);
			}
			else
			{
				EncodeLength(stream, Value.Length);
			}
		}

		static object lockObjectEncBytes = new object();
		static byte[] EncodeBytes(string oidstr)
		{
			// The whole encode runs under one static lock, so concurrent Id constructions are
			// serialized.
			lock (lockObjectEncBytes)
			{
				try
				{
					string[] oidssa = CheckOidString(oidstr);

					uint[] oidIntegers = new uint[oidssa.Length - 1];
					// first two components of OID are encoded in a single component in BER
					int count = 0; // count of encoded bytes for allocation of destination OID encoding buffer
					if ((oidstr.Length == 1) && (oidstr == "0"))
					{
						oidIntegers = new uint[1];
						oidIntegers[0] = Convert.ToUInt32(oidssa[0]);
						count = 1;
					}
					else
					{
						oidIntegers[0] = (Convert.ToUInt32(oidssa[0]) * 40) + Convert.ToUInt32(oidssa[1]);
						// The rest of the components have a direct correspondence
						for (int i = 2; i < oidssa.Length; i++)
						{
							oidIntegers[i - 1] = Convert.ToUInt32(oidssa[i]);
						}

						foreach (uint id in oidIntegers)
						{
							uint c = id;
							// Each component takes one octet per started group of 7 bits. For
							// example, 200 needs 2 octets.
							++count;
							while ((c = c >> 7) != 0) ++count;
						}
					}

					byte[] oidBytes = new byte[count];
					for (int i = oidIntegers.Length - 1; i >= 0; --i)
					{
						// The buffer is filled from its end. The last octet of each component has
						// a clear high bit, and the earlier octets have 0x80 set, so 200 becomes
						// 81 48.
						oidBytes[--count] = (byte) (oidIntegers[i] & 0x7F);
						while ((oidIntegers[i] = oidIntegers[i] >> 7) != 0)
						{
							oidBytes[--count] = (byte)((oidIntegers[i] & 0x7F) + 0x80);
						}
					}

					// check
					if (EncodeString(oidBytes, oidssa.Length == 1) != oidstr)
					{
						throw new ArgumentException("Id string does not encode/decode properly.");
					}
	 
					return oidBytes;
				}
				catch (Exception e)
				{
					// Any failure, including a non-numeric or oversized arc from ToUInt32,
					// surfaces as ArgumentException with the cause as its inner exception.
					throw new ArgumentException("Id string <" + oidstr + "> cannot be encoded.", e);
				}
			}
		}

		static uint DecodeId(byte[] result, ref int i)
		{
			try
			{
				uint value = 0;
				// Each octet with its high bit set contributes 7 bits and continues the component.
				// The first octet with a clear bit ends it.
				for (int j = i; j < result.Length; j++)
				{  // Is sub-id made of one octet
					if ((result[j] & 0x80) == 0) break;
					value = (uint) (value | (result[i++] & 0x7F));
					value = value << 7;
				}
				if (i < result.Length)
					value = (uint) (value | (result[i++] & 0x7F));
				return value;
			}
			catch (Exception e)
			{
				throw new DecodingException(ErrorCode.InvalidIdEncoding, "Unable to decode Id.", e, result, i, null, 0);
			}
		}

		internal override TaggedType CreateCopy()
		{
			return new Id(ToString());
		}
	}

	/// <summary>
	/// A 32-bit, non-negative integer counter that advances from 0 to 4,294,967,295,
	/// then wraps back to zero, and then advances again.
	/// </summary>
	[Serializable]
	public class Counter : UIntegerBase
	{
		internal override AsnTag Tag
		{
			get { return AsnTag.Counter; }
		}

		private Counter() {}

		internal Counter(byte[] result, ref int offset) : base (result, ref offset)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Counter"/> class.
		/// </summary>
		/// <param name="count">The counter value.</param>
		public Counter(long count) : base(count)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Counter"/> class.
		/// </summary>
		/// <param name="count">The counter value.</param>
		public Counter(string count) : base(count)
		{
		}

		internal override TaggedType CreateCopy()
		{
			return new Counter(Value);
		}
	}

	/// <summary>
	/// A 32-bit value that will latch to the maximum value of '4,294,967,295' until
	/// reset by an external event.
	/// </summary>
	[Serializable]
	public class Gauge : UIntegerBaseDisplayHint
	{
		internal override AsnTag Tag
		{
			get { return AsnTag.GaugeOrUnsigned32; }
		}

		private Gauge() {}

		internal Gauge(byte[] result, ref int offset)
			: base (result, ref offset)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Gauge"/> class.
		/// </summary>
		/// <param name="value">The gauge value.</param>
		public Gauge(long value) : base(value)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Gauge"/> class.
		/// </summary>
		/// <param name="value">The gauge value.</param>
		public Gauge(string value) : base(value)
		{
		}

		internal override TaggedType CreateCopy()
		{
			return new Gauge(Value);
		}
	}

	/// <summary>
	/// Represents the time, in hundredths of a second, since some event.  For instance,
	/// <c>TimeTicks</c> might contain how much time has passed since an agent restart.
	/// </summary>
	[Serializable]
	public class TimeTicks : UIntegerBaseDisplayHint
	{
		/// <summary>
		/// One more than the largest 32-bit tick count.
		/// </summary>
		private const long m_MaxTimeTicks = 4294967296L;

		internal override AsnTag Tag
		{
			get { return AsnTag.TimeTicks; }
		}

		internal TimeTicks()
		{
		}

		internal TimeTicks(byte[] result, ref int offset)
			: base (result, ref offset)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TimeTicks"/> class.
		/// </summary>
		/// <param name="ticks">The number of ticks.</param>
		public TimeTicks(long ticks) : base(ticks)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TimeTicks"/> class.
		/// </summary>
		/// <param name="ticks">The number of ticks.</param>
		public TimeTicks(string ticks) : base(ticks)
		{
		}

		internal override TaggedType CreateCopy()
		{
			return new TimeTicks(Value);
		}
	}

	/// <summary>
	/// A NSAP address.
	/// </summary>
	[Serializable]
	public class Nsap : Opaque
	{
		internal override AsnTag Tag
		{
			get { return AsnTag.NsapAddress; }
		}

		private Nsap() {}

		internal Nsap(byte[] result, ref int offset)
			: base (result, ref offset)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Nsap"/> class.
		/// </summary>
		/// <param name="nsap">The nsap.</param>
		public Nsap(byte[] nsap) : base(nsap)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Nsap"/> class.
		/// </summary>
		/// <param name="value">The value.</param>
		public Nsap(string value) : base(Encoding.Default.GetBytes(value))
		{
		}

		internal override TaggedType CreateCopy()
		{
			return new Nsap((byte[])Value.Clone());
		}
	}

	/// <summary>
	/// A 64-bit, non-negative integer counter that advances from 0 to
	/// 18,446,744,073,709,551,615, and then wraps back to zero.
	/// </summary>
	[Serializable]
	public class Counter64 : SimpleTaggedType
	{
		public ulong Value;

		private Counter64() {}

		internal override AsnTag Tag
		{
			get { return AsnTag.Counter64; }
		}

		/// <summary>
		/// Octets are accumulated without sign extension, so a leading 0x00 pad octet adds nothing.
		/// </summary>
		internal Counter64(byte[] result, ref int offset) : base(result, ref offset)
		{
			Value = 0;
			if (m_Length <= 0) return; // Means value is zero
			for (int i = 0; i < m_Length; ++i)
			{
				Value <<= 8;
				Value |= result[offset++];
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Counter64"/> class.
		/// </summary>
		[CLSCompliant(false)]
		public Counter64(ulong count) : base()
		{
			Value = count;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Counter64"/> class.
		/// </summary>
		public Counter64(string count) : base()
		{
			Value = Convert.ToUInt64(count);
		}

		internal override void WriteTo(MemoryStream stream)
		{
			byte b;
			// c tracks the remaining significant bits so a value below 128 uses one octet. At most
			// 9 octets are written, the last a zero pad when the top bit of the value is set.
			ulong c = Value >> 7;
			ulong n = Value;
			int octets = 1;
			b = (byte)(n & 0xFF);
			stream.WriteByte(b);
			n >>= 8;
			while (c != 0 && octets < 9)
			{
				b = (byte)(n & 0xFF);
				stream.WriteByte(b);
				n >>= 8;
				++octets;
				c >>= 8;
			}
			EncodeLength(stream, octets);
		}

		public override string ToString()
		{
			return Value.ToString();
		}

		internal override TaggedType CreateCopy()
		{
			return new Counter64(Value);
		}
	}

	/// <summary>
	/// Represents a common <c>UnsignedBase</c> type with formatting functionality.
	/// </summary>
	[Serializable]
	public abstract class UIntegerBaseDisplayHint : UIntegerBase
	{
		internal UIntegerBaseDisplayHint()
		{
		}

		internal UIntegerBaseDisplayHint(byte[] result, ref int offset)
			: base (result, ref offset)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UIntegerBaseDisplayHint"/> class.
		/// </summary>
		/// <param name="value">The value.</param>
		public UIntegerBaseDisplayHint(long value) : base(value)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UIntegerBaseDisplayHint"/> class.
		/// </summary>
		/// <param name="value">The value.</param>
		public UIntegerBaseDisplayHint(string value) : base(value)
		{
		}

		/// <summary>
		/// Returns this instance of <c>UIntegerBaseDisplayHint</c> as a formatted string.
		/// </summary>
		/// <param name="displayHint">
		/// A string to augment the text representation of the value.
		/// Possible values are:
		/// <UL>
		///   <LI>"x" for hexadecimal format</LI>
		///   <LI>"o" for octal format</LI>
		///   <LI>"b" for binary format</LI>
		///   <LI>"d-n" for decimal format with <c>n</c> representing the implied decimal position</LI>
		/// </UL>
		/// </param>
		public string ToString(string displayHint)
		{
			if (displayHint == "x")
			{
				return Value.ToString("x");
			}
			if (displayHint == "o")
			{
				return Convert.ToString(Value, 8);
			}
			if (displayHint == "b")
			{
				return Convert.ToString(Value, 2);
			}
			if (displayHint.StartsWith("d-") && (displayHint.Length > 2))
			{
				int scale = Convert.ToInt32(displayHint.Substring(2));
				string valueString = Value.ToString();
				if (scale <= valueString.Length)
				{
					return valueString.Insert(valueString.Length - scale, ".");
				}
			}
			return Value.ToString();
		}
	}

	/// <summary>
	/// Represents a common <c>UInteger</c> type.
	/// </summary>
	[Serializable]
	public abstract class UIntegerBase : SimpleTaggedType
	{
		/// <summary>
		/// One more than the largest 32-bit value.
		/// </summary>
		internal const long maxUInt = 4294967296L;

		internal UIntegerBase()
		{
		}

		internal UIntegerBase(byte[] result, ref int offset) : base(result, ref offset)
		{
			Value = 0;
			if (m_Length <= 0) return; // Means value is zero
			// Octets are read unsigned and big-endian into a long, so a 5-octet encoding with a
			// 0x00 pad still yields a value up to 4,294,967,295.
			for (int i = 0; i < m_Length; ++i)
			{
				Value <<= 8;
				Value |= result[offset++];
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UIntegerBase"/> class.
		/// </summary>
		/// <param name="value">The value.</param>
		public UIntegerBase(long value)
			: base()
		{
			// Convert.ToUInt32 throws OverflowException for negatives and for values above
			// 4,294,967,295, so Value always starts in the 32-bit unsigned range.
			Value = Convert.ToUInt32(value);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UIntegerBase"/> class.
		/// </summary>
		/// <param name="value">The value.</param>
		public UIntegerBase(string value) : base()
		{
			Value = Convert.ToUInt32(value);
		}

		internal override void WriteTo(MemoryStream stream)
		{
			byte b;
			// Convert throws here if Value was later set outside the 32-bit unsigned range through
			// the public setter.
			uint c = Convert.ToUInt32(Value >> 7);
			uint n = Convert.ToUInt32(Value);
			int octets = 1;
			b = (byte)(n & 0xFF);
			stream.WriteByte(b);
			n >>= 8;
			while (c != 0 && octets < 5)
			{
				b = (byte)(n & 0xFF);
				stream.WriteByte(b);
				n >>= 8;
				++octets;
				c >>= 8;
			}
			EncodeLength(stream, octets);
		}

		/// <summary>
		/// Gets or sets the value of this instance.
		/// </summary>
		public long Value { get; set; }

		public override string ToString()
		{
			return Value.ToString();
		}
	}

	/// <summary>
	/// A 32-bit value for use when evaluating <c>UnsignedBase</c> data type.  Value ranges from
	/// 0 to 4,294,967,295 decimal.
	/// </summary>
	[Serializable]
	public class UInteger : UIntegerBaseDisplayHint
	{
		private UInteger() {}
		internal override AsnTag Tag
		{
			get { return AsnTag.UInteger32; }
		}

		internal UInteger(byte[] result, ref int offset)
			: base (result, ref offset)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UInteger"/> class.
		/// </summary>
		/// <param name="value">The value.</param>
		public UInteger(long value) : base(value) {}

		/// <summary>
		/// Initializes a new instance of the <see cref="UInteger"/> class.
		/// </summary>
		/// <param name="value">The value.</param>
		public UInteger(string value) : base(value)
		{
		}

		internal override TaggedType CreateCopy()
		{
			return new UInteger(Value);
		}
	}

	/// <summary>
	/// An exception condition which means that the agent does not possess the ability to
	/// implement a particular object.
	/// </summary>
	[Serializable]
	public class NoSuchObject : SimpleTaggedType
	{
		/// <summary>
		/// Decoded and encoded under the context-specific tag rather than a universal one.
		/// </summary>
		internal override AsnTag Tag { get { return AsnTag.ContextSpecific; } }

		internal NoSuchObject(byte[] result, ref int offset) : base(result, ref offset)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NoSuchObject"/> class.
		/// </summary>
		public NoSuchObject()
		{
		}

		internal override TaggedType CreateCopy()
		{
			return new NoSuchObject();
		}
	}

	/// <summary>
	/// An exception condition which means that the agent does not possess the ability to
	/// implement a particular object instance.
	/// </summary>
	[Serializable]
	public class NoSuchInstance : SimpleTaggedType
	{
		internal override AsnTag Tag { get { return AsnTag.NoSuchInstance; } }

		internal NoSuchInstance(byte[] result, ref int offset) : base (result, ref offset)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NoSuchInstance"/> class.
		/// </summary>
		public NoSuchInstance()
		{
		}

		internal override TaggedType CreateCopy()
		{
			return new NoSuchInstance();
		}
	}
}
