using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

namespace QuateTec
{
	using Briderix.Sockets;

	/// <summary>
	/// Performs query functions for devices that run agent software.
	/// </summary>
	[Designer( typeof(MibImportDesigner) )]
	[ToolboxItem( true )]
	[LicenseProvider( typeof(LicenseProvider) )]
	[Description( "Specializes packet communications for the transport of SNMP messages between managers and agents." )]
	public class Manager : SnmpBase
	{
		/// <summary>
		/// Creates a new instance of the <see cref="Manager"/> class and adds it
		/// to the specified <see cref="System.ComponentModel.IContainer"/>.
		/// </summary>
		/// <param name="container">
		/// The <see cref="System.ComponentModel.IContainer"/> to which to add
		/// the <see cref="Manager"/>.
		/// </param>
		public Manager( IContainer container )
		{
			if ( container != null )
			{
				container.Add( this );
			}

			// The security context is seeded from the UTF-8 bytes of a fixed product string, so
			// every manager instance starts with the same value regardless of which constructor is
			// used.
			Security = new SessionSecurity( System.Text.Encoding.UTF8.GetBytes( @"Briderix.PowerSNMP.Manager" ) );
		}

		/// <summary>
		/// Creates a new instance of the <see cref="Manager"/> class.
		/// </summary>
		public Manager()
			: this( null )
		{
		}

		/// <summary>
		/// Gets the default port value 162.
		/// </summary>
		public const int DefaultPort = 162;
		/// <summary>
		/// Gets the default DTLS port value 10162.
		/// </summary>
		public const int DTLSDefaultPort = 10162;

		/// <summary>
		/// Creates a new instance of the <see cref="Socket"/>.
		/// </summary>
		/// <param name="callback">
		/// The method to invoke each time a trap message is received.
		/// </param>
		/// <param name="state">A reference to application state.</param>
		public void Start( NotificationReceived callback, object state )
		{
			// Binds to an empty host string with the port picked by transport: 162 for UDP and
			// 10162 for anything else, so a DTLS listener lands on the DTLS default without the
			// caller choosing it.
			Start( callback, (System.Net.IPEndPoint)new IPEndPoint( string.Empty, (int)Transport == (int)Transport.UDP ? DefaultPort : DTLSDefaultPort ), true, state );
		}

		/// <summary>
		/// Creates a new instance of the <see cref="Socket"/>.
		/// </summary>
		/// <param name="callback">
		/// The method to invoke each time a trap message is received.
		/// </param>
		/// <param name="localEP">
		/// The saved port and cached IP address for the new socket.
		/// </param>
		/// <param name="acceptBroadcast">
		/// If <see langword="true"/>, accept packets sent to the broadcast
		/// domain.
		/// </param>
		/// <param name="state">A reference to application state.</param>
		public void Start( NotificationReceived callback, System.Net.IPEndPoint localEP, bool acceptBroadcast, object state )
		{
			// Forwards with dual mode off, so this overload opens an IPv4-only socket unless the
			// five-argument form is used.
			Start( callback, localEP, acceptBroadcast, false, state );
		}

		/// <summary>
		/// Creates a new instance of the <see cref="Socket"/>.
		/// </summary>
		/// <param name="callback">
		/// The method to invoke each time a trap message is received.
		/// </param>
		/// <param name="localEP">
		/// The saved port and cached IP address for the new socket.
		/// </param>
		/// <param name="acceptBroadcast">
		/// If <see langword="true"/>, accept packets sent to the broadcast
		/// domain.
		/// </param>
		/// <param name="dualMode">
		/// If <see langword="true"/> the <see cref="System.Net.Sockets.Socket"/>
		/// is allowed to communicate using both IPv6 and IPv4; otherwise
		/// <see langword="false"/>.
		/// </param>
		/// <param name="state">A reference to application state.</param>
		[SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "localEP", Justification = "Acceptable" )]
		public void Start( NotificationReceived callback, System.Net.IPEndPoint localEP, bool acceptBroadcast, bool dualMode, object state )
		{
			// The socket must be opened before either branch runs, because both read the Socket
			// property and the UDP branch hands it straight to the receive arguments.
			Open( localEP, acceptBroadcast, dualMode );
			switch ( Transport )
			{
				case Transport.UDP:
					SocketAsyncEventArgs sa = new SocketAsyncEventArgs();
					sa.AcceptSocket = Socket;
					// Callback and state travel together as a two-element array in UserToken; the
					// receive completion handler has to unpack them in this same order.
					sa.UserToken = new object[] { callback, state };
					sa.Completed += OnReceiveCompleted;
					// Only the first receive is posted here; further receives depend on the
					// completion handler reposting, since nothing else in this method loops.
					ReceiveAsync( sa );
					break;
				case Transport.DTLS:
					// The DTLS listener gets the same callback and state array as the UDP path,
					// plus an error callback routed through Marshal, so failures surface as events
					// rather than exceptions from Start.
					dtlsSocket = new DtlsListener( Socket, ServerCertificateChain, ValidationCallback, new PacketReceiveCallback( ReceiveDtlsLoop ), new ErrorCallback( Marshal ), DTLSReceiveTimeout, FipsMode, new object[] { callback, state } );
					break;
			}
		}

		/// <summary>
		/// Raises the <see cref="Walk"/> event with the specified data.
		/// </summary>
		/// <param name="oid">Enterprise OID.</param>
		/// <param name="variables">Variables to pass with the event.</param>
		/// <param name="message">Aribitrary string.</param>
		/// <param name="state">A reference to application state.</param>
		public void Marshal( string oid, VariableList variables, string message, object state )
		{
			// Event data is built here, so callers only pass raw values and subclasses can
			// intercept through the overridable OnWalk.
			OnWalk( new WalkEventArgs( oid, variables, message, state ) );
		}

		/// <summary>
		/// Raises the <see cref="Walk"/> event.
		/// </summary>
		/// <param name="e">The event data.</param>
		protected virtual void OnWalk( WalkEventArgs e )
		{
			// The third argument is false for both the Walk and Table events, so the two are
			// raised the same way.
			RaiseEvent( Walk, e, false );
		}

		/// <summary>
		/// Raises the <see cref="Table"/> event with the specified data.
		/// </summary>
		/// <param name="oid">Enterprise OID.</param>
		/// <param name="table">Table of variables.</param>
		/// <param name="message">Aribitrary string.</param>
		/// <param name="state">A reference to application state.</param>
		public void Marshal( string oid, Variable[,] table, string message, object state )
		{
			OnTable( new TableEventArgs( oid, table, message, state ) );
		}

		/// <summary>
		/// Raises the <see cref="Table"/> event.
		/// </summary>
		/// <param name="e">The event data.</param>
		protected virtual void OnTable( TableEventArgs e )
		{
			RaiseEvent( Table, e, false );
		}

		/// <summary>
		/// Occurs when <see cref="Marshal(string,VariableList,string,object)"/>
		/// is used.
		/// </summary>
		[Description( "Raised when Marshal(string, List<Variable>, string, object) is used." )]
		[Category( "Marshaled Data" )]
		public event System.EventHandler<WalkEventArgs> Walk;

		/// <summary>
		/// Occurs when a <see cref="Variable"/>[,] table is marshaled.
		/// </summary>
		[Description( "Raised when a Table (Variable[,]) is marshaled." )]
		[Category( "Marshaled Data" )]
		public event System.EventHandler<TableEventArgs> Table;
	}
}
