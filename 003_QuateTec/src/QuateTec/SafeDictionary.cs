/*
 * A Dictionary that takes a private lock in its indexer, ContainsKey, Add and TryGetValue, and
 * that reads and writes itself as XML. Only those four members are redeclared with 'new'. Calls
 * through a Dictionary-typed reference, and members such as Remove, Clear or enumeration, run
 * without that lock. WriteXml emits one Item element per entry holding Key and Value elements,
 * each produced by an XmlSerializer for its type. ReadXml expects that same layout and rebuilds
 * the entries through the locked Add.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;
using System.Collections;

namespace QuateTec
{
    [Serializable]
    [XmlRootAttribute("SafeDictionary")]
    public class SafeDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        internal SafeDictionary()
            : base()
        {
            // Every constructor creates the lock object. Without it, each locked member would
            // throw when locking on null.
            this.SyncRoot = new object();
        }

        internal SafeDictionary(IEqualityComparer<TKey> comparer)
            : base(comparer)
        {
            this.SyncRoot = new object();
        }

        internal SafeDictionary(Dictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
            this.SyncRoot = new object();
        }

        /// <summary>
        /// Used by runtime serialization: the base constructor restores the entries from info, and
        /// this one creates a new lock.
        /// </summary>
        protected SafeDictionary(
          SerializationInfo info,
          StreamingContext context)
          : base(info, context)
        {
            this.SyncRoot = new object();
        }

        /// <summary>
        /// Public, so outside code can lock on it to make a sequence such as ContainsKey followed
        /// by Add atomic with respect to the locked members.
        /// </summary>
        public object SyncRoot { get; private set; }

        public new TValue this[TKey key]
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return base[key];
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    base[key] = value;
                }
            }
        }

        public new bool ContainsKey(TKey key)
        {
            lock (this.SyncRoot)
            {
                return base.ContainsKey(key);
            }
        }

        /// <summary>
        /// Like Dictionary.Add, this throws on a duplicate key. ReadXml adds through it, so a
        /// repeated key in the XML stops reading with that exception.
        /// </summary>
        public new void Add(TKey key, TValue value)
        {
            lock (this.SyncRoot)
            {
                base.Add(key, value);
            }
        }

        public new bool TryGetValue(TKey key, out TValue value)
        {
            lock (this.SyncRoot)
            {
                return base.TryGetValue(key, out value);
            }
        }

        #region IXmlSerializable

        /// <summary>
        /// Returning null is the usual choice for IXmlSerializable implementations.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Emptiness must be recorded before Read moves past the start tag, because a
            // self-closing element has no end tag to consume.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
            {
                return;
            }

            try
            {
                // Loops until the enclosing end tag. MoveToContent at the bottom skips whitespace,
                // so this check sees either the next Item or the end tag.
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    reader.ReadStartElement("Item");

                    // The end tags are read in finally blocks, so they are consumed even when
                    // Deserialize throws. The exception still propagates.
                    try
                    {
                        reader.ReadStartElement("Key");

                        TKey key;

                        try
                        {
                            key = (TKey)keySerializer.Deserialize(reader);
                        }
                        finally
                        {
                            reader.ReadEndElement();
                        }

                        reader.ReadStartElement("Value");

                        TValue value;

                        try
                        {
                            value = (TValue)valueSerializer.Deserialize(reader);
                        }
                        finally
                        {
                            reader.ReadEndElement();
                        }

                        this.Add(key, value);
                    }
                    finally
                    {
                        reader.ReadEndElement();
                    }

                    reader.MoveToContent();
                }
            }
            finally
            {
                // Consumes the enclosing end tag, leaving the reader positioned after this
                // dictionary as the interface requires.
                reader.ReadEndElement();
            }
        }

        /// <summary>
        /// Writes no enclosing element, because the calling serializer supplies it. ReadXml
        /// consumes that element's start and end tags.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Each Key and Value element wraps the element XmlSerializer writes for that type. For
            // example, a string key becomes a string element inside Key.
            foreach (KeyValuePair<TKey, TValue> keyValuePair in this)
            {
                writer.WriteStartElement("Item");

                try
                {
                    writer.WriteStartElement("Key");

                    try
                    {
                        keySerializer.Serialize(writer, keyValuePair.Key);
                    }
                    finally
                    {
                        writer.WriteEndElement();
                    }

                    writer.WriteStartElement("Value");

                    try
                    {
                        valueSerializer.Serialize(writer, keyValuePair.Value);
                    }
                    finally
                    {
                        writer.WriteEndElement();
                    }
                }
                finally
                {
                    writer.WriteEndElement();
                }
            }
        }
        #endregion
    }

}
