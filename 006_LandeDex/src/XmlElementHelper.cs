/*
 * Reads and writes single named XML elements holding endpoints, strings, booleans, enums and
 * integers, so a serializer can call them one after another in document order. Most readers treat
 * an empty element such as <Name/> as a default: a null endpoint, an empty string, false or 0;
 * ReadEnumElement has no such check. System.Net endpoints are written as child Address and Port
 * elements, which ReadIPEndPointElement expects in that order. The other endpoint type reads and
 * writes its own content between the wrapper tags.
 */
using System;
using System.Net;
using System.Xml;

/// <summary>
/// Helper for XML serialization
/// </summary>
internal class XmlElementHelper
{
    internal void ReadEndPointElement(XmlReader reader, string elementName, Briderix.Sockets.IPEndPoint endPoint)
    {
        // An empty element is consumed by a single Read, and endPoint is left unchanged.
        if (reader.IsStartElement(elementName) && reader.IsEmptyElement)
        {
            reader.Read();
            return;
        }

        reader.ReadStartElement(elementName);

        // ReadEndElement below succeeds only if endPoint's ReadXml stops at this element's closing
        // tag.
        endPoint.ReadXml(reader);

        reader.ReadEndElement();
    }

    internal void WriteEndPointElement(XmlWriter writer, string elementName, Briderix.Sockets.IPEndPoint endPoint)
    {
        writer.WriteStartElement(elementName);

        endPoint.WriteXml(writer);

        writer.WriteEndElement();
    }

    internal System.Net.IPEndPoint ReadIPEndPointElement(XmlReader reader, string elementName)
    {
        if (reader.IsStartElement(elementName) && reader.IsEmptyElement)
        {
            reader.Read();
            return null;
        }

        reader.ReadStartElement(elementName);

        reader.ReadStartElement("Address");

        string address = reader.ReadString();

        reader.ReadEndElement();

        reader.ReadStartElement("Port");

        string portText = reader.ReadString();

        reader.ReadEndElement();

        reader.ReadEndElement();

        int port = -1;

        // Port text that is not a valid integer becomes 0 instead of throwing, and the initial -1
        // is always overwritten.
        if (!int.TryParse(portText, out port))
        {
            port = 0;
        }

        // The address is parsed with no fallback, so malformed Address text throws here, after the
        // whole element has been consumed.
        return new System.Net.IPEndPoint(System.Net.IPAddress.Parse(address), port);
    }

    internal void WriteIPEndPointElement(XmlWriter writer, string elementName, System.Net.IPEndPoint endPoint)
    {
        writer.WriteStartElement(elementName);

        writer.WriteStartElement("Address");

        // IPAddress.ToString gives text that IPAddress.Parse accepts when ReadIPEndPointElement
        // reads it back.
        writer.WriteString(endPoint.Address.ToString());

        writer.WriteEndElement();

        writer.WriteStartElement("Port");

        writer.WriteString(endPoint.Port.ToString());

        writer.WriteEndElement();

        writer.WriteEndElement();
    }

    internal void WriteStringElement(XmlWriter writer, string elementName, string value)
    {
        writer.WriteStartElement(elementName);

        writer.WriteString(value);

        writer.WriteEndElement();
    }

    internal void WriteStringArrayElement(XmlWriter writer, string elementName, string[] values)
    {
        writer.WriteStartElement(elementName);

        writer.WriteValue(values);

        writer.WriteEndElement();
    }

    internal string ReadStringElement(XmlReader reader, string elementName)
    {
        if (reader.IsStartElement(elementName) && reader.IsEmptyElement)
        {
            reader.Read();
            return string.Empty;
        }

        reader.ReadStartElement(elementName);

        string value = reader.ReadString();

        reader.ReadEndElement();

        return value;
    }

    internal bool ReadBoolElement(XmlReader reader, string elementName)
    {
        if (reader.IsStartElement(elementName) && reader.IsEmptyElement)
        {
            reader.Read();
            return false;
        }

        reader.ReadStartElement(elementName);

        string value = reader.ReadString();

        reader.ReadEndElement();

        // bool.Parse accepts "True" or "False" in any case, so values written with bool.ToString
        // read back, while any other text throws.
        return bool.Parse(value);
    }

    internal T ReadEnumElement<T>(XmlReader reader, string elementName) where T : struct
    {
        reader.ReadStartElement(elementName);

        string value = reader.ReadString();

        reader.ReadEndElement();

        // The text must be a member name or number of T, and names are matched case-sensitively.
        return (T)Enum.Parse(typeof(T), value);
    }

    internal int ReadIntElement(XmlReader reader, string elementName)
    {
        if (reader.IsStartElement(elementName) && reader.IsEmptyElement)
        {
            reader.Read();
            return 0;
        }

        reader.ReadStartElement(elementName);

        string value = reader.ReadString();

        reader.ReadEndElement();

        // Non-integer text throws here, unlike the Port case above, which falls back to 0.
        return int.Parse(value);
    }
}
