/*
 * Base for single-value BER types, each listed for XML serialization. Decoding consumes the tag
 * and length header through the inherited length reader. ToArray re-encodes the variable and
 * strips that header again to return only the value bytes.
 */
using System;
using System.Xml.Serialization;
using QuateTec.SimpleType;

namespace QuateTec
{
    ///<summary>Base-class for simple BER-tagged variables</summary>
    [Serializable]
    [XmlInclude(typeof(Integer))]
    [XmlInclude(typeof(IpAddress))]
    [XmlInclude(typeof(Counter))]
    [XmlInclude(typeof(Gauge))]
    [XmlInclude(typeof(TimeTicks))]
    [XmlInclude(typeof(Opaque))]
    [XmlInclude(typeof(Empty))]
    [XmlInclude(typeof(Id))]
    [XmlInclude(typeof(OctetString))]
    [XmlInclude(typeof(Nsap))]
    [XmlInclude(typeof(Counter64))]
    [XmlInclude(typeof(UInteger))] 
    [XmlInclude(typeof(NoSuchObject))]
    [XmlInclude(typeof(NoSuchInstance))]
    [XmlInclude(typeof(EndOfMibView))]
    public abstract class SimpleTaggedType : TaggedType
    {
        internal SimpleTaggedType(byte[] data, ref int offset)
        {
            // Leaves offset at the first value byte, just past the tag and length bytes.
            DecodeLength(data, ref offset);
        }

        internal SimpleTaggedType()
        { }

        /// <summary>Returns only the value-component of the byte-level BER encoding</summary>
        /// <returns>The value-component of the variable's byte-level encoding</returns>
        public byte[] ToArray()
        {
            byte[] encoded = Encode();
            int headerLength = 2;

            // A value under 128 bytes encodes to at most 129 bytes with a one-byte length. From
            // 128 value bytes (131 encoded) the second byte is 0x80 plus the count of length
            // bytes, so 0x81 gives a header of 3.
            if (encoded.Length > 130)
                headerLength += encoded[1] & 127; // add length of the '<length>' part 

            byte[] value = new byte[encoded.Length - headerLength];

            Array.Copy(encoded, headerLength, value, 0, value.Length);

            return value;
        }
    }
}
