using System;
using System.Text;
using System.IO;

namespace QuateTec.SimpleType
{
  /// <summary>
  /// Implement the Opaque value.
  /// </summary>
  /// <remarks>
  /// This is a gateway mechanism to support ObjectSyntax values not supported in a community based SNMP version.
  /// </remarks>
  [Serializable]
  public class Opaque : SimpleTaggedType
  {
    internal override AsnTag Tag => global::AsnTag.Opaque;

    private static char[] hexDigits = new char[]{'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f'};

    /// <summary>
    /// Value of the Opaque
    /// </summary>
    public byte[] Value;

    internal Opaque()
    {
    }

    internal Opaque(byte[] b, ref int index) : base(b, ref index)
    {
      // The base constructor leaves m_Length as the content length and index at the first content
      // byte.
      Value = new byte[m_Length];
      Array.Copy(b, index, Value, 0, m_Length);
      // Advancing index lets the caller continue decoding right after this value.
      index += m_Length;
    }

    /// <summary>
    /// The constructor to use unless you understand the need for all of the other constructors.
    /// </summary>
    /// <param name="value">The value of the Opaque.</param>
    public Opaque(byte[] value)
    {
      if (value == null)
      {
        throw new ArgumentNullException();
      }

      Value = value;
    }

    /// <summary>
    /// To use with extreme caution due to the lack of an IsoLatin1 Encoding class. Assumes Encoding.Default is correct character set.
    /// </summary>
    public Opaque(string value)
    {
      // A null string is not rejected here, unlike the byte array constructor.
      Value = Encoding.Default.GetBytes(value);
    }

    /// <summary>
    /// Get a string representation of the Opaque.
    /// </summary>
    /// <remarks>
    /// To use with extreme caution due to the lack of an IsoLatin1 Encoding class. Assumes Encoding.Default is correct character set.
    /// </remarks>
    public override string ToString()
    {
      return Encoding.Default.GetString(Value, 0, Value.Length);
    }

    /// <summary>
    /// Get a hex string representation of the value.
    /// </summary>
    /// <remarks>
    /// <para>The character to delimit the ouput must be specified.</para>
    /// </remarks>
    public string ToHexString(string delimiter)
    {
      // Capacity is exact, for example 3 bytes with ":" gives 6 hex digits plus 2 delimiters, 8
      // characters.
      StringBuilder sb = new StringBuilder(Value.Length == 0 ? 0 : Value.Length * 2 + delimiter.Length * (Value.Length - 1));
      for (int i = 0; i < Value.Length; i++)
      {
        // The high nibble comes first, so 0x3F becomes "3f" in lowercase.
        sb.Append(hexDigits[Value[i] >> 4]);
        sb.Append(hexDigits[Value[i] & 15]);
        // A delimiter goes only between bytes, never after the last one.
        if (i != (Value.Length - 1))
        {
          sb.Append(delimiter);
        }
      }
      return sb.ToString();
    }

    internal override void WriteTo(MemoryStream ms)
    {
      // Bytes are written last to first and the length follows them, so the stream is built back
      // to front.
      for (int i = Value.Length - 1; i >= 0; i--)
      {
        ms.WriteByte(Value[i]);
      }
      EncodeLength(ms, Value.Length);
    }

    /// <summary>
    /// The copy has its own array, so changing a byte in one does not show in the other.
    /// </summary>
    internal override TaggedType CreateCopy() => new Opaque((byte[])Value.Clone());
  }
}
