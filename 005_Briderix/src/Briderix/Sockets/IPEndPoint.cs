using System;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Briderix.Sockets
{
    /// <summary>
    /// This class contains a host:port pair which together with the AddressFamily 
    /// it belongs to comprises a connection endpoint on TCP/IP network.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    [XmlRoot(DataType = "Briderix.IPEndPoint")]
    public class IPEndPoint : System.Net.IPEndPoint, IXmlSerializable
    {
        /// <summary>
        /// Keeps the text that was resolved, so proxies can send the host name rather than the
        /// resolved address.
        /// </summary>
        string m_HostNameOrAddress = string.Empty;
        /// <summary>
        /// Number of ports above Port also tried when binding; 0 tries only Port.
        /// </summary>
        public int Range = 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class.
        /// </summary>
        public IPEndPoint()
            : base(IPAddress.Any, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class 
        /// with the specified <see cref="AddressFamily"/>.
        /// </summary>
        public IPEndPoint(AddressFamily addressFamily)
            : base(addressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class 
        /// with the specified IP address and Port number.
        /// </summary>
        public IPEndPoint(IPAddress address, int port)
            : base(address, port)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class 
        /// with the specified IP address and Port number.
        /// </summary>
        public IPEndPoint(IPAddress address, int port, int range)
            : base(address, port)
        {
            Range = range;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class 
        /// using the specified host name or IP address.
        /// </summary>
        public IPEndPoint(string hostNameOrAddress)
            : base(GetIP(hostNameOrAddress, AddressFamily.InterNetwork), 0)
        {
            this.m_HostNameOrAddress = hostNameOrAddress;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class 
        /// with the specified host name or IP address and Port number.
        /// </summary>
        public IPEndPoint(string hostNameOrAddress, int port)
            : base(GetIP(hostNameOrAddress, AddressFamily.InterNetwork), port)
        {
            this.m_HostNameOrAddress = hostNameOrAddress;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class 
        /// with the specified host name or IP address, Address Family and Port number.
        /// </summary>
        public IPEndPoint(string hostNameOrAddress, AddressFamily addressFamily, int port)
            : base(GetIP(hostNameOrAddress, addressFamily), port)
        {
            this.m_HostNameOrAddress = hostNameOrAddress;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class 
        /// with the specified host name or IP address, Address Family and Port number.
        /// </summary>
        public IPEndPoint(string hostNameOrAddress, AddressFamily addressFamily, int port, int range)
            : base(GetIP(hostNameOrAddress, addressFamily), port)
        {
            m_HostNameOrAddress = hostNameOrAddress;
            Range = range;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IPEndPoint"/> class 
        /// with the specified host name or IP address, Address Family and Port number.
        /// </summary>
        public IPEndPoint(string hostNameOrAddress, string address, int port, int range)
            : base(IPAddress.Parse(address), port)
        {
            m_HostNameOrAddress = hostNameOrAddress;
            Range = range;
        }


        /// <summary>
        /// Gets or sets the host name or IP address used to 
        /// launch this EndPoint.
        /// </summary>
        [Description("The string value that was resolved to create this IPEndPoint.")]
        [RefreshProperties(RefreshProperties.All)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string HostNameOrAddress
        {
            get
            {
                return this.m_HostNameOrAddress;
            }
            set
            {
                // The name is resolved first, so on failure neither the address nor the name
                // changes.
                Address = GetIP(value, this.AddressFamily);
                this.m_HostNameOrAddress = value;
            }
        }

        /// <summary>
        /// Gets the host name or IP address and the port number used to 
        /// launch this EndPoint.
        /// </summary>
        [Description("The host name or address used to create this IPEndPoint with ':port' appended.")]
        [RefreshProperties(RefreshProperties.All)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string HostNameOrAddressColonPort
        {
            get
            {
                // Any colon marks an IPv6 literal, which gets brackets so its port can be told
                // apart: "::1" with port 80 gives "[::1]:80".
                if (m_HostNameOrAddress.Contains(":"))
                {
                    m_HostNameOrAddress.Trim();

                    StringBuilder b = new StringBuilder();
                    if (!m_HostNameOrAddress.StartsWith(@"[", false, CultureInfo.InvariantCulture))
                    {
                        b.AppendFormat(CultureInfo.InvariantCulture, "{0}", @"[");
                    }

                    b.AppendFormat(CultureInfo.InvariantCulture, "{0}", m_HostNameOrAddress);
                    if (!m_HostNameOrAddress.EndsWith(@"]", false, CultureInfo.InvariantCulture))
                    {
                        b.AppendFormat(CultureInfo.InvariantCulture, "{0}", @"]");
                    }
                    return b.ToString() + ":" + Port.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    return m_HostNameOrAddress + ":" + Port.ToString();
                }
            }
        }

        /// <summary>
        /// Gets or sets the TCP port number of the Endpoint.
        /// </summary>
        [Description("Gets or sets the port number of the endpoint.")]
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue(0)]
        public new int Port
        {
            get
            {
                return base.Port;
            }
            set
            {
                base.Port = value;
            }
        }

        /// <summary>
        /// Gets or sets the IP address of the Endpoint.
        /// </summary>
        [Description("Gets the address of the endpoint.")]
        public new IPAddress Address
        {
            get
            {
                return base.Address;
            }
            set
            {
                base.Address = value;
            }
        }

        [SecurityCritical]
        internal void BindWithinRange(Socket socket)
        {
            try
            {
                new SocketPermission(PermissionState.Unrestricted).Assert();
            }
            catch
            {
            }

            // With Port 5000 and Range 3, ports 5000 to 5003 are tried in order and the first that
            // binds wins.
            int endPort = Port + Range;
            for (int port = Port; port <= endPort; port++)
            {
                IPEndPoint endPoint = new IPEndPoint(Address, port);

                try
                {
                    socket.Bind(endPoint);
                    break;
                }
                catch (Exception)
                {
                    // We failed to bind to this port if we're on the last port then re-throw
                    if (port == endPort)
                    {
                        throw;
                    }
                    else
                    {
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Internal method to create a valid IPAddress from a host name 
        /// or address string.
        /// </summary>
        private static IPAddress GetIP(string hostNameOrAddress, AddressFamily addressFamily)
        {
            IPAddress address;

            // A string that parses as an address is used as is, whatever addressFamily asks for.
            if (!IPAddress.TryParse(hostNameOrAddress, out address))
            {
                // need to perform punycoding in case the name contains non-ASCII Unicode characters
                if (!String.IsNullOrEmpty(hostNameOrAddress))
                {
                    IdnMapping mapping = new IdnMapping();
                    string punycoded = mapping.GetAscii(hostNameOrAddress);
                    hostNameOrAddress = punycoded;
                }

                IPAddress[] hostEntry = System.Net.Dns.GetHostAddresses(hostNameOrAddress);

                int i = 0;

                // The first resolved address of the requested family is returned, in the order DNS
                // gives them.
                while (i < hostEntry.Length)
                {
                    IPAddress currAddress = hostEntry[i];

                    if (currAddress.AddressFamily == addressFamily)
                    {
                        return currAddress;
                    }

                    i++;
                }

                throw new SocketException((int)SocketError.HostNotFound);
            }

            return address;
        }


        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            reader.ReadStartElement();

            try
            {
                // The elements must appear in the order WriteXml writes them: name, base64 address
                // bytes, then port.
                m_HostNameOrAddress = reader.ReadElementContentAsString();

                byte[] data = Convert.FromBase64String(reader.ReadElementContentAsString());
                Address = new IPAddress(data);

                string p = reader.ReadElementContentAsString();
                int port = -1;
                // A port that does not parse becomes 0.
                if (!int.TryParse(p, out port))
                {
                    port = 0;
                }
                Port = port;
            }
            finally
            {
                // The end element is consumed even when reading fails, so the reader stays aligned
                // with the enclosing document.
                reader.ReadEndElement();
            }
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteElementString("HostNameOrAddress", m_HostNameOrAddress);
            writer.WriteElementString("Address", Convert.ToBase64String(Address.GetAddressBytes()));
            writer.WriteElementString("Port", Port.ToString());
        }
    }
}
