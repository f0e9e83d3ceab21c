using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace Briderix.Common
{
	/// <summary>
	/// Version neutral deserializer for license files
	/// </summary>
	internal class LicenseDeserializer : BinaryReader
	{
		/// <summary>
		/// Values follow the binary stream's record type numbering. ReadHeader casts the raw byte
		/// to this enum, so the entries must keep this order.
		/// </summary>
		[Serializable]
		enum BinaryHeaderEnum : byte
		{
			SerializedStreamHeader,
			Object,
			ObjectWithMap,
			ObjectWithMapAssemId,
			ObjectWithMapTyped,
			ObjectWithMapTypedAssemId,
			ObjectString,
			Array,
			MemberPrimitiveTyped,
			MemberReference,
			ObjectNull,
			MessageEnd,
			Assembly,
			ObjectNullMultiple256,
			ObjectNullMultiple,
			ArraySinglePrimitive,
			ArraySingleObject,
			ArraySingleString,
			CrossAppDomainMap,
			CrossAppDomainString,
			CrossAppDomainAssembly,
			MethodCall,
			MethodReturn,
		};

		/// <summary>
		/// Strings are read length-prefixed and decoded as UTF-8, the way BinaryFormatter writes
		/// them.
		/// </summary>
		internal LicenseDeserializer(Stream stream) : base(stream, Encoding.UTF8){}

		/// <summary>
		/// Returns a string and a hashtable
		/// </summary>
		/// <param name="instance"></param>
		/// <returns></returns>
		internal object[] Deserialize(object instance)
		{
			// Reads one fixed record layout: an object array holding a string and a Hashtable of
			// string pairs. Any other layout throws FormatException, which is wrapped below.
			try
			{
				object[] ret = new object[2];

				this.DeserializeHeader();
				// ArraySingleObject
				this.ReadHeader(BinaryHeaderEnum.ArraySingleObject);
				// object id
				this.ReadInt32();
				// size of array
				int size = this.ReadInt32();
				// Exactly two elements are accepted: the string first, then the Hashtable.
				if (size != 2)
				{
					throw new System.FormatException("License should not be of length " + size.ToString());
				}
				// First item in array is the string
				this.ReadHeader(BinaryHeaderEnum.ObjectString);
				// id
				this.ReadInt32();
				ret [0] = this.ReadString();
				// Second item in array is a System.Collections.Hashtable
				// Object
				this.ReadHeader(BinaryHeaderEnum.MemberReference);
				// ref
				this.ReadInt32();
				// ObjectWithMapTyped
				this.ReadHeader(BinaryHeaderEnum.ObjectWithMapTyped);
				// id
				this.ReadInt32();
				string key = this.ReadString();
				// Only a plain Hashtable is handled, because the rest of the reader assumes its
				// member layout.
				if (key != "System.Collections.Hashtable")
				{
					throw new System.FormatException("Unknown Hashtable reference: " + key);
				}
				// count is the number of Hashtable members. Their names and type bytes are
				// skipped, since the layout below is fixed.
				int count = this.ReadInt32();
				// Byte array for the types though we know this!
				for (int i = 0; i < count; i++)
				{
					this.ReadString();
				}
				for (int i = 0; i < count; i++)
				{
					// BinaryTypeEnum.String == 1
					this.ReadByte();
				}
				// Object-> MessageEnd:11
				this.ReadByte();
				// Library-> Assembly:12
				this.ReadByte();
				// Unknown string, assembly id maybe ("1\0")
				this.ReadString();
				// Primitive.Byte = 1 (from BinaryCommon:PrimitiveTypeEnum)
				this.ReadString();
				// Redundant MessageEnd:11
				this.ReadByte();

				Hashtable hashtable = new Hashtable();
				ret [1] = hashtable;

				// Read the actual hash table contents
				// 2.0 System.Collections.Hashtable serialization includes this extra value
				// that describes the Hashtable being serialized.
				this.ReadSingle();
				// Count and capacity (doubled?)
				this.ReadInt32();
				// ObjectNull:10
				this.ReadHeader(BinaryHeaderEnum.ObjectNull);
				// ObjectNull:10
				this.ReadHeader(BinaryHeaderEnum.ObjectNull);
				// id
				this.ReadInt32();
				// MemberReference:9
				this.ReadHeader(BinaryHeaderEnum.MemberReference);
				// id
				this.ReadInt32();
				// MemberReference:9
				this.ReadHeader(BinaryHeaderEnum.MemberReference);
				// id
				this.ReadInt32();
				// ArraySingleObject:16
				this.ReadHeader(BinaryHeaderEnum.ArraySingleObject);
				// id
				this.ReadInt32();
				// count
				int objCount = this.ReadInt32();
				// Keys are held until the values array arrives, and key i pairs with value i.
				string[] objectNames = new string[objCount];
				for (int i = 0; i < objCount; i++)
				{
					this.ReadHeader(BinaryHeaderEnum.ObjectString);
					// id
					this.ReadInt32();
					objectNames [i] = this.ReadString();
				}
				// ArraySingleObject:16
				this.ReadHeader(BinaryHeaderEnum.ArraySingleObject);
				// id
				this.ReadInt32();
				// count
				int objCount2 = this.ReadInt32();
				// Different lengths would leave keys without values or values without keys.
				if (objCount != objCount2)
				{
					throw new System.FormatException("Hashtable Keys.Count and Values.Count don't match");
				}
				for (int i = 0; i < objCount2; i++)
				{
					this.ReadHeader(BinaryHeaderEnum.ObjectString);
					// id
					this.ReadInt32();
					// Keys are stored upper-cased, so lookups must use upper case. Two keys that
					// differ only in case make Add throw.
					hashtable.Add(objectNames [i].ToUpper(), this.ReadString());
				}
				// MessageEnd:11
				this.ReadHeader(BinaryHeaderEnum.MessageEnd);
				return ret;
			}
			catch(Exception e)
			{
				// instance must not be null because its type is read here. Every failure,
				// including reading past the end, becomes a LicenseException with the cause kept
				// as the inner exception.
				throw new LicenseException(instance.GetType(), instance, "Failed to deserialize license resource.", e);
			}
		}

		void DeserializeHeader()
		{
			// SerializedStreamHeader:0
			this.ReadHeader(BinaryHeaderEnum.SerializedStreamHeader);
			// Top id
			this.ReadInt32();
			// Haders id (-1 if none)
			this.ReadInt32();
			// Major version
			// BinaryFormatter will not deserialize if major is > 1
			int ver = this.ReadInt32();
			// Streams with a major version above 1 are rejected. The minor version is read but not
			// checked.
			if(1 < ver)
				throw new System.FormatException("Serialization version " + ver.ToString() + " not supported.");
			// Minor version
			this.ReadInt32();
		}

		void ReadHeader(BinaryHeaderEnum instance)
		{
			// The byte is cast without a range check. An unknown tag fails the comparison and its
			// number appears in the message.
			BinaryHeaderEnum bfe = (BinaryHeaderEnum)ReadByte();
			if(bfe != instance)
				throw new System.FormatException("Unexpected serialization flag read while deserializing license: " + bfe.ToString());
		}
	}
}
