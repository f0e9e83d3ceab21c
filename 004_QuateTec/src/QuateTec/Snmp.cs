using QuateTec.SimpleType;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace QuateTec 
{
	#region Passwords class
	/// <summary>
	/// Holds SNMP passwords and caches the keys derived from them. The cache fields change on each
	/// key request with new parameters, so an instance is not meant to be shared across concurrent
	/// key requests.
	/// </summary>
	public class Passwords
	{
		private byte[] md5AuthenticationKey;
		private byte[] shaAuthenticationKey;
		private byte[] md5PrivacyKey;
		private byte[] shaPrivacyKey;
		private byte[] lastSecurityParameters;

		public readonly string AuthenticationPassword;
		public readonly AuthenticationProtocol AuthenticationProtocol;

		public readonly string PrivacyPassword;
		public readonly PrivacyProtocol PrivacyProtocol;
		
		/// <summary>
		/// Validate runs before any field is set, so an invalid combination never produces an
		/// instance.
		/// </summary>
		public Passwords(string authenticationPassword, AuthenticationProtocol authenticationProtocol, string privacyPassword, PrivacyProtocol privacyProtocol) 
		{
			Validate(authenticationPassword, authenticationProtocol, privacyPassword, privacyProtocol);
			AuthenticationPassword = authenticationPassword;
			this.AuthenticationProtocol = authenticationProtocol;
			PrivacyPassword = privacyPassword;
			this.PrivacyProtocol = privacyProtocol;
		}

		/// <summary>
		/// Authentication only; privacy is fixed to None with an empty password.
		/// </summary>
		public Passwords(string authenticationPassword, AuthenticationProtocol authenticationProtocol) 
		{
			PrivacyProtocol privacyProtocol = QuateTec.PrivacyProtocol.None;
			string privacyPassword = string.Empty;
			
			Validate(authenticationPassword, authenticationProtocol, privacyPassword, privacyProtocol);
			AuthenticationPassword = authenticationPassword;
			this.AuthenticationProtocol = authenticationProtocol;
			PrivacyPassword = privacyPassword;
			this.PrivacyProtocol = privacyProtocol;
		}
		
		/// <summary>
		/// Neither authentication nor privacy; both passwords are empty.
		/// </summary>
		public Passwords() 
		{
			AuthenticationProtocol authenticationProtocol = QuateTec.AuthenticationProtocol.None;
			string authenticationPassword = string.Empty;
			
			PrivacyProtocol privacyProtocol = QuateTec.PrivacyProtocol.None;
			string privacyPassword = string.Empty;
			
			Validate(authenticationPassword, authenticationProtocol, privacyPassword, privacyProtocol);
			AuthenticationPassword = authenticationPassword;
			this.AuthenticationProtocol = authenticationProtocol;
			PrivacyPassword = privacyPassword;
			this.PrivacyProtocol = privacyProtocol;
		}
	
		/// <summary>
		/// Enforces the allowed combinations. A protocol other than None needs a non-empty
		/// password, None forbids one, and privacy needs authentication. Null and empty passwords
		/// count the same.
		/// </summary>
		internal void Validate(string authenticationPassword, AuthenticationProtocol authenticationProtocol, string privacyPassword, PrivacyProtocol privacyProtocol) 
		{
			bool authPasswordIsValid = false;
			if (authenticationProtocol != QuateTec.AuthenticationProtocol.None) 
			{
				if (string.IsNullOrEmpty(authenticationPassword)) 
				{
					throw new ArgumentException("authenticationPassword must be set if authenticationProtocol is not None.","authenticationPassword");
				}
				else 
				{
					authPasswordIsValid = true;
				}
			}
			else 
			{
				if (!string.IsNullOrEmpty(authenticationPassword)) 
				{
					throw new ArgumentException("authenticationPassword must not be set if authenticationProtocol is None.","authenticationPassword");
				}
			}

			// Privacy is checked after authentication because it depends on authPasswordIsValid.
			if (privacyProtocol != QuateTec.PrivacyProtocol.None) 
			{
				if (string.IsNullOrEmpty(privacyPassword)) 
				{
					throw new ArgumentException("privacyPassword must be set when privacyProtocol is not None.","privacyPassword");
				}
				else if (!authPasswordIsValid)
				{
					throw new ArgumentException("AuthenticationPassword and AuthenticationProtocol must be set when a privacy protocol is in use.");
				}
			}
			else 
			{
				if (!string.IsNullOrEmpty(privacyPassword)) 
				{
					throw new ArgumentException("privacyPassword must not be set if privacyProtocol is None.","privacyPassword");
				}
			}		
		}
		
		/// <summary>
		/// Keys are cached per msgSecurityParameters, one slot per hash algorithm. Only
		/// None/unknown protocols throw NotImplementedException.
		/// </summary>
		internal byte[] GetAuthenticationKey(AuthenticationProtocol authenticationProtocol, byte[] msgSecurityParameters)
		{
			// All four cached keys derive from the same parameters, so a change to any byte clears
			// every one of them. The parameters are copied so that later changes to the caller's
			// array cannot make a stale cache look valid.
			if (!MatchesLastSecurityParameters(msgSecurityParameters))
			{ 
				md5AuthenticationKey = null;
				shaAuthenticationKey = null;
				md5PrivacyKey = null;
				shaPrivacyKey = null;
				lastSecurityParameters = new Byte[msgSecurityParameters.Length];
				msgSecurityParameters.CopyTo(lastSecurityParameters, 0);
			}
			
			if (authenticationProtocol == QuateTec.AuthenticationProtocol.Md5)
			{
				if (md5AuthenticationKey == null)
				{
					// The password bytes come from Encoding.Default, so a non-ASCII password can
					// give different keys on machines with different code pages.
					md5AuthenticationKey = this.LocalizeKey(new MD5CryptoServiceProvider(), Encoding.Default.GetBytes(AuthenticationPassword), msgSecurityParameters);
				}
				return md5AuthenticationKey;
			}
			else if (authenticationProtocol == QuateTec.AuthenticationProtocol.Sha)
			{
				if (shaAuthenticationKey == null)
				{
					shaAuthenticationKey = this.LocalizeKey(new SHA1CryptoServiceProvider(), Encoding.Default.GetBytes(AuthenticationPassword), msgSecurityParameters);
				}
				return shaAuthenticationKey;
			}
			else
			{
				throw new NotImplementedException("Unknown AuthenticationProtocol: " + authenticationProtocol.ToString());
			}
		}

		/// <summary>
		/// Shares the cache reset with GetAuthenticationKey. Whichever of the two runs first with
		/// new parameters clears both kinds of key.
		/// </summary>
		internal byte[] GetPrivacyKey(AuthenticationProtocol authenticationProtocol, PrivacyProtocol privacyProtocol, byte[] msgSecurityParameters)
		{
			if (!MatchesLastSecurityParameters(msgSecurityParameters))
			{ 
				md5AuthenticationKey = null;
				shaAuthenticationKey = null;
				md5PrivacyKey = null;
				shaPrivacyKey = null;
				lastSecurityParameters = new Byte[msgSecurityParameters.Length];
				msgSecurityParameters.CopyTo(lastSecurityParameters, 0);
			}
		
			if (authenticationProtocol == QuateTec.AuthenticationProtocol.Md5)
			{
				if (md5PrivacyKey == null)
				{
					md5PrivacyKey = this.LocalizePrivacyKey(new MD5CryptoServiceProvider(), privacyProtocol, msgSecurityParameters);
				}
				return md5PrivacyKey;
			}
			else if (authenticationProtocol == QuateTec.AuthenticationProtocol.Sha)
			{
				if (shaPrivacyKey == null)
				{
					shaPrivacyKey = this.LocalizePrivacyKey(new SHA1CryptoServiceProvider(), privacyProtocol, msgSecurityParameters);
				}
				return shaPrivacyKey;
			}
			else
			{
				throw new NotImplementedException("Unknown AuthenticationProtocol: " + authenticationProtocol.ToString());
			}		
		}

		/// <summary>
		/// Returns the localized privacy key followed by an extension of the same length. That is
		/// 32 bytes with MD5 and 40 with SHA-1. Callers take whatever prefix their cipher needs.
		/// </summary>
		internal byte[] LocalizePrivacyKey(HashAlgorithm hash, PrivacyProtocol privacyProtocol, byte[] msgSecurityParameters) 
		{
			// Calculate the localized privacy key;
			byte[] localizedPrivacyKey = this.LocalizeKey(hash, Encoding.Default.GetBytes(PrivacyPassword), msgSecurityParameters);    
			byte[] privacyExtension = null;
			// The choice rests on the enum member's name. A new AES member must start with "Aes",
			// and any other member gets the DES path.
			if (privacyProtocol.ToString().StartsWith("Aes"))
			{
				// Generate the privacy extension key for AES.
				hash.Initialize();
				hash.ComputeHash(localizedPrivacyKey);
				privacyExtension = hash.Hash;
			}
			else
			{
				// Generate the privacy extension key for DES.
				privacyExtension = this.LocalizeKey(hash, localizedPrivacyKey, msgSecurityParameters);
			}

			// Combine the localized privacy key and the localized privacy key extension for output.
			byte[] output = new byte[localizedPrivacyKey.Length + privacyExtension.Length];
			// The key comes first and the extension second. Callers depend on this order when they
			// slice the result.
			Array.Copy(localizedPrivacyKey,0,output,0,localizedPrivacyKey.Length);
			Array.Copy(privacyExtension,0,output,localizedPrivacyKey.Length,privacyExtension.Length);

			return output;
		}
		
		/// <summary>
		/// Compares byte by byte. It returns false when nothing is cached yet or the lengths
		/// differ. i reaches length only if no byte differed.
		/// </summary>
		private bool MatchesLastSecurityParameters(byte[] msgSecurityParameters)
		{
			bool isMatch = false;
			if (lastSecurityParameters != null && lastSecurityParameters.Length == msgSecurityParameters.Length)
			{
				int length = lastSecurityParameters.Length;
				int i = 0;
				for(;i < length; i++)
				{
					if (lastSecurityParameters[i] != msgSecurityParameters[i])
					{
						break;
					}
				}
				if (i == length)
				{
					isMatch = true;
				}
			}
			return isMatch;
		}
		
		/// <summary>
		/// Turns a password into a key bound to msgSecurityParameters. The password is repeated to
		/// fill 1,048,576 bytes (16,384 blocks of 64) and hashed. Then digest ‖
		/// msgSecurityParameters ‖ digest is hashed again. An empty or null password returns null
		/// rather than a key.
		/// </summary>
		internal byte[] LocalizeKey(HashAlgorithm hash, byte[] password, byte[] msgSecurityParameters) 
		{
			if (password == null || password.Length == 0) 
			{
				return null;
			}
			else 
			{
				// The same HashAlgorithm instance is reused for both hashing passes, so it must be
				// reset before each one.
				hash.Initialize();

				byte[] buffer = new byte[64];
				int idx = 0;
				int k = 0;
				int passwordLengh = password.Length;
				for (; k < (1048576); k += 64)
				{
					for (int i = 0; i < 64; i++)
					{
						// idx runs on across blocks, so the password cycles without restarting at
						// each block. With a 3-byte password, the second block starts at its
						// second byte because 64 mod 3 is 1.
						buffer[i] = password[idx % passwordLengh];
						idx++;
					}
					hash.TransformBlock(buffer, 0, 64, buffer, 0);
				}
				// An empty final block only closes the hash; all data went through TransformBlock.
				// hash.Hash is readable only after this call.
				hash.TransformFinalBlock(buffer, 0, 0);

				int locator = hash.HashSize / 8;

				// The buffer is sized as two digests plus the parameters. For MD5 (16 bytes) and
				// 12 bytes of parameters that is 16 + 12 + 16 = 44 bytes.
				buffer = new byte[2 * locator + msgSecurityParameters.Length];
				hash.Hash.CopyTo(buffer, 0);
				msgSecurityParameters.CopyTo(buffer, locator);
				hash.Hash.CopyTo(buffer, locator + msgSecurityParameters.Length);

				hash.Initialize();
				hash.ComputeHash(buffer, 0, buffer.Length);

				return hash.Hash;
			}
		}
	}
	#endregion

#region TaggedType Abstract Base Class
	/// <summary>
	/// Abstract class representing one of several subclasses which can be included within <see cref="SnmpPdu">Snmp protocol data units</see>. 
	/// </summary>
	/// <remarks>
	/// <para><see cref="TaggedType"/> is an Abstract class which outlines the underlying structure of <b>Snmp</b> tagged types.  It also holds functionality common to all tagged types such as encoding, decoding and output formatting.</para>
	/// <para>Tagged types can be grouped into two categories <see cref="SimpleTaggedType">simple</see> and <see cref="ComplexTaggedType">complex</see>.</para>
	/// <para>Supported tagged data types are encoded according to the <b>Basic Encoding Rules</b> or <b>B.E.R.</b>, which are discussed along with specific notation conventions in the <see href="SNMPv1.htm">class summary</see>.  Additional notational information specific to the <see cref="TaggedType">tagged type</see> family of classes can be found in the class summary for each specific type.</para>
	/// </remarks>
	public abstract class TaggedType
	{
		// Length of the encoded type, used to validate the expected length during deserialization.
		internal int encodedLength;

		/// <summary>
		/// When overridden the <see cref="TagByte">byte flag</see> which identifies the type.
		/// </summary>
		internal abstract TagByte TagByte {get;}

		/// <summary>
		/// Creates a copy of this <see cref="TaggedType"/>.
		/// </summary>
		/// <returns>Copy of this <see cref="TaggedType"/>.</returns>
		internal abstract TaggedType Copy();

		/// <summary>
		/// Inspects the <see cref="TagByte">TagByte</see> of a serialized <see cref="TaggedType">tagged type</see> to determine its <b>type</b> and generates an instance of that type by calling the appropriate constructor. 
		/// </summary>
		/// <param name="bytes">Serialized data received from an <b>Snmp</b> agent.</param>
		/// <param name="position">A unit of measurement used to track the decoding position within the rawBytes of the received message for both the <b>TaggedType</b> class and other classes along the inheritance chain.</param>
		/// <exception cref="DecodingException">Thrown when the decoding operation encounters invalid data which will not support successful decoding or the tag byte indicates an unsupported data type.  The <see cref="DecodingException.Errors">Errors</see> field will contain the reason the exception occurred.</exception>
		internal static TaggedType Decode(byte[] bytes, ref int position, MibNodes mibNodes) 
		{
			// Dispatches on the tag without moving position. Each constructor consumes the tag
			// itself. Several subtypes share a base layout and differ only by tag, so the tag
			// alone picks the class.
			TagByte tag = (TagByte)bytes[position];
			switch (tag)
			{
				case TagByte.Int:
				return new Integer(bytes, ref position);
			
				case TagByte.OctetString:
				return new OctetString(bytes, ref position);
			
				case TagByte.Null:
				return new Empty(bytes, ref position);
			
				case TagByte.Application:
				return new IpAddress(bytes, ref position);
			
				case TagByte.Id:
				return new Id(bytes, ref position);
			
				case TagByte.Sequence:
				{
					return Sequence.hr(bytes, ref position, mibNodes);
				}
				
				case TagByte.SetOf:
				return new SetOf(bytes, ref position, mibNodes);

				// Every PDU tag here goes to the same constructor along with mibNodes.
				case TagByte.Get:
				case TagByte.GetNext:
				case TagByte.Response:
				case TagByte.Set:
				case TagByte.Trap:
				case TagByte.GetBulk:
				case TagByte.Inform:
				case TagByte.Notification:
				case TagByte.Report:
				return new j.ak(bytes, ref position, mibNodes);
			
				case TagByte.Counter:
				return new Counter(bytes, ref position);
			
				case TagByte.Gauge:
				return new Gauge(bytes, ref position);
			
				case TagByte.TimeTicks:
				return new TimeTicks(bytes, ref position);
			
				case TagByte.Opaque:
				return new Opaque(bytes, ref position);
			
				case TagByte.Nsap:
				return new Nsap(bytes, ref position);
			
				case TagByte.Counter64:
				return new Counter64(bytes, ref position);
			
				case TagByte.UInt:
				return new UInteger(bytes, ref position);
		
				case TagByte.ContextSpecific:
				return new NoSuchObject(bytes, ref position);
			
				case TagByte.NoSuchInstance:
				return new NoSuchInstance(bytes, ref position);
			
				case TagByte.EndOfMibView:
				return new EndOfMibView(bytes, ref position);
			
				// An unknown tag stops decoding of the whole message here.
				default:
				throw new DecodingException(ErrorCode.TagNotSupported, bytes, position, null);
			}
		}

		/// <summary>
		/// Used for values built locally; encodedLength stays 0 and is never read on that path.
		/// </summary>
		internal TaggedType()
		{
		}

		/// <summary>
		/// Expects position on the tag byte. It steps over the tag and the length bytes, so
		/// afterwards position points at the first content byte and encodedLength holds the content
		/// size.
		/// </summary>
		internal TaggedType(byte[] bytes, ref int position) 
		{
			position++;
			if (position >= bytes.Length)
			{
				throw new DecodingException(ErrorCode.IncompleteMessage, bytes, position, null);
			}
			encodedLength = bytes[position++];

			// In long form the low 7 bits give the number of length bytes that follow, read
			// big-endian. For example, 82 01 2C gives 300. More than 4 bytes cannot fit in an int,
			// so it is rejected before reading.
			if (encodedLength > 128) 
			{
				int byteCount = encodedLength & 0x7f, i;
				if (byteCount > 4)
				{
					throw new DecodingException(ErrorCode.InvalidLength, bytes, position, null);
				}
				if (byteCount > bytes.Length - position)
				{
					throw new DecodingException(ErrorCode.IncompleteMessage, bytes, position, null);
				}
				encodedLength = 0;
				for (i = 0; i < byteCount; i++) 
				{
					encodedLength <<= 8;
					encodedLength |= bytes[position++];
				}
				// With four length bytes the first one can set the sign bit. A negative result
				// here means the length exceeded int.MaxValue.
				if (encodedLength < 0)
				{
					throw new DecodingException(ErrorCode.InvalidLength, bytes, position, null);
				}
			}
			else if (encodedLength == 128)
			{
				// A lone 0x80 marks the indefinite form and is kept as -1. The check below lets -1
				// through, so every subclass sees it as a negative length.
				encodedLength = -1;
			}

			// Guarantees the declared content fits in the remaining bytes, so subclasses can read
			// encodedLength bytes without a bounds check.
			if (encodedLength > bytes.Length - position) 
			{
				throw new DecodingException(ErrorCode.IncompleteMessage, bytes, position, null);
			}
		}

		/// <summary>
		/// Writes the length and then the tag in reverse order, because Encode flips the whole
		/// stream afterwards. Lengths under 128 take one byte. Longer lengths are written low byte
		/// first and then 0x80 | byteCount. For example, 300 (0x012C) is written as 2C 01 82 tag
		/// and comes out as tag 82 01 2C.
		/// </summary>
		internal void WriteHeader(MemoryStream stream, int length)
		{
			if (length < 128) 
			{
				stream.WriteByte((byte)length);
			}
			else 
			{
				byte count = 0;
				while (length > 0) 
				{
					stream.WriteByte((byte)length);
					length >>= 8;
					count++;
				}
				stream.WriteByte((byte)(0x80 | count));
			}

			// The tag has to be written last so that it ends up first after Encode reverses the
			// bytes.
			stream.WriteByte((byte)this.TagByte);
		}

		internal virtual void EncodeTo(MemoryStream stream)
		{
			// Types without content encode as tag followed by a zero length.
			this.WriteHeader(stream, 0);
		}

		/// <summary>
		/// Encodes a <see cref="TaggedType"/> according to the <b>Basic Encoding Rules</b>.
		/// </summary>
		/// <returns>A byte[] of bytes containing the encoded <see cref="TaggedType"/> value.</returns>
		public byte[] Encode() 
		{
			// Every EncodeTo writes its bytes back to front: content last byte first, then the
			// length, then the tag. This loop reverses the stream so the result reads tag, length,
			// content. GetBuffer can return a buffer longer than the data, so only the first
			// instance.Length bytes are read.
			MemoryStream instance = new MemoryStream();
			this.EncodeTo(instance);
			byte[] messageBytes = new byte[instance.Length];
			byte[] encodedTypes = instance.GetBuffer();
			for (int i = (int)instance.Length - 1, j = 0; i >= 0; i--, j++)
			{
				messageBytes[j] = encodedTypes[i];
			}
			return messageBytes;
		}
	}
	#endregion

#region Abstract SimpleTaggedType Base Class
	/// <summary>
	/// <see cref="TaggedType">Tagged type</see> class for all <see cref="SimpleTaggedType">simple tagged types.</see>
	/// </summary>
	public abstract class SimpleTaggedType : TaggedType
	{
		/// <summary>
		/// Creates a <see cref="SimpleTaggedType"/> instance by inspecting the <see cref="TaggedType.TagByte">TagByte</see> of the serialized message.
		/// </summary>
		/// <param name="bytes">Serialized data received from an <b>Snmp</b> agent.</param>
		/// <param name="position">A unit of measurement used to track the decoding position within the rawBytes of the received message for both the <b>SimpleTaggedType</b> class and other classes along the inheritance chain.</param>
		/// <exception cref="DecodingException">The exception thrown base on information provided within the message.</exception>
		internal SimpleTaggedType(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
		}

		internal SimpleTaggedType()
		{
		}
	}
	#endregion
}

namespace QuateTec.SimpleType
{
#region Integer class
	/// <summary>
	/// Represents a <b>signed integer</b> used within <b>Snmp</b> protocol data units.
	/// </summary>
	/// <remarks>
	/// <para><b>Integer</b> is a subclass of <see cref="SimpleTaggedType"/> and can be used to request a value from an <b>Snmp</b> agent or to set a value provided it exists within the <see cref="CommunityPermissions">community</see> address space of the <see cref="SnmpEngine">agent.</see></para>
	/// <para><b>Integer Values</b><br></br>
	/// Represents 32 bit <b>signed integers</b> (<b>-2,147,483,648</b> to <b>2,147,483,647</b>) and corresponds with the Snmp data type <b>INTEGER</b></para>
	/// </remarks>
    public sealed class Integer : SimpleTaggedType
    {
		/// <summary>
		/// The value of the <b>Integer</b> object.
		/// </summary>
		public readonly int Value;

		/// <summary>
		/// The constant value <see cref="TagByte.Int">TagByte.Int</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.Int; } }
		/// <summary>
		/// Creates a <see cref="Integer"/> by deserializing a sequence decoring an integer.
		/// </summary>
		/// <param name="bytes">Serialized data received from an <b>Snmp</b> agent.</param>
		/// <param name="position">A unit of measurement used to track the decoding position within the rawBytes of the received message for both the <b>Id</b> class and other classes along the inheritance chain.</param>
		/// <exception cref="DecodingException">Thrown when the decoding operation encounters invalid data which will not support successful decoding.  The <see cref="DecodingException.Errors">Errors</see> field will contain the reason the exception occurred.</exception>
		internal Integer(byte[] bytes, ref int position) : base(bytes, ref position)
		{
			Value = 0;
			// More than 4 content bytes cannot fit in an int.
			if (this.encodedLength > 4) 
			{
				throw new DecodingException(ErrorCode.InvalidLength, bytes, position, null);
			}

			if (encodedLength > 0) 
			{
				byte i;
				// The first byte is sign-extended through sbyte, and the rest are shifted in
				// big-endian. For example, FF 7F decodes as -129. A zero length leaves Value at 0.
				Value = (int)((sbyte)bytes[position++]);
				for (i = 1; i < encodedLength; i++) 
				{
					Value <<= 8;
					Value |= bytes[position++];
				}
			}
		}
		/// <summary>
		/// Creates an <b>Integer</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="value">The starting value of the <b>Integer</b> instance.</param>
        public Integer(string value)
        {
			Value = Convert.ToInt32(value);
        }

		/// <summary>
		/// Creates an <b>Integer</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="value">The starting value of the <b>Integer</b> instance.</param>
		public Integer(int value)
		{
			Value = value;
		}
		/// <summary>
		/// Writes at least one byte and at most four, low byte first. d counts how many more bytes
		/// the magnitude needs beyond 7 bits. For example, 200 gives d = 1, writes C8 then 00, and
		/// encodes as 00 C8 with length 2.
		/// </summary>
		internal override void EncodeTo(MemoryStream stream) 
		{
			int b = Value;
			int c = 1;
			uint d = ((uint)((b < 0) ? -b : b)) >> 7;
			stream.WriteByte((byte)b);
			for (; (d != 0) && (c < 4); c++, d >>= 8) 
			{
				stream.WriteByte((byte)(b >>= 8));
			}

			this.WriteHeader(stream, c);
		}

		/// <summary>
		/// Returns the integer value as a string.
		/// </summary>
		/// <returns>String representation of the integer.</returns>
		public override string ToString()
		{
			return Value.ToString();
		}

		internal override TaggedType Copy()
		{
			return new Integer(Value);
		}
	}
	#endregion

#region Opaque class
	/// <summary>
	/// <see cref="TaggedType"/> used to represent the <see href="SnmpBerTrace.htm">Snmp type Opaque</see>.
	/// </summary>
	/// <remarks>
	/// <para><b>Opaque</b> is a <see cref="TaggedType">tagged type</see> used to represent primitive or IP network address type data that is received as an encoded <b>octet string</b> that is not to be interpreted by the management station.  <b>Opaque</b> is primarily used for message comparison.</para>
	/// <para><b>Opaque values</b><br></br>
	/// <b>Opaque values</b> can include any <b>Snmp</b> type or be altnogether different.  A sequence of bytes between length 0 and 65535.  Opaque corresponds with the Snmp data type <b>String</b>.</para>
	/// </remarks>
	public class Opaque : SimpleTaggedType
	{
		/// <summary>
		/// The byte[] value of the <b>Opaque</b> instance.
		/// </summary>
		public readonly byte[] Value;
		
		/// <summary>
		/// The constant value <see cref="TagByte.Opaque">TagByte.Opaque</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.Opaque; } }

		/// <summary>
		/// Creates a <see cref="Opaque"/> by deserializing a octet string which contains opaque data.
		/// </summary>
		/// <param name="bytes">Serialized data received from an <b>Snmp</b> agent.</param>
		/// <param name="position">A unit of measurement used to track the decoding position within the rawBytes of the received message for both the Opaque class and other classes along the inheritance chain.</param>
		/// <exception cref="DecodingException">Thrown when the decoding operation encounters invalid data which will not support successful decoding.  The DecodingException.Errors field will contain the reason the exception occurred.</exception>
		internal Opaque(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
			// Advancing position past the content leaves it on the next tag for the following
			// Decode.
			Value = new byte[encodedLength];
			Array.Copy(bytes, position, Value, 0, encodedLength);
			position += encodedLength;
		}

		/// <summary>
		/// Creates a <b>Opaque</b> initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="value">The value used to initialize the Opaque.</param>
		/// <exception cref="ArgumentNullException">If the value is null.</exception>
		public Opaque(byte[] value)
		{
			if (value == null)
			{
				throw new ArgumentNullException();
			}

			// Stores the caller's array itself, so later changes to that array show through Value.
			Value = value;
		}

		/// <summary>
		/// Creates a <b>Opaque</b> initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="value">The value used to initialize the Opaque.</param>
		public Opaque(string value)
		{
			// A null string makes Encoding.GetBytes throw ArgumentNullException.
			Value = Encoding.Default.GetBytes(value);;
		}
		
		/// <summary>
		/// Returns the <see cref="Opaque"/> as a string.
		/// </summary>
		/// <returns>The <see cref="Opaque"/> represented as a string.</returns>
		public override string ToString()
		{
			return Encoding.Default.GetString(Value, 0, Value.Length);
		}

		/// <summary>
		/// Returns an Opaque as a string of hex characters
		/// </summary>
		/// <param name="delimiter">String used to delineate bytes.</param>
		/// <returns>The byte values of the Opaque instance represented as a string.</returns>
		public string ToHexString(string delimiter)
		{
			// The capacity is exact: two hex digits per byte plus one delimiter between bytes. For
			// example, three bytes with ":" gives 6 + 2 = 8, as in "0a:ff:10". Math.Max covers an
			// empty Value, where the delimiter count would be -1.
			StringBuilder builder = new StringBuilder(Math.Max(0, Value.Length * 2 + (delimiter.Length * (Value.Length - 1))));
			for (int i = 0; i < Value.Length; i++)
			{
				builder.Append(hexDigits[Value[i] >> 4]);
				builder.Append(hexDigits[Value[i] & 0x0F]);
				if (i != Value.Length - 1)
				{
					builder.Append(delimiter);
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Bytes are written last to first so that Encode's reversal restores their order.
		/// </summary>
		internal override void EncodeTo(MemoryStream stream) 
		{
			for (int i = Value.Length - 1; i >= 0; i--) 
			{
				stream.WriteByte(Value[i]);
			}

			this.WriteHeader(stream, Value.Length);
		}

		internal override TaggedType Copy()
		{
			// The new instance shares the same byte array.
			return new Opaque(this.Value);
		}
		private static char[] hexDigits = new char[16] {'0','1','2','3','4','5','6','7','8','9','a','b','c','d','e','f'};

	}
	#endregion

#region OctetString class
	/// <summary>
	/// <see cref="TaggedType"/> used to represent the <see href="SnmpBerTrace.htm">Snmp type octet string</see>.
	/// </summary>
	/// <remarks>
	/// <para><b>OctetString</b> is a <see cref="TaggedType">tagged type</see> used to represent a string of bytes.</para>
	/// <para><b>OctetString values</b><br></br>
	/// <b>OctetString values</b> can include sequence of bytes between length 0 and 65535 and corresponds with the Snmp data type <b>String</b>.</para>
	/// </remarks>
	public sealed class OctetString : Opaque 
	{
		/// <summary>
		/// The type byte for an OctetString.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.OctetString; } }
		
		internal OctetString(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
		}

		/// <summary>
		/// Creates a <b>OctetString</b> initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="value">The value used to initialize the OctetString.</param>
		/// <exception cref="ArgumentNullException">If the value is null.</exception>
		public OctetString(byte[] value) : base(value)
		{
		}

		/// <summary>
		/// Creates a <b>OctetString</b> initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="value">The value used to initialize the OctetString.</param>
		public OctetString(string value) : base(value)
		{
		}

		internal override TaggedType Copy()
		{
			return new OctetString(Value);
		}
	}
	#endregion

#region Empty class
	/// <summary>
	/// <see cref="TaggedType"/> class which has no internal data value used to request a value and get a response.
	/// </summary>
	/// <remarks>
	/// <para><b>Empty</b> is used when generating get and get next <see cref="SnmpPdu">protocol data units (pdu)</see>.  Upon receval of an <see cref="SnmpPdu"/> containing a <see cref="Variable"/> which has a <b>Empty</b> data type, the value of the variable will be populated by the agent and the <b>Empty</b> will be replaced by some type of <see cref="SimpleTaggedType">SimpleTaggedType</see> which contains the value.</para>
	/// <para><b>Empty Values</b><br></br>
	/// See the <see cref="Empty"/> class notes.</para>
	/// </remarks>
	public sealed class Empty : SimpleTaggedType
	{

		/// <summary>
		/// The constant value <see cref="TagByte.Null">TagByte.Null</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.Null; } }
		/// <summary>
		/// Creates a <see cref="Empty"/> by deserializing a octet string which contains empty data.
		/// </summary>
		/// <param name="bytes">Serialized data received from an Snmp agent.</param>
		/// <param name="position">A unit of measurement used to track the decoding position within the rawBytes of the received message for both the Empty class and other classes along the inheritance chain.</param>
		/// <exception cref="DecodingException">Thrown when the decoding operation encounters invalid data which will not support successful decoding.  The DecodingException.Errors field will contain the reason the exception occurred.</exception>
		internal Empty(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
		}

		/// <summary>
		/// Generates an empty TaggedType.
		/// </summary>
		public Empty()
		{
		}
		internal override TaggedType Copy()
		{
			return new Empty();
		}

		/// <summary>
		/// Reports no value for an empty type.
		/// </summary>
		/// <returns>Empty string.</returns>
		public override string ToString()
		{
			return string.Empty;
		}

	}
	#endregion

#region ObjectId class
	/// <summary>
	/// <see cref="TaggedType"/> used to represent the <see href="SnmpBerTrace.htm">Snmp type object id</see>.
	/// </summary>
	/// <remarks>
	/// <para><b>Id</b> is a <see cref="TaggedType">tagged type</see> used to represent concept such as a SNMP variable <see cref="Oid">OID</see>.</para>
	/// <para><b>Id values</b><br></br>
	/// <b>Id</b> values are provided as dot delimited integral values.  Ids correspond with the Snmp data types <b>OID/ObjectId</b>.</para>
	/// </remarks>
	public sealed class Id : Opaque
	{
		/// <summary>
		/// The constant value <see cref="TagByte.Id">TagByte.Id</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.Id; } }

		internal Id(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
		}

		/// <summary>
		/// Creates a <b>Id</b> initialized with the object id value passed into this constructor.
		/// </summary>
		/// <param name="id">A string containing a dot delimited collection of integral values.</param>
		public Id(string id) : base(Id.EncodeId(id))
		{
		}

		/// <summary>
		/// Returns the Id as a string.
		/// </summary>
		/// <returns>String representation of the id.</returns>
		public override string ToString()
		{
			int counter = 0;
			uint currentId = this.DecodeSubId(Value, ref counter);
			// The first sub-id carries the first two components. For example, 43 becomes "1.3". An
			// empty Value makes the decode above throw DecodingException.
			string output = (currentId / 40).ToString() + "." + (currentId % 40).ToString();
			while (counter < Value.Length) 
			{
				output = output + "." + this.DecodeSubId(Value, ref counter).ToString();
			}
			return output;
		}

		/// <summary>
		/// Oid implementation of conversion routine provided in the snmp spec
		/// Converts a string of dot delimited integral values into BER encoding. 
		/// </summary>
		/// <param name="value">A string containing a dot delimited collection of integral values.</param>
		/// <exception cref="FormatException">Thrown when the input string contains invalid characters (not digits).</exception>
		private static byte[] EncodeId(string value) 
		{
			byte[] returnValue;
			if (value.Length == 0) 
			{
				returnValue = new byte[0];
			}
			else 
			{
				string[] values = value.Split('.');
				// A string with a single component leaves ids empty, so the assignment below
				// throws.
				uint[] ids = new uint[values.Length - 1];
				ids[0] = Convert.ToUInt32(values[0])* 40 + Convert.ToUInt32(values[1]);
				for (int i = 2; i < values.Length; i++) 
				{
					ids[i - 1] = Convert.ToUInt32(values[i]);
				}

				// Each sub-id takes one byte per 7 bits. For example, 300 needs 2 bytes and 127
				// needs 1.
				int bytesNeeded = 0;
				foreach (uint id in ids) 
				{
					uint currentId = id;
					bytesNeeded++;
					while (((currentId >>= 7) != 0)) 
					{
						bytesNeeded++;
					}
				}

				returnValue = new byte[bytesNeeded];

				// Fills from the end backwards. The low 7 bits go last without the high bit, and
				// earlier bytes get 0x80 as a continuation flag. For example, 300 becomes 82 2C.
				// ids is modified in place, which is harmless because it is local.
				for (int i = ids.Length - 1; i >= 0; i--) 
				{
					returnValue[--bytesNeeded] = (byte)(((ids[i])) & 0x7f);
					while (((ids[i] >>= 7) != 0)) 
					{
						returnValue[--bytesNeeded] = (byte)(((ids[i])) & 0x7f | 0x80);
					}
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Reads one base-128 sub-id and leaves position on the next one. For example, 82 2C gives
		/// (2 &lt;&lt; 7) | 0x2C = 300.
		/// </summary>
		private uint DecodeSubId(byte[] bytes, ref int position) 
		{
			try 
			{
				uint result = 0;
				while ((bytes[position] & 0x80) != 0)
				{
					result |= (byte)(bytes[position++] & 0x7f);
					result <<= 7;
				}
				result |= (byte)(bytes[position++] & 0x7f);
				return result;
			}
			catch (Exception) 
			{
				throw new DecodingException(ErrorCode.InvalidIdEncoding, bytes, position, null);
			}
		}

		internal override TaggedType Copy()
		{
			// Copies through the string form, so the copy gets its own freshly encoded bytes.
			return new Id(this.ToString());
		}
	}
	#endregion

#region UnsignedInteger class
	/// <summary>
	/// <see cref="TaggedType"/> used to represent the <see href="SnmpBerTrace.htm">Snmp type unsigned integer</see>.
	/// </summary>
	/// <remarks>
	/// <para><b>UInteger</b> is a <see cref="TaggedType">tagged type</see> used to represent the unsigned integer type of the Snmp protocol.</para>
	/// <para><b>UInteger values</b><br></br>
	/// <b>UInteger</b> values can be expressed within the range 0 to 4,294,967,295.  UIntegers correspond with the Snmp data types <b>Unsigned Integer</b>.</para>
	/// </remarks>
	public class UInteger : SimpleTaggedType
	{
		/// <summary>
		/// The constant value <see cref="TagByte.UInt">TagByte.UInt</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.UInt; } }
		/// <summary>
		/// The unsigned integer value.
		/// </summary>
		private uint value;
		/// <summary>
		/// Creates an <see cref="UInteger"/> by deserializing a sequence decoring a unsigned integer.
		/// </summary>
		/// <param name="bytes">Serialized data received from an Snmp agent.</param>
		/// <param name="position">A unit of measurement used to track the decoding position within the rawBytes of the received message for both the Id class and other classes along the inheritance chain.</param>
		/// <exception cref="DecodingException">Thrown when the decoding operation encounters invalid data which will not support successful decoding.  The DecodingException.Errors field will contain the reason the exception occurred.</exception>
		internal UInteger(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
			value = 0;
			// Five bytes are accepted so that the leading 00 of a top-bit-set value can be read.
			// Its shift then falls off the top of the uint.
			if (this.encodedLength > 5) 
			{
				throw new DecodingException(ErrorCode.InvalidLength, bytes, position, null);
			}
			if (encodedLength > 0) 
			{
				for (int i = 0; i < encodedLength; i++) 
				{
					value <<= 8;
					value |= bytes[position++];
				}
			}
		}

		/// <summary>
		/// Creates a <b>UInteger</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="value">A value that <see cref="UInteger"/> can store.</param>
		public UInteger(long value)
		{
			// Convert.ToUInt32 throws OverflowException for negatives and for values above
			// uint.MaxValue.
			this.value = Convert.ToUInt32(value);
		}

		/// <summary>
		/// Creates a <b>UInteger</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="value">A string containing a value that <see cref="UInteger"/> can store.</param>
		public UInteger(string value)
		{
			this.value = Convert.ToUInt32(value);
		}
		/// <summary>
		/// Like Integer.EncodeTo but allows a fifth byte. A value with its top bit set needs a
		/// leading 00 so it is not read as negative. For example, 0x80000000 encodes as 00 80 00 00
		/// 00.
		/// </summary>
		internal override void EncodeTo(MemoryStream stream) 
		{
			uint c = (uint)value >> 7;
			uint d = (uint)value;
			int e = 1;

			stream.WriteByte((byte)d);
			d >>= 8;
			for (; c != 0 && e < 5; e++, c >>= 8, d >>= 8) 
			{
				stream.WriteByte((byte)d);
			}
			this.WriteHeader(stream, e);
		}

		/// <summary>
		/// Returns the <b>UInteger</b> value.
		/// </summary>
		/// <returns>The value of the UInteger instance.</returns>
		public long Value
		{
			// Returned as long so the full uint range stays non-negative.
			get
			{
				return (long)value;
			}
		}

		/// <summary>
		/// Returns the unsigned integer value as a string.
		/// </summary>
		/// <returns>String representation of the unsigned integer.</returns>
		public override string ToString()
		{
			return value.ToString();
		}
		internal override TaggedType Copy()
		{
			return new UInteger(this.Value);
		}

	}
	#endregion

#region Counter class
	/// <summary>
	/// <see cref="TaggedType"/> used to represent the <see href="SnmpBerTrace.htm">Snmp type counter</see>.
	/// </summary>
	/// <remarks>
	/// <para><b>Counter</b> is a <see cref="TaggedType">tagged type</see> used to represent the counter type of the Snmp protocol. Counter data is numeric data which increases from 0 to some undefined maximum and rolls around to 0 upon overflow; they are non-negative integers.</para>
	/// <para><b>Counter values</b><br></br>
	/// <b>Counter</b> values can be expressed within the range 0 to 4,294,967,295.  Counters correspond with the Snmp data types <b>Counter</b>.</para>
	/// </remarks>
	public sealed class Counter : UInteger 
	{
		/// <summary>
		/// The constant value <see cref="TagByte.Counter">TagByte.Counter</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.Counter; } }
		internal Counter(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
		}

		/// <summary>
		/// Creates a <b>Counter</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="count">A value that Counter can store.</param>
		public Counter(long count) : base(count)
		{
		}

		/// <summary>
		/// Creates a <b>Counter</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="count">A string containing a value that Counter can store.</param>
		public Counter(string count) : base(count)
		{
		}
		/// <summary>
		/// Returns a Counter rather than a UInteger so the tag survives the copy. The other
		/// UInteger and Opaque subclasses do the same.
		/// </summary>
		internal override TaggedType Copy()
		{
			return new Counter(this.Value);
		}
	}
	#endregion

#region Gauge class
	/// <summary>
	/// <see cref="TaggedType"/> used to represent the <see href="SnmpBerTrace.htm">Snmp type gauge</see>.
	/// </summary>
	/// <remarks>
	/// <para><b>Gauge</b> is a <see cref="TaggedType">tagged type</see> used to represent the gauge type of the Snmp protocol. Gauge data is numeric data which may increase from 0 to a fixed maximum.</para>
	/// <para><b>Gauge values</b><br></br>
	/// <b>Gauge</b> values can be expressed within the range 0 to 4,294,967,295.  Gauges correspond to the Snmp data type <b>Gauge</b>.</para>
	/// </remarks>
	public sealed class Gauge : UInteger
	{
		/// <summary>
		/// The constant value <see cref="TagByte.Gauge">TagByte.Gauge</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.Gauge; } }
		internal Gauge(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
		}

		/// <summary>
		/// Creates a <b>Gauge</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="value">A value that Gauge can store.</param>
		public Gauge(long value) : base(value)
		{
		}

		/// <summary>
		/// Creates a <b>Gauge</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="value">A string containing a value that Gauge can store.</param>
		public Gauge(string value) : base(value)
		{
		}
		internal override TaggedType Copy()
		{
			return new Gauge(this.Value);
		}
	}
	#endregion

#region TimeTicks class
	/// <summary>
	/// <see cref="TaggedType"/> used to represent the <see href="SnmpBerTrace.htm">Snmp type time ticks</see>.
	/// </summary>
	/// <remarks>
	/// <para><b>TimeTicks</b> is a <see cref="TaggedType">tagged type</see> used to represent the time ticks type of the Snmp protocol. Time ticks data provides the amount of time which has elapsed since the agent was reset.</para>
	/// <para><b>TimeTicks values</b><br></br>
	/// <b>TimeTicks</b> values can be expressed within the range 0 to 4,294,967,295.  TimeTicks correspond to the Snmp data type <b>TimeTicks</b>.</para>
	/// </remarks>
	public sealed class TimeTicks : UInteger 
	{
		/// <summary>
		/// The constant value <see cref="TagByte.TimeTicks">TagByte.TimeTicks</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.TimeTicks; } }
		internal TimeTicks(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
		}

		/// <summary>
		/// Creates a <b>TimeTicks</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="ticks">A value that TimeTicks can store.</param>
		public TimeTicks(long ticks) : base(ticks)
		{
		}

		/// <summary>
		/// Creates a <b>TimeTicks</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="ticks">A string containing a value that TimeTicks can store.</param>
		public TimeTicks(string ticks) : base(ticks)
		{
		}
		internal override TaggedType Copy()
		{
			return new TimeTicks(this.Value);
		}
	}
	#endregion

#region Nsap class
	/// <summary>
	/// <see cref="TaggedType"/> used to represent the <see href="SnmpBerTrace.htm">Snmp type nsap address</see>.
	/// </summary>
	/// <remarks>
	/// <para><b>Nsap</b> is a <see cref="Opaque">TaggedType</see> used to represent whose data values are octet strings of 1 to 20 octets.</para>
	/// <para><b>Nsap values</b><br></br>
	/// <b>Nsap</b> Values can include sequences of bytes between length 1 and 20.  Nsap corresponds with the Snmp data type <b>NSAP</b>.</para>
	/// </remarks>
	public sealed class Nsap : Opaque 
	{
		/// <summary>
		/// The constant value <see cref="TagByte.Nsap">TagByte.Nsap</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.Nsap; } }
		internal Nsap(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
		}

		/// <summary>
		/// Creates a <b>Nsap</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="nsap">The bytes of the Nsap address.</param>
		public Nsap(byte[] nsap) : base(nsap)
		{
		}
	
		/// <summary>
		/// Creates a <b>Nsap</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="value">A string containing the Nsap address.</param>
		public Nsap(string value) : base(Encoding.Default.GetBytes(value))
		{
		}
		internal override TaggedType Copy()
		{
			return new Nsap(this.Value);
		}
	}
	#endregion

#region Counter64 class
	/// <summary>
	/// <see cref="TaggedType"/> used to represent the <see href="SnmpBerTrace.htm">Snmp type counter64</see>.
	/// </summary>
	/// <remarks>
	/// <para><b>Counter64</b> is a <see cref="TaggedType">tagged type</see> used to represent the counter64 type of the Snmp protocol.</para>
	/// <para><b>Counter64 values</b><br></br>
	/// <b>Counter64</b> values can be expressed within the range <b>0 TO 2^64-1</b>.  Counter64 correspond with the Snmp data type <b>C64</b>.</para>
	/// </remarks>
	public sealed class Counter64 : SimpleTaggedType
	{
		/// <summary>
		/// An unsigned long containing the data value for this C64.
		/// </summary>
		public ulong Value;

		/// <summary>
		/// The constant value <see cref="TagByte.Counter64">TagByte.Counter64</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.Counter64; } }
		/// <summary>
		/// Creates a <see cref="Counter64"/> by deserializing a sequence decoring a unsigned long value.
		/// </summary>
		/// <param name="bytes">Serialized data received from an Snmp agent.</param>
		/// <param name="position">A unit of measurement used to track the decoding position within the rawBytes of the received message for both the Id class and other classes along the inheritance chain.</param>
		/// <exception cref="DecodingException">Thrown when the decoding operation encounters invalid data which will not support successful decoding.  The DecodingException.Errors field will contain the reason the exception occurred.</exception>
		internal Counter64(byte[] bytes, ref int position) : base(bytes, ref position)
		{
			Value = 0;
			// Lengths above 8 are rejected. The value is assembled big-endian with no sign
			// handling.
			if (this.encodedLength > 8) 
			{
				throw new DecodingException(ErrorCode.InvalidLength, bytes, position, null);
			}
			if (encodedLength > 0) 
			{
				for (int i = 0; i < encodedLength; i++) 
				{
					this.Value <<= 8;
					this.Value |= bytes[position++];
				}
			}
		}

		/// <summary>
		/// Creates a <b>Counter64</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="count">A value that Counter64 can store.</param>
		public Counter64(ulong count)
		{
			Value = count;
		}

		/// <summary>
		/// Creates a <b>Counter64</b> object initialized with the value passed into this constructor.
		/// </summary>
		/// <param name="count">A string containing a value that Counter64 can store.</param>
		public Counter64(string count)
		{
			Value = Convert.ToUInt64(count);
		}
		/// <summary>
		/// Content is written low byte first, like the other numeric types, and Encode's reversal
		/// makes it big-endian.
		/// </summary>
		internal override void EncodeTo(MemoryStream stream) 
		{
			ulong b = this.Value >> 7;
			ulong c = this.Value;
			int d = 1;
			stream.WriteByte((byte)c);
			c >>= 8;
			for (; b != 0 && d < 8; d++, c >>= 8) 
			{
				stream.WriteByte((byte)c);
			}

			this.WriteHeader(stream, d);
		}

		/// <summary>
		/// Gets a string representation of the Counter64.
		/// </summary>
		/// <returns>A string containing a textual representation of the counter contents.</returns>
		public override string ToString()
		{
			return Value.ToString();
		}
		internal override TaggedType Copy()
		{
			return new Counter64(this.Value);
		}
	}
	#endregion

#region NoSuchObject class
	/// <summary>
	/// <see cref="TaggedType"/> used to represent the <see href="SnmpBerTrace.htm">Snmp type no such object</see>.
	/// </summary>
	/// <remarks>
	/// <para>The <b>NoSuchObject</b> class is a <see cref="SimpleTaggedType">tagged type</see> used to determine if an object which was requested for responds with no such object type within the management information base (MIB).</para>
	/// </remarks>
	public sealed class NoSuchObject : SimpleTaggedType 
	{
		/// <summary>
		/// The constant value <see cref="TagByte.ContextSpecific">TagByte.ContextSpecific</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.ContextSpecific; } }
		/// <summary>
		/// Only the tag and length are consumed; these types carry no value.
		/// </summary>
		internal NoSuchObject(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
		}

		/// <summary>
		/// Creates a NoSuchObject instance.
		/// </summary>
		public NoSuchObject()
		{
		}
		internal override TaggedType Copy()
		{
			return new NoSuchObject();
		}
	}
	#endregion

#region NoSuchInstance class
	/// <summary>
	/// <see cref="TaggedType"/> used to represent the <see href="SnmpBerTrace.htm">Snmp type no such instance</see>.
	/// </summary>
	/// <remarks>
	/// <para><b>NoSuchInstance</b> is a <see cref="SimpleTaggedType">tagged type</see> used to determine if an object which was requested for responds with no such instance type within the management information base (MIB).</para>
	/// </remarks>
	public sealed class NoSuchInstance : SimpleTaggedType 
	{
		/// <summary>
		/// The constant value <see cref="TagByte.NoSuchInstance">TagByte.NoSuchInstance</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.NoSuchInstance; } }
		internal NoSuchInstance(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
		}

		/// <summary>
		/// Creates an instance of NoSuchInstance.
		/// </summary>
		public NoSuchInstance() 
		{
		}
		internal override TaggedType Copy()
		{
			return new NoSuchInstance();
		}
	}
	#endregion

#region EndOfMibView class
	/// <summary>
	/// <see cref="TaggedType"/> used to represent the <see href="SnmpBerTrace.htm">Snmp type end of mib view</see>.
	/// </summary>
	/// <remarks>
	/// <para><b>EndOfMibView</b> is a <see cref="SimpleTaggedType">tagged type</see> used to determine if an object which was requested for responds with end of mib view type within the management information base (MIB).</para>
	/// </remarks>
	public sealed class EndOfMibView : SimpleTaggedType 
	{
		/// <summary>
		/// The constant value <see cref="TagByte.EndOfMibView">TagByte.EndOfMibView</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.EndOfMibView; } }
		internal EndOfMibView(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
		}

		/// <summary>
		/// Creates an instance of EndOfMibView.
		/// </summary>
		public EndOfMibView()
		{
		}
		internal override TaggedType Copy()
		{
			return new EndOfMibView();
		}
	}
	#endregion

#region IpAddress class
	/// <summary>
	/// <see cref="TaggedType"/> used to represent the <see href="SnmpBerTrace.htm">Snmp type ip address</see>.
	/// </summary>
	/// <remarks>
	/// <para>An <b>IpAddress</b> is a <see cref="Opaque">tagged type</see> which represents all addresses as a 32 bit value corresponding to the network byte order of the address.</para>
	/// <para><b>IpAddress</b> are represented as a classed sequence of 4 bytes delimited by periods.</para>
	/// </remarks>
	public sealed class IpAddress : Opaque
	{
		/// <summary>
		/// The constant value <see cref="TagByte.Application">TagByte.Application</see> which designates the type of serialized data to expect when parsing an Snmp message.
		/// </summary>
		internal override TagByte TagByte { get { return QuateTec.TagByte.Application; } }
		/// <summary>
		/// An IP address must carry exactly 4 content bytes.
		/// </summary>
		internal IpAddress(byte[] bytes, ref int position) : base(bytes, ref position) 
		{
			if (this.Value.Length != 4) 
			{
				throw new DecodingException(ErrorCode.InvalidLength, bytes, position, null);
			}
		}

		/// <summary>
		/// Creates an instance of IpAddress based on a supplied address.
		/// </summary>
		/// <param name="address">A dotted address of four byte values.</param>
		public IpAddress(string address) : base(IpAddress.ParseAddress(address))
		{
		}

		/// <summary>
		/// Only the first four dot-separated parts are read, so trailing parts are ignored. Fewer
		/// than four parts, or a part outside 0 to 255, is wrapped in an ArgumentException.
		/// </summary>
		private static byte[] ParseAddress(string address) 
		{
			byte[] bytes = new byte[4];
			string[] parts = address.Split('.');
			try 
			{
				for (int i = 0; i < 4; i++) 
				{
					bytes[i] = Convert.ToByte(parts[i]);
				}
			}
			catch (Exception e)
			{
				throw new ArgumentException("address: IP Address format must be of type xxx.xxx.xxx.xxx.", e);
			}
			return bytes;
		}
		
		/// <summary>
		/// Returns the IpAddress as a string.
		/// </summary>
		/// <returns>String representation of the IpAddress.</returns>
		public override string ToString()
		{
			return string.Concat(new string[] { Value[0].ToString(), ".", Value[1].ToString(), ".", Value[2].ToString(), ".", Value[3].ToString()});
		}
		internal override TaggedType Copy()
		{
			// Rebuilt from the dotted string, so the copy does not share the byte array.
			return new IpAddress(this.ToString());
		}
	}
	#endregion

}
//EOF
