using System;
using System.Net;

namespace QuateTec.SimpleType
{
  /// <summary>
  /// Implement the IpAddress value.
  /// </summary>
  [Serializable]
  public class IpAddress : Opaque
  {
    internal override AsnTag Tag => global::AsnTag.Application;

    private IpAddress()
    {
    }

    internal IpAddress(byte[] b, ref int index) : base(b, ref index)
    {
      // A wrong length is recorded rather than thrown, so decoding of the rest of the message can
      // continue.
      if (Value.Length != 4)
      {
        m_DecodingException = new DecodingException(ErrorCode.InvalidLength, b, index, (IPEndPoint)null);
      }
    }

    /// <summary>
    /// The constructor to use unless you understand the need for all of the other constructors.
    /// </summary>
    /// <param name="address">A string representation of the IpAddress.</param>
    public IpAddress(string address) : base(ParseAddress(address))
    {
    }

    private static byte[] ParseAddress(string address)
    {
      byte[] result = new byte[4];
      try
      {
        // Only the first four parts are read, so extra parts like "1.2.3.4.5" are accepted and
        // ignored.
        string[] parts = address.Split('.');

        for (int i = 0; i < 4; i++)
        {
          // Each part must fit in 0 to 255, otherwise Convert.ToByte fails and an
          // ArgumentException is thrown.
          result[i] = Convert.ToByte(parts[i]);
        }
      }
      catch (Exception innerException)
      {
        throw new ArgumentException("address: IP Address format must be of type xxx.xxx.xxx.xxx.", innerException);
      }
      return result;
    }

    /// <summary>
    /// Get a string representation of the Ip Address value.
    /// </summary>
    public override string ToString()
    {
      if (Value.Length != 4)
      {
        throw new DecodingException(ErrorCode.InvalidLength, Value, 0, (IPEndPoint)null);
      }
      return Value[0] + "." + Value[1] + "." + Value[2] + "." + Value[3];
    }

    /// <summary>
    /// Copying through the text form throws when the value does not have exactly four bytes.
    /// </summary>
    internal override TaggedType CreateCopy() => new IpAddress(ToString());
  }
}
