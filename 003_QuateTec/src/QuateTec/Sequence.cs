using System;
using System.Collections;

namespace QuateTec
{
    /// <summary>
    /// Contains a collection of <see cref="TaggedType"/> constructs.
    /// </summary>
    [Serializable]
    public class Sequence : TaggedType
    {
        internal override AsnTag Tag => AsnTag.Sequence;

        internal ArrayList Values = new ArrayList();

        internal Sequence(Byte[] buffer, ref int index, MibNodes nodes)
        {
            // DecodeLength leaves index at the first content byte. A length of -1 marks the
            // indefinite form.
            DecodeLength(buffer, ref index);
            int start = index;
            try
            {
                if (this.m_Length == -1)
                {
                    // Indefinite-length content ends at a pair of zero bytes, the end-of-contents
                    // marker.
                    while (buffer[index] != 0 || buffer[index + 1] != 0)
                    {
                        Values.Add(Decode(buffer, ref index, nodes, this));
                    }
                }
                else
                {
                    // A Variable always decodes exactly two elements, the name and the value,
                    // whatever its length says.
                    if (this is Variable)
                    {
                        Values.Add(Decode(buffer, ref index, nodes, this));
                        Values.Add(Decode(buffer, ref index, nodes, this));
                    }
                    else
                    {
                        while (index - start < this.m_Length)
                        {
                            Values.Add(Decode(buffer, ref index, nodes, this));
                        }
                    }
                }
            }
            catch (DecodingException ex)
            {
                // A decoding error is kept on the instance instead of propagating. index is moved
                // past this construct so the enclosing decoder can go on; with indefinite length
                // that means the end of the buffer.
                this.m_DecodingException = ex;
                if (this.m_Length == -1)
                {
                    index = buffer.Length;
                }
                else
                {
                    index = start + this.m_Length;
                }
            }
        }

        internal override void WriteTo(System.IO.MemoryStream stream)
        {
            // The stream is filled back to front, so the children are written last to first. The
            // length then covers exactly the bytes they added.
            int position = (Int32)stream.Position;
            for (int i = Values.Count - 1; i >= 0; i--)
            {
                this[i].WriteTo(stream);
            }

            EncodeLength(stream, (Int32)stream.Position - position);
        }

        internal override TaggedType CreateCopy()
        {
            Sequence sequence = this is SetOf ? new SetOf() : new Sequence();
            foreach (TaggedType t in Values)
            {
                sequence.Values.Add(t.CreateCopy());
            }

            return sequence;
        }

        /// <summary>
        /// Adds the specified <see cref="TaggedType"/> into the collection.
        /// </summary>
        /// <param name="type">Reference to <see cref="TaggedType"/> to be added into the collection.</param>
        internal void AddValue(TaggedType type)
        {
            this.Values.Add(type);
        }

        /// <summary>
        /// Gets or sets a <see cref="TaggedType"/> object in this collection.
        /// </summary>
        /// <param name="index">The zero-based index of the <see cref="TaggedType"/> object in collection.</param>
        internal TaggedType this[int index]
        {
            get { return (TaggedType)this.Values[index]; }
            set { this.Values[index] = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Sequence"/> class.
        /// </summary>
        public Sequence()
        {
        }

        /// <summary>
        /// Returns a <see cref="String"/> that represents the current <see cref="Object"/>.
        /// </summary>
        /// <returns>A <see cref="String"/> that represents the current <see cref="Object"/>.</returns>
        public override string ToString()
        {
            string strn = string.Empty;
            for (int i = 0; i < Values.Count; i++)
            {
                strn += Values[i].ToString() + ", ";
            }

            // With no values the result is empty. Otherwise the trailing ", " is cut off.
            if (strn.Length < 2)
            {
                return strn;
            }

            strn = strn.Substring(0, strn.Length - 2);
            return strn;
        }
    }

    /// <summary>
    /// Represents a sequence of  <see cref="TaggedType"/> constructs.
    /// </summary>
    [Serializable]
    public sealed class SequenceOf : Sequence
    {
        internal SequenceOf(Byte[] buffer, ref int index, MibNodes nodes)
            : base(buffer, ref index, nodes)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SequenceOf"/> class.
        /// </summary>
        public SequenceOf()
        {
        }
    }

    /// <summary>
    /// Represents a set of  <see cref="TaggedType"/> constructs.
    /// </summary>
    [Serializable]
    public sealed class SetOf : Sequence
    {
        internal override AsnTag Tag => AsnTag.SetOf;

        internal SetOf(Byte[] buffer, ref int index, MibNodes nodes)
            : base(buffer, ref index, nodes)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SetOf"/> class.
        /// </summary>
        public SetOf()
        {
        }
    }

    /// <summary>
    /// Represents an SNMP-Pdu.
    /// </summary>
    [Serializable]
    internal sealed class Pdu : Sequence
    {
        internal AsnTag SavedTag;

        internal Pdu()
        {
        }

        internal Pdu(Byte[] buffer, ref int index, MibNodes nodes)
        {
            // The tag byte is read before DecodeLength advances index. It is stored because a
            // PDU's tag varies with its type.
            SavedTag = (AsnTag)buffer[index];
            DecodeLength(buffer, ref index);
            int start = index;
            try
            {
                if (m_Length != -1)
                {
                    while (index - start < m_Length)
                    {
                        Values.Add(Decode(buffer, ref index, nodes, this));
                    }
                }
                else
                {
                    while (buffer[index] != 0)
                    {
                        // Decoding stops at a zero followed by a zero, the end-of-contents marker.
                        // That marker is left unconsumed.
                        if (buffer[index + 1] == 0)
                        {
                            break;
                        }

                        Values.Add(Decode(buffer, ref index, nodes, this));
                    }
                }
            }
            catch (DecodingException ex)
            {
                m_DecodingException = ex;
                if (m_Length == -1)
                {
                    index = buffer.Length;
                }
                else
                {
                    index = start + m_Length;
                }
            }
        }

        internal Pdu(AsnTag savedTag)
        {
            SavedTag = savedTag;
        }

        internal override AsnTag Tag => this.SavedTag;

        internal override TaggedType CreateCopy()
        {
            // The copy keeps the original PDU tag, so it encodes the same PDU type.
            Pdu Pdu = new Pdu(this.SavedTag);
            foreach (TaggedType t in Values)
            {
                Pdu.Values.Add(t.CreateCopy());
            }

            return Pdu;
        }
    }
}
