/*
 * Decodes and encodes BER tag-length-value items. Decode peeks the tag byte and picks the concrete
 * type, and each constructor calls DecodeLength to step past the tag and length. Encoding runs
 * back to front: value bytes go into the stream first, EncodeLength appends the length and tag
 * reversed, and Encode flips the buffer into normal order. A declared length longer than the data
 * is recorded rather than thrown.
 */
using System;
using System.IO;

namespace QuateTec
{
    /// <summary>Base-class for BER-tagged types</summary>
    [Serializable]
    public abstract class TaggedType
    {
        /// <summary>
        /// Set by DecodeLength when the declared length runs past the end of the data, so that
        /// decoding can continue instead of throwing.
        /// </summary>
        internal DecodingException m_DecodingException = null;

        /// <summary>
        /// Decoded value length in bytes; -1 marks the indefinite form (length byte 0x80).
        /// </summary>
        internal int m_Length;

        internal abstract AsnTag Tag
        {
            get;
        }

        internal abstract TaggedType CreateCopy();

        internal static TaggedType Decode(byte[] data, ref int offset, MibNodes mibNodes, TaggedType parent)
        {
            // The tag is only peeked here, so offset still points at it; DecodeLength in the
            // chosen constructor steps past it.
            byte tagByte = data[offset];

            AsnTag tag = (AsnTag)tagByte;

            while (true)
            {
                switch (tag)
                {
                case AsnTag.Sequence:

                    // A sequence directly inside a Pdu is read as the variable list, one inside
                    // that list as a single variable, and any other as a plain Sequence.
                    if (parent is Pdu)
                        return new VariableCollection(data, ref offset, mibNodes);

                    if (parent is VariableCollection)
                        return new Variable(data, ref offset, mibNodes);

                    return new Sequence(data, ref offset, mibNodes);

                case AsnTag.SetOf:

                    return new SetOf(data, ref offset, mibNodes);

                case AsnTag.Int:

                    return new SimpleType.Integer(data, ref offset);

                case AsnTag.Application:

                    return new SimpleType.IpAddress(data, ref offset);

                case AsnTag.Counter:

                    return new SimpleType.Counter(data, ref offset);

                case AsnTag.GaugeOrUnsigned32:

                    return new SimpleType.Gauge(data, ref offset);

                case AsnTag.TimeTicks:

                    return new SimpleType.TimeTicks(data, ref offset);

                case AsnTag.Opaque:

                    return new SimpleType.Opaque(data, ref offset);

                case AsnTag.NsapAddress:

                    return new SimpleType.Nsap(data, ref offset);

                case AsnTag.Counter64:

                    return new SimpleType.Counter64(data, ref offset);

                case AsnTag.UInteger32:

                    return new SimpleType.UInteger(data, ref offset);

                case AsnTag.OctetString:

                    return new SimpleType.OctetString(data, ref offset);

                case AsnTag.Null:

                    return new SimpleType.Empty(data, ref offset);

                case AsnTag.Id:

                    return new SimpleType.Id(data, ref offset);

                case AsnTag.ContextSpecific:

                    return new SimpleType.NoSuchObject(data, ref offset);

                case AsnTag.NoSuchInstance:

                    return new SimpleType.NoSuchInstance(data, ref offset);

                case AsnTag.EndOfMibView:

                    return new SimpleType.EndOfMibView(data, ref offset);

                case AsnTag.Get:
                case AsnTag.GetNext:
                case AsnTag.Response:
                case AsnTag.Set:
                case AsnTag.Trap:
                case AsnTag.GetBulk:
                case AsnTag.Inform:
                case AsnTag.Trap2:
                case AsnTag.Report:
                    return new Pdu(data, ref offset, mibNodes);
                }

                // A tag that matches no case leaves the switch and the loop, and reaches the throw
                // with offset still at the tag byte.
                break;
            }

            throw new DecodingException(ErrorCode.TagNotSupported, data, offset, null);
        }

        internal TaggedType()
        { }

        internal void DecodeLength(byte[] data, ref int offset)
        {
            offset++;

            m_Length = data[offset++];

            // Long form: the low seven bits give how many big-endian length bytes follow. For
            // example, 0x82 0x01 0x2C gives count 2 and length 300.
            if (m_Length > 128)
            {
                int count = m_Length & 127;

                if (count > data.Length - offset)
                    throw new DecodingException(ErrorCode.IncompleteMessage, data, offset, null);

                m_Length = 0;

                for (int i = 0; i < count; i++)
                {
                    // Checked before the shift, so that adding another byte cannot overflow int.
                    if (m_Length > (int.MaxValue >> 8))
                        throw new DecodingException(ErrorCode.IncompleteMessage, data, offset, null);

                    m_Length <<= 8;

                    m_Length |= data[offset++];
                }
            }
            else
                if (m_Length == 128)
                    m_Length = -1;

            // Recorded instead of thrown, so the constructor still returns and the error surfaces
            // through DecodingException.
            if (m_Length > data.Length - offset)
                m_DecodingException = new DecodingException(ErrorCode.IncompleteMessage, data, offset, null);
        }

        /// <summary>An exception that occurred while decoding nested BER-tagged variables</summary>
        public DecodingException DecodingException
        {
            get
            {
                if (m_DecodingException != null)
                    return m_DecodingException;

                // For sequences, nested values are searched depth-first, and the first error found
                // is returned.
                if (this is Sequence)
                    foreach (TaggedType value in ((Sequence)this).Values)
                        if (value.DecodingException != null)
                            return value.DecodingException;

                return null;
            }
        }

        internal void EncodeLength(MemoryStream stream, int length)
        {
            if (length < 128)
            {
                stream.WriteByte((byte)length);
            }
            else
            {
                byte count = 0;

                // Bytes are written low-order first because Encode later reverses the stream. For
                // example, 300 writes 0x2C, 0x01, 0x82 and then the tag, which reads back as tag
                // 0x82 0x01 0x2C.
                for (; length > 0; length >>= 8, count++)
                {
                    stream.WriteByte((byte)length);
                }

                stream.WriteByte((byte)(128 | count));
            }

            // The tag is written last, so the value bytes must already be in the stream when this
            // is called.
            stream.WriteByte((byte)Tag);
        }

        internal virtual void WriteTo(MemoryStream stream)
        {
            // Default for types without value bytes: a zero length and the tag, which encode as
            // two bytes.
            EncodeLength(stream, 0);
        }

        /// <summary>Converts a BER-tagged type into its byte-level encoding</summary>
        /// <returns>A byte array with the encoded type</returns>
        public byte[] Encode()
        {
            MemoryStream stream = new MemoryStream();

            WriteTo(stream);

            byte[] result = new byte[stream.Length];

            // GetBuffer can be longer than the written data, so only stream.Length bytes are
            // copied, in reverse order.
            byte[] buffer = stream.GetBuffer();

            for (int source = (int)stream.Length - 1, target = 0; source >= 0; source--, target++)
                result[target] = buffer[source];

            return result;
        }
    }
}
