using System;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Security;
using System.Security.Permissions;

namespace Briderix.Telnet
{
    /// <summary>
    /// The SocketBase type is the abstract base type for all network components that operate on a socket.
    /// It uses the <see cref="SocketOption"/> object to expose component socket options to client applications,
    /// which can override various values to configure the way the component interacts with web hosts and services.
    /// </summary>
    public class SocketBase : ComponentBase
    {
        Socket m_Socket;
        bool disposed;

        internal SocketBase()
        {
        }

        /// <summary>
        /// Gets a value that contains the socket connected to a remote host. If no socket
        /// is connected the value of this property is null. 
        /// </summary>
        [Browsable(false)]
        public Socket Socket
        {
            get
            {
                return m_Socket;
            }
            internal set
            {
                m_Socket = value;
            }
        }

        protected override void Dispose ( bool disposing ) {
		// Disposal runs once; later calls return without closing the socket or disposing the base
		// again.
		if( disposed )
			return ;
		
		// The socket is closed only on explicit disposal, not from a finalizer, since it is a
		// managed object.
		if( disposing )
		if( Socket != null )
			Socket . Close () ;
		
		base .Dispose ( disposing ) ;
		// The flag is set after the base disposal, so an exception there leaves the object open to
		// another disposal attempt.
		disposed = true ;
	}
    }

    /// <summary>
    /// A .NET implementation of the System.Net.IPEndPoint class which supports XML serialization. 
    /// </summary>
    [Serializable, TypeConverter(typeof(ExpandableObjectConverter)), XmlRoot(DataType = "Briderix.IPEndPoint")]
    public class IPEndPoint : System.Net.IPEndPoint, IXmlSerializable
    {
        string m_HostNameOrAddress = String.Empty;
        public int Range;

        /// <summary>
        /// Initializes an new instance of the <see cref="IPEndPoint"/> class with the specified address and port number.
        /// </summary>
        public IPEndPoint()
            : base(IPAddress.Any, 0)
        {
        }

        /// <summary>
        /// Initializes an new instance of the <see cref="IPEndPoint"/> class with the specified address family.
        /// </summary>
        /// <param name="addressFamily">The IPEndPoint address family.</param>
        public IPEndPoint(AddressFamily addressFamily)
            : base((addressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any), 0)
        {
        }

        /// <summary>
        /// Initializes an new instance of the <see cref="IPEndPoint"/> class with the specified address and port number.
        /// </summary>
        /// <param name="address">The IP address.</param>
        /// <param name="port">The port number.</param>
        public IPEndPoint(IPAddress address, int port)
            : base(address, port)
        {
        }

        /// <summary>
        /// Initializes an new instance of the <see cref="IPEndPoint"/> class with the specified address and port number.
        /// </summary>
        /// <param name="address">The IP address.</param>
        /// <param name="port">The port number.</param>
        /// <param name="range">The maximum sequential port number.</param>
        public IPEndPoint(IPAddress address, int port, int range)
            : base(address, port)
        {
            this.Range = range;
        }

        /// <summary>
        /// Initializes an new instance of the <see cref="IPEndPoint"/> class with the specified hostname or IP address.
        /// </summary>
        /// <param name="hostNameOrAddress">The hostname or IP address.</param>
        public IPEndPoint(string hostNameOrAddress)
            : base(IPEndPoint.GetAddress(hostNameOrAddress, AddressFamily.InterNetwork), 0)
        {
            // The supplied string is kept as given, while the resolved IPv4 address is stored on
            // the base endpoint.
            this.m_HostNameOrAddress = hostNameOrAddress;
        }

        /// <summary>
        /// Initializes an new instance of the <see cref="IPEndPoint"/> class with the specified hostname or IP address and port number.
        /// </summary>
        /// <param name="hostNameOrAddress">The hostname or IP address.</param>
        /// <param name="port">The port number.</param>
        public IPEndPoint(string hostNameOrAddress, int port)
            : base(IPEndPoint.GetAddress(hostNameOrAddress, AddressFamily.InterNetwork), port)
        {
            this.m_HostNameOrAddress = hostNameOrAddress;
        }

        /// <summary>
        /// Initializes an new instance of the <see cref="IPEndPoint"/> class with the specified hostname or IP address, address family, and port number.
        /// </summary>
        /// <param name="hostNameOrAddress">The hostname or IP address.</param>
        /// <param name="addressFamily">The server address family.</param>
        /// <param name="port">The port number.</param>
        public IPEndPoint(string hostNameOrAddress, AddressFamily addressFamily, int port)
            : base(IPEndPoint.GetAddress(hostNameOrAddress, addressFamily), port)
        {
            this.m_HostNameOrAddress = hostNameOrAddress;
        }

        /// <summary>
        /// Initializes an new instance of the <see cref="IPEndPoint"/> class with the specified hostname or IP address, address family, and port number.
        /// </summary>
        /// <param name="hostNameOrAddress">The hostname or IP address.</param>
        /// <param name="addressFamily">The server address family.</param>
        /// <param name="port">The port number.</param>
        /// <param name="range">The maximum sequential port number.</param>
        public IPEndPoint(string hostNameOrAddress, AddressFamily addressFamily, int port, int range)
            : base(IPEndPoint.GetAddress(hostNameOrAddress, addressFamily), port)
        {
            this.m_HostNameOrAddress = hostNameOrAddress;
            this.Range = range;
        }

        /// <summary>
        /// The address string is parsed directly and no DNS lookup is made; the host name is stored
        /// as given and is not checked against the address.
        /// </summary>
        public IPEndPoint(string hostNameOrAddress, string address, int port, int range)
            : base(IPAddress.Parse(address), port)
        {
            this.m_HostNameOrAddress = hostNameOrAddress;
            this.Range = range;
        }

        /// <summary>
        /// Gets or sets the DNS hostname or IPv4 or IPv6 address of the endpoint.
        /// </summary>
        [Description("The string value that was resolved to create this IPEndPoint."), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), RefreshProperties(RefreshProperties.All)]
        public string HostNameOrAddress
        {
            get
            {
                return this.m_HostNameOrAddress;
            }
            set
            {
                // The address is resolved before the name is stored, so a failed lookup leaves
                // both the address and the name unchanged.
                this.Address = IPEndPoint.GetAddress(value, this.AddressFamily);
                this.m_HostNameOrAddress = value;
            }
        }

        /// <summary>
        /// Gets the DNS hostname or address that was used when the endpoint was constructed, appended with the port number.
        /// </summary>
        [Description("The host name or address used to create this IPEndPoint with ':port' appended."), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), RefreshProperties(RefreshProperties.All)]
        public string HostNameOrAddressColonPort
        {
            get
            {
                // A colon marks an IPv6 literal, which is wrapped in brackets so the port
                // separator stays unambiguous, for example "::1" with port 23 gives "[::1]:23".
                if (this.m_HostNameOrAddress.Contains(":"))
                {
                    this.m_HostNameOrAddress.Trim();
                    var value = new System.Text.StringBuilder();

                    // Brackets already present on either end are kept and not doubled.
                    if (!this.m_HostNameOrAddress.StartsWith("[", false, System.Globalization.CultureInfo.InvariantCulture))
                    {
                        value.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", "[");
                   }
                    value.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", this.m_HostNameOrAddress);

                    if (!this.m_HostNameOrAddress.EndsWith("]", false, System.Globalization.CultureInfo.InvariantCulture))
                    {
                        value.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", "]");
                    }

                    return value.ToString() + ":" + this.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                // A host name or IPv4 address is joined with the port directly, as in "host:23".
                return this.m_HostNameOrAddress + ":" + this.Port.ToString();
            }
        }
        
        /// <summary>
        /// Gets or sets the port number of the endpoint.
        /// </summary>
        [Description("Gets or sets the port number of the endpoint."), RefreshProperties(RefreshProperties.All), DefaultValue(0)]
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
        /// Gets the address of the endpoint.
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
        internal void BindToPortRange(Socket socket)
        {
            // The assert lets the bind run when callers up the stack lack socket permission; any
            // failure to assert is ignored and the bind is attempted anyway.
            try { new SocketPermission(PermissionState.Unrestricted).Assert(); }
            catch { }

            // Every port from Port through Port + Range inclusive is tried in order, so Range 0
            // tries only Port; for example Port 5000 with Range 3 tries 5000, 5001, 5002 and 5003.
            int lastPort = Port + Range;
            for (int port = Port; port <= lastPort; port++)
            {
                try
                {
                    socket.Bind(new IPEndPoint(this.Address, port));
                    break;
                }
                catch (Exception)
                {
                    // A failed bind is swallowed until the last port in the range, so only the
                    // exception from the final attempt reaches the caller; the first port that
                    // binds ends the loop.
                    if (port == lastPort)
                        throw;
                }
            }
        }

        static IPAddress GetAddress(string hostNameOrAddress, AddressFamily addressFamily)
        {
            IPAddress ip;

            // A literal address is returned as parsed even when its family differs from
            // addressFamily; only names that resolve through DNS are filtered by family.
            if (IPAddress.TryParse(hostNameOrAddress, out ip))
                return ip;

            // Non-empty host names are converted to their ASCII form so internationalized names
            // can be looked up in DNS.
            if (!String.IsNullOrEmpty(hostNameOrAddress))
                hostNameOrAddress = new System.Globalization.IdnMapping().GetAscii(hostNameOrAddress);

            var hostAddresses = Dns.GetHostAddresses(hostNameOrAddress);
            
            // The first resolved address of the requested family wins; if none match, the lookup
            // reports HostNotFound even though other families resolved.
            for (int i = 0; i < hostAddresses.Length; i++)
            {
                IPAddress addr = hostAddresses[i];

                if (addr.AddressFamily == addressFamily)
                    return addr;
            }

            throw new SocketException((int)SocketError.HostNotFound);
        }

        /// <summary>
        /// This method is reserved and should not be used.
        /// </summary>
        /// <returns>
        /// An <see cref="XmlSchema" /> that describes the XML representation of the object that is produced by the
        /// <see cref="IXmlSerializable.WriteXml" /> method and consumed by the <see cref="IXmlSerializable.ReadXml" />
        /// method.
        /// </returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the endpoint from an xml stream.
        /// </summary>
        /// <param name="reader">The xml reader.</param>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            // The elements must be read in the same order WriteXml writes them: host name or
            // address, Base64 address bytes, then port.
            reader.ReadStartElement();
            try
            {
                this.m_HostNameOrAddress = reader.ReadElementContentAsString();
                byte[] addressBits = Convert.FromBase64String(reader.ReadElementContentAsString());
                // The address comes from the stored bytes rather than from resolving the host name
                // again, so a reloaded endpoint keeps the address it was saved with.
                this.Address = new IPAddress(addressBits);
                string valueString = reader.ReadElementContentAsString();
                int port = -1;
                // A port value that does not parse as an integer is read as 0.
                if (!int.TryParse(valueString, out port))
                    port = 0;
                this.Port = port;
            }
            finally
            {
                // The end element is consumed even when reading the content throws, leaving the
                // reader past this endpoint.
                reader.ReadEndElement();
            }
        }

        /// <summary>
        /// Writes the endpoint to an xml stream.
        /// </summary>
        /// <param name="writer">The xml writer.</param>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            // Range is not written, so a reloaded endpoint always has a Range of 0.
            writer.WriteElementString("HostNameOrAddress", this.m_HostNameOrAddress);
            // The address is stored as Base64 of its bytes, which holds IPv4 and IPv6 alike.
            string base64Address = Convert.ToBase64String(this.Address.GetAddressBytes());
            writer.WriteElementString("Address", base64Address);
            writer.WriteElementString("Port", this.Port.ToString());
        }
    }

    /// <summary>
    /// The wrapper for native socket options used by components on a <see cref="SocketBase"/> type.
    /// The client component will use properties of this type to configure and interact
    /// with the host and server it is communicating with.
    /// </summary>
    [Serializable, TypeConverter(typeof(ExpandableObjectConverter))]
    public class SocketOption
    {
        [NonSerialized]
        internal SocketBase owner;
        int m_SendTimeout;
        bool m_ReuseAddress;
        bool m_ExclusiveAddressUse;
        /// <summary>
        /// The receive buffer defaults to 32768 bytes and the send buffer to 8192, matching the
        /// DefaultValue attributes on their properties.
        /// </summary>
        int m_ReceiveBufferSize = 32768;
        internal int m_ReceiveTimeout;
        int m_SendBufferSize = 8192;
        /// <summary>
        /// With no local endpoint set, the socket binds to the IPv4 wildcard address on port 0.
        /// </summary>
        internal System.Net.IPEndPoint LocalEndPoint = new IPEndPoint();

        internal SocketOption(SocketBase parent)
        {
            owner = parent;
        }

        [SecuritySafeCritical]
        internal void ApplyOptions ( ) {
		// Each assignment goes through its property setter, which pushes the stored value to the
		// socket when one is present; a value set before the socket existed is applied here.
		ReceiveBufferSize		= m_ReceiveBufferSize ;
		SendTimeout				= m_SendTimeout ;
		SendBufferSize			= m_SendBufferSize ;
		ExclusiveAddressUse		= m_ExclusiveAddressUse ;
		ReuseAddress			= m_ReuseAddress ;
		ReceiveTimeout			= m_ReceiveTimeout ;
		
		try {
			new SocketPermission( PermissionState.Unrestricted ) .Assert () ;
		} catch {
		}

		// A Briderix endpoint binds through its port range; any other endpoint is copied into a Briderix
		// endpoint and bound to its single address and port.
		if( LocalEndPoint is IPEndPoint )
			( ( IPEndPoint ) LocalEndPoint ) .BindToPortRange ( owner . Socket ) ;
		else
			owner . Socket . Bind ( new IPEndPoint ( LocalEndPoint . Address, LocalEndPoint . Port ) ) ;
	}

        internal void SetIntOption ( SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue )
        {
            owner.Socket.SetSocketOption(optionLevel, optionName, optionValue);
        }

        internal void SetBoolOption ( SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue )
        {
            owner.Socket.SetSocketOption(optionLevel, optionName, optionValue);
        }

        internal void SetBytesOption ( SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue )
        {
            owner.Socket.SetSocketOption(optionLevel, optionName, optionValue);
        }

        /// <summary>
        /// Gets or sets whether multiple sockets are allowed to bind to the same port.
        /// </summary>
        [Description("When set to true, forbids multiple socket bindings to the same address."), DefaultValue(false)]
        public bool ExclusiveAddressUse
        {
            get
            {
                // While a socket is present the live socket value is reported, which may differ
                // from the stored value if it was changed on the socket directly.
                if (owner.Socket != null)
                    return owner.Socket.ExclusiveAddressUse;
                return this.m_ExclusiveAddressUse;
            }
            set
            {
                // The value is always stored, so it survives to be applied by ApplyOptions when a
                // socket is created later.
                this.m_ExclusiveAddressUse = value;
                if (owner.Socket != null)
                    owner.Socket.ExclusiveAddressUse = value;
            }
        }

        /// <summary>
        /// Gets or sets the system receive buffer size.
        /// </summary>
        [Description("Gets or sets the size of the system receive buffer."), DefaultValue(32768)]
        public int ReceiveBufferSize
        {
            get
            {
                // The socket reports the buffer size it actually uses, which can differ from the
                // requested size.
                if (owner.Socket != null)
                    return (int)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer);
                return m_ReceiveBufferSize;
            }
            set
            {
                this.m_ReceiveBufferSize = value;
                if (owner.Socket != null)
                    SetIntOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, this.m_ReceiveBufferSize);
            }
        }

        /// <summary>
        /// Gets or sets the number of milliseconds the client will wait to receive data before timing out.
        /// </summary>
        [Description("Gets or sets the number of milliseconds that a socket Receive method will block before throwing a SocketException."), DefaultValue(0)]
        public virtual int ReceiveTimeout
        {
            get
            {
                if (owner.Socket != null)
                    return (int)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout);
                return m_ReceiveTimeout;
            }
            set
            {
                this.m_ReceiveTimeout = value;
                if (owner.Socket != null)
                    SetIntOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, this.m_ReceiveTimeout);
            }
        }

        /// <summary>
        /// Gets or sets whether multiple sockets are allowed to bind to the same address.
        /// </summary>
        [Description("When set to true, allows multiple socket bindings to the same address."), DefaultValue(false)]
        public bool ReuseAddress
        {
            get
            {
                if (owner.Socket != null)
                    return (bool)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress);
                return m_ReuseAddress;
            }
            set
            {
                this.m_ReuseAddress = value;
                if (owner.Socket != null)
                    SetBoolOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, this.m_ReuseAddress);
            }
        }

        /// <summary>
        /// Gets or sets the system send buffer size.
        /// </summary>
        [Description("Gets or sets the size of the system send buffer."), DefaultValue(8192)]
        public int SendBufferSize
        {
            get
            {
                if (owner.Socket != null)
                    return (int)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer);
                return m_SendBufferSize;
            }
            set
            {
                this.m_SendBufferSize = value;
                if (owner.Socket != null)
                    SetIntOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, this.m_SendBufferSize);
            }
        }

        /// <summary>
        /// Gets or sets the number of milliseconds the client will wait to send data before timing out.
        /// </summary>
        [Description("Gets or sets the number of milliseconds that a socket Send method will block before throwing a SocketException."), DefaultValue(0)]
        public int SendTimeout
        {
            get
            {
                if (owner.Socket != null)
                    return (int)owner.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout);
                return m_SendTimeout;
            }
            set
            {
                this.m_SendTimeout = value;
                if (owner.Socket != null)
                    SetIntOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, this.m_SendTimeout);
            }
        }
    }
}
