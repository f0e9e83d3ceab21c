/*
 * Wraps byte ranges as text-decodable data and datagrams, carries connection and login settings,
 * and extends the framework endpoint with a host name string, a port range and XML persistence.
 * Segment holds a buffer, offset and count; Data adds an encoding, delimiter and direction;
 * Datagram adds the endpoint it came with. The IPEndPoint type resolves a name or literal address
 * through UnwrapHostNameOrAddress. BindSocket walks its port range until a bind succeeds, and
 * ReadXml and WriteXml round-trip the name, the address bytes and the port.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Serialization;


namespace LandeDex {
    [SerializableAttribute()]
    public class BriderixLicenseException : Exception {
        /// <summary>
        /// Constructors are internal, so only code in this assembly can raise this exception.
        /// </summary>
        internal BriderixLicenseException(string message): base(message) { }
        internal BriderixLicenseException(string message, Exception innerException)
            : base(message, innerException) {
        }
    }

    /// <summary>
    /// Bytes moved over a socket. ToString decodes only the Count bytes starting at Offset, not the
    /// whole buffer.
    /// </summary>
    public class Data : Segment {
        private DataDirection m_Direction;
        private Encoding m_Encoding;
        private byte[] m_Delimiter;

        public DataDirection Direction { get { return m_Direction; } private set { m_Direction = value; } }
        public Encoding Encoding { get { return m_Encoding; } private set { m_Encoding = value; } }
        public byte[] Delimiter { get { return m_Delimiter; } private set { m_Delimiter = value; } }

        /// <summary>
        /// Chains to the constructor below with Encoding.Default, which in turn supplies a null
        /// delimiter and DataDirection.In.
        /// </summary>
        internal Data(byte[] buffer, int offset, int count)
            : this(buffer, offset, count, Encoding.Default) { }

        internal Data(byte[] buffer, int offset, int count, Encoding encoding)
            : this(buffer, offset, count, encoding, null, DataDirection.In) { }

        internal Data(byte[] buffer, int offset, int count, Encoding encoding, byte[] delimiter, DataDirection direction)
            : base(buffer, offset, count) {
            Encoding = encoding;
            Delimiter = delimiter;
            Direction = direction;
        }

        public override string ToString() {
            // Returns text from the slice only. For example, Offset 4 and Count 3 decode
            // buffer[4..6].
            return Encoding.GetString(Buffer, Offset, Count);
        }
    }

    public class BaseEventArgs : EventArgs {
        public BaseEventArgs() { }
    }

    public class DataEventArgs : UserStateEventArgs {
        private Data m_Data;

        internal DataEventArgs(Data data, string message, object userState)
            : base(message, userState) {
            Data = data;
        }

        public Data Data { get { return m_Data; } private set { m_Data = value; } }
        /// <summary>
        /// Delegates to Data.ToString, so a null Data throws NullReferenceException here.
        /// </summary>
        public override string ToString() { return Data.ToString(); }
    }

    public class Datagram : Data {
        public readonly System.Net.IPEndPoint Origin;
        /// <summary>
        /// Goes through the four-argument Data constructor, so a datagram always has a null
        /// delimiter and DataDirection.In.
        /// </summary>
        internal Datagram(byte[] buffer, int offset, int count, Encoding encoding, System.Net.IPEndPoint origin)
            : base(buffer, offset, count, encoding) {
            Origin = origin;
        }
    }

    [Serializable]
    public class LoginData {
        /// <summary>
        /// The parameterless constructor and the property setters do no checks, so only the
        /// four-argument constructor enforces the rules below.
        /// </summary>
        public LoginData() { }

        public string HostNameOrAddress { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public LoginData(string hostNameOrAddress, int port, string username, string password) {
            if (hostNameOrAddress == null) {
                throw new ArgumentException("hostNameOrAddress must be non-null");
            }
            // Zero passes this check; only negative ports are rejected. Username and password may
            // be null.
            if (port < 0) {
                throw new ArgumentException("port must be non-negative");
            }
            HostNameOrAddress = hostNameOrAddress;
            Port = port;
            Username = username;
            Password = password;
        }
    }

    public class Segment {
        private byte[] m_Buffer;
        private int m_Offset;
        private int m_Count;

        public byte[] Buffer { get { return m_Buffer; } }
        public int Offset { get { return m_Offset; } }
        public int Count { get { return m_Count; } }

        /// <summary>
        /// Stores the array reference with no bounds checks, so callers must keep offset and count
        /// inside the buffer.
        /// </summary>
        public Segment(byte[] buffer, int offset, int count) {
            m_Buffer = buffer;
            m_Offset = offset;
            m_Count = count;
        }
    }

    public class SocketBase: ComponentBase {
        private System.Net.Sockets.Socket m_Socket;
        private bool m_Disposed;

        internal SocketBase() {
        }

        [BrowsableAttribute(false)]
        public Socket Socket { get { return m_Socket; } internal set { m_Socket = value; } }

        /// <summary>
        /// The m_Disposed flag makes repeated calls no-ops. The socket is closed only on an
        /// explicit Dispose, not from a finalizer path, and the flag is set after base.Dispose
        /// runs.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (m_Disposed) return;
            if (disposing) {
                if (Socket != null) Socket.Close();
            }
            base.Dispose(disposing);
            m_Disposed = true;
        }
    }

    [SerializableAttribute]
    [TypeConverterAttribute(typeof(ExpandableObjectConverter))]
    [XmlRootAttribute(DataType = "Briderix.IPEndPoint")]
    public class IPEndPoint : System.Net.IPEndPoint, IXmlSerializable {
        /// <summary>
        /// Number of extra ports after Port that BindSocket may try; zero means only Port itself.
        /// </summary>
        public int Range;
        private string m_HostNameOrAddress = String.Empty;

        public IPEndPoint() : base(IPAddress.Any, 0) { }

        /// <summary>
        /// InterNetwork selects IPAddress.Any; every other family falls back to IPv6Any.
        /// </summary>
        public IPEndPoint(AddressFamily addressFamily) : base(addressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0) { }

        public IPEndPoint(IPAddress address, int port) : base(address, port) { }

        public IPEndPoint(IPAddress address, int port, int range) : base(address, port) { Range = range; }

        /// <summary>
        /// Without an explicit family, the name resolves to an IPv4 address, and the original
        /// string is kept for HostNameOrAddress.
        /// </summary>
        public IPEndPoint(string hostNameOrAddress) : base(UnwrapHostNameOrAddress(hostNameOrAddress, AddressFamily.InterNetwork), 0) { m_HostNameOrAddress = hostNameOrAddress; }

        public IPEndPoint(string hostNameOrAddress, int port) : base(UnwrapHostNameOrAddress(hostNameOrAddress, AddressFamily.InterNetwork), port) { m_HostNameOrAddress = hostNameOrAddress; }

        public IPEndPoint(string hostNameOrAddress, AddressFamily addressFamily, int port) : base(UnwrapHostNameOrAddress(hostNameOrAddress, addressFamily), port) { m_HostNameOrAddress = hostNameOrAddress; }

        public IPEndPoint(string hostNameOrAddress, AddressFamily addressFamily, int port, int range) : base(UnwrapHostNameOrAddress(hostNameOrAddress, addressFamily), port) { m_HostNameOrAddress = hostNameOrAddress; Range = range; }

        /// <summary>
        /// Parses the address literally with no DNS lookup, so hostNameOrAddress is stored only as
        /// a label and need not match the address.
        /// </summary>
        public IPEndPoint(string hostNameOrAddress, string address, int port, int range) : base(IPAddress.Parse(address), port) { m_HostNameOrAddress = hostNameOrAddress; Range = range; }

        [Description("The string value that was resolved to create this IPEndPoint.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [RefreshProperties(RefreshProperties.All)]
        public string  HostNameOrAddress {
            get {
                return m_HostNameOrAddress;
            }
            set {
                // Resolves first, using the endpoint's current address family. If the lookup
                // throws, neither the address nor the stored string changes.
                Address = UnwrapHostNameOrAddress(value, this.AddressFamily);
                m_HostNameOrAddress = value;
            }
        }

        [Description("The host name or address used to create this IPEndPoint with ':port' appended.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [RefreshProperties(RefreshProperties.All)]
        public string HostNameOrAddressColonPort {
            get {
                // A colon is taken to mean an IPv6 literal, which gets brackets added where
                // missing before the port is appended. For example, "::1" with port 80 gives
                // "[::1]:80", and "host" with port 21 gives "host:21".
                if (m_HostNameOrAddress.Contains(":")) {
                    m_HostNameOrAddress.Trim();
                    StringBuilder sb = new StringBuilder();
                    if (!m_HostNameOrAddress.StartsWith("[", false, System.Globalization.CultureInfo.InvariantCulture))
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", "[");
                    sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", m_HostNameOrAddress);
                    if (!m_HostNameOrAddress.EndsWith("]", false, System.Globalization.CultureInfo.InvariantCulture))
                        sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", "]");
                    return sb.ToString() + ":" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
                } else {
                    return m_HostNameOrAddress + ":" + Port.ToString();
                }
            }
        }

        [Description("Gets or sets the port number of the endpoint.")]
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue(0)]
        public new int Port {
            get {
                return base.Port;
            }
            set {
                base.Port = value;
            }
        }

        [Description("Gets the address of the endpoint.")]
        public new IPAddress Address {
            get {
                return base.Address;
            }
            set {
                base.Address = value;
            }
        }

        [System.Security.SecurityCritical]
        internal void BindSocket(Socket socket) {
            // The port range is inclusive. For example, Port 5000 and Range 2 try 5000, 5001 and
            // 5002 in order. A negative Range makes lastPort smaller than Port, so the loop never
            // runs and nothing is bound or thrown.
            int lastPort = Port + Range;
            for (int currentPort = Port; currentPort <= lastPort; ++currentPort) {
                try {
                    socket.Bind(new IPEndPoint(Address, currentPort));
                    break;
                } catch (Exception) {
                    // Failures on earlier ports are swallowed. Only the exception from the last
                    // port in the range reaches the caller.
                    if (currentPort == lastPort) throw;
                    continue;
                }
            }
        }

        private static IPAddress UnwrapHostNameOrAddress(string hostNameOrAddress, AddressFamily addressFamily) {
            IPAddress address;
            // A literal address is returned as is, even when its family differs from
            // addressFamily.
            if (IPAddress.TryParse(hostNameOrAddress, out address)) {
                return address;
            } else {
                // Converts an internationalized name to its ASCII form before the DNS query.
                if (!String.IsNullOrEmpty(hostNameOrAddress)) hostNameOrAddress = new IdnMapping().GetAscii(hostNameOrAddress);
                // This is a synchronous DNS lookup, so every constructor or setter that passes a
                // host name can block on the network.
                IPAddress[] hostAddresses = Dns.GetHostAddresses(hostNameOrAddress);
                foreach (IPAddress hostAddress in hostAddresses) {
                    // Picks the first address of the requested family in the order DNS returned
                    // them. If none match, the lookup fails with HostNotFound even though the name
                    // resolved.
                    if (hostAddress.AddressFamily == addressFamily) {
                        return hostAddress;
                    }
                }
                throw new SocketException((int)SocketError.HostNotFound);
            }
        }

        public System.Xml.Schema.XmlSchema GetSchema() {
            // Returning null is the usual IXmlSerializable answer; the schema is not described.
            return null;
        }

        /// <summary>
        /// Expects the three child elements in the order WriteXml emits them.
        /// </summary>
        public void ReadXml(XmlReader reader) {
            reader.ReadStartElement();
            try {
                // Assigns the field directly, so reading back does no DNS lookup; the stored
                // address bytes are used instead.
                m_HostNameOrAddress = reader.ReadElementContentAsString();
                byte[] addressBytes = System.Convert.FromBase64String(reader.ReadElementContentAsString());
                // The base64 text decodes to 4 bytes for IPv4 or 16 for IPv6, and the IPAddress
                // byte constructor accepts those lengths.
                Address = new IPAddress(addressBytes);
                string portString = reader.ReadElementContentAsString();
                int port = -1;
                // A port that does not parse becomes 0 instead of throwing.
                if (!Int32.TryParse(portString, out port))
                    port = 0;
                Port = port;
            }finally{
                // Runs even when a child element fails, so the reader's end element is consumed
                // either way.
                reader.ReadEndElement();
            }
        }

        public void WriteXml(XmlWriter writer) {
            writer.WriteElementString("HostNameOrAddress", m_HostNameOrAddress);
            // The address is stored as base64 of its raw bytes, and ReadXml rebuilds it from the
            // same form.
            string addressBytes = System.Convert.ToBase64String(Address.GetAddressBytes());
            writer.WriteElementString("Address", addressBytes);
            writer.WriteElementString("Port", Port.ToString());
        }
    }
}
