using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace QuateTec
{
	using Briderix.Sockets;

    /// <summary>
    /// Represents an <see cref="SnmpBase"/> component specialized for the transport of SNMP messages between agents and managers.
    /// </summary>
    [Description("Specializes packet communications for the transport of SNMP messages between agents and managers.")]
    [ToolboxItem(true)]
    [Designer(typeof(MibImportDesigner))]
    [LicenseProvider(typeof(LicenseProvider))]
    public class Agent : SnmpBase
    {
        /// <summary>
        /// Specifies the default port to be used by agents to accept SNMP requests.
        /// Contains the value 161.
        /// </summary>
        public const int DefaultPort = 161;

        /// <summary>
        /// Specifies the default DTLS port to be used by agents to accept SNMP requests.
        /// Contains the value 10161.
        /// </summary>
        public const int DTLSDefaultPort = 10161;

        /// <summary>
        /// Uptime is measured from this instant until Start resets it.
        /// </summary>
        System.DateTime startTime = System.DateTime.Now;

        /// <summary>
        /// Contains a collection of <see cref="Variable"/>, representing the SNMP variables available
        /// at the agent. The manager can use these variables names in SNMP requests to perform SNMP-Get or
        /// SNMP-Set operations.
        /// </summary>
        public VariableList Variables = new VariableList();

        /// <summary>
        /// Initializes a new instance of the <see cref="Agent"/> class.
        /// </summary>
        /// <param name="container">The object that acts as the parent of this component.</param>
        public Agent(IContainer container)
        {
            if (container != null)
                container.Add(this);
            // The session security is seeded with a fixed byte string, so every Agent instance
            // starts with the same seed.
            Security = new SessionSecurity(Encoding.UTF8.GetBytes("Briderix.PowerSNMP.Agent"));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Agent"/> class.
        /// </summary>
        public Agent()
            : this(null)
        {
        }

        /// <summary>
        /// Opens the socket associated to this <see cref="Agent"/> on the default port of the current transport, operating
        /// in single-mode (no dual-stack support) and accepting H/W broadcast.
        /// As soon as a packet is available on the associated port, the specified <see cref="RequestReceived"/> callback
        /// will be invoked with the specified state. This instance method is the very minimum necessary to initate an SNMP agent operation.
        /// </summary>
        /// <param name="callback">A reference to the delegate that references a method that will be called when a packet is received.</param>
        /// <param name="state">A user-defined object that will be passed to the supplied delegate whenever called.</param>
        /// <exception cref="SnmpException">In cases an error occurs while trying to open the underlying socket or binding to the associated port.</exception>
        public void Start(RequestReceived callback, object state)
        {
            // With no endpoint given, the port follows the transport: 161 for UDP and 10161 for
            // DTLS.
            Start(
                callback,
                new IPEndPoint(IPAddress.Any, this.Transport == Transport.UDP ? DefaultPort : DTLSDefaultPort),
                true,
                state
                );
        }

        /// <summary>
        /// Opens the socket associated to this <see cref="Agent"/> on specified endpoint. As soon as a packet is available on the associated port,
        /// the specified <see cref="RequestReceived"/> callback will be invoked with the specified state.
        /// </summary>
        /// <param name="callback">A reference to the delegate that references a method that will be called when a packet is received.</param>
        /// <param name="localEP">The local network endpoint to attach to.</param>
        /// <param name="acceptBroadcast">If a H/W broadcast can be accepted by agent.</param>
        /// <param name="state">A user-defined object that will be passed to the supplied delegate whenever called.</param>
        /// <exception cref="SnmpException">In cases an error occurs while trying to open the underlying socket or binding to the associated port.</exception>
        public void Start(RequestReceived callback, System.Net.IPEndPoint localEP, bool acceptBroadcast, object state)
        {
            Start(callback, localEP, acceptBroadcast, false, state);
        }

        /// <summary>
        /// Opens the socket associated to this <see cref="Agent"/> on specified endpoint. As soon as a packet is available on the associated port,
        /// the specified <see cref="RequestReceived"/> callback will be invoked with the specified state.
        /// </summary>
        /// <param name="callback">A reference to the delegate that references a method that will be called when a packet is received.</param>
        /// <param name="localEP">The local network endpoint to attach to, for a stand-alone IPv4 client/agent or server/manager it could be an IPv4 address,
        /// for a single-mode IPv6 client/agent or server/manager it could be an IPv6 address and for a dual-mode IPv6 client/agent or server/manager it could be an IPv6 address.</param>
        /// <param name="acceptBroadcast">If a H/W broadcast can be accepted by agent.</param>
        /// <param name="dualMode">If the server/manager should work in dual-mode or not.</param>
        /// <param name="state">A user-defined object that will be passed to the supplied delegate whenever called.</param>
        /// <exception cref="SnmpException">In cases an error occurs while trying to open the underlying socket or binding to the associated port.</exception>
        public void Start(RequestReceived callback, System.Net.IPEndPoint localEP, bool acceptBroadcast, bool dualMode, object state)
        {
            // Starting the agent resets SysUpTime to zero.
            System.DateTime now = DateTime.Now;
            startTime = now;

            // Open must run first, because the receive setup below uses the Socket it creates.
            Open(localEP, acceptBroadcast, dualMode);
            if (Transport == Transport.UDP)
            {
                SocketAsyncEventArgs ea = new SocketAsyncEventArgs();
                ea.AcceptSocket = Socket;
                // The receive handlers expect this two-element array in this order: callback
                // first, then state.
                ea.UserToken = new Object[]
                {
                    callback,
                    state
                };
                ea.Completed += OnReceiveCompleted;
                ReceiveAsync(ea);
            }
            else if (Transport == Transport.DTLS)
            {
                dtlsSocket = new DtlsListener(Socket, ServerCertificateChain,
                    ValidationCallback, new PacketReceiveCallback(ReceiveDtlsLoop),
                    new ErrorCallback(Marshal),
                    DTLSReceiveTimeout, FipsMode, new Object[] { callback, state });
            }
        }

        /// <summary>
        /// Gets or sets the number of hundredths of a second past since the SNMP system was started.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public long SysUpTime
        {
            get
            {
                System.DateTime now = DateTime.Now;
                long val = now.Ticks - startTime.Ticks;
                // A tick is 100 ns, so 100000 ticks make one hundredth of a second. For example, 1
                // s is 10,000,000 ticks, which gives 100.
                val = val / 100000;
                // The count wraps at 2^32, the 32-bit TimeTicks range. startTime is moved forward
                // so that later reads continue from the wrapped value.
                if (val > 0x100000000)
                {
                    val %= 0x100000000;
                    this.startTime = new System.DateTime(System.DateTime.Now.Ticks - val * 100000);
                }
                return val;
            }
            set
            {
                // Values above 2^32 wrap, and negative values clamp to 0. The value is then turned
                // back into ticks to move startTime back by that amount.
                if (value > 0x100000000)
                {
                    value %= 0x100000000;
                }

                if (value < 0)
                {
                    value = 0;
                }

                value = (value * 100000);

                this.startTime = new System.DateTime(System.DateTime.Now.Ticks - value);
            }
        }
    }
}
