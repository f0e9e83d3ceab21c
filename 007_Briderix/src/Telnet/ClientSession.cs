namespace Briderix.Telnet
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.ComponentModel;
	using System.Threading;

	/// <summary>
	///	Represents the parameters for establishing TCP-level connections.
	/// </summary>
	[Serializable]
	[TypeConverter( typeof( ExpandableObjectConverter ) )]	
	public class TcpSession : Session
	{
		/// <summary>
		///	Gets or sets the client security options.
		/// </summary>
		[Description( "Specifies the client-side SSL options." )]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Content )]
		public ClientSecurity Security { get; set; }

		/// <summary>
		///	Specifies the optional server proxy.
		/// </summary>
		[Description( "Defines the optional server proxy configuration." )]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Content )]
		[Category( "Design" )]
		public Proxy Proxy { get; set; }

		/// <summary>
		///	Gets or sets the connect timeout in milliseconds.
		/// </summary>
		[Description( "The connect timeout in milliseconds." )]
		[DefaultValue( Timeout.Infinite )]
		public int ConnectTimeout { get; set; }

		/// <summary>
		///	Initializes a new instance of the TcpSession class. 
		/// </summary>
		public TcpSession()
		{
			// Proxy and Security are never null after construction, so callers can set their
			// members directly.
			Proxy = new Proxy();
			Security = new ClientSecurity();
			// Infinite matches the DefaultValue attribute, so designers treat it as unchanged.
			ConnectTimeout = Timeout.Infinite;
		}

		/// <summary>
		///	Initializes a new instance of the TcpSession class with the specified end point. 
		/// </summary>
		public TcpSession( IPEndPoint remoteEP ) : base( remoteEP )
		{
			// Uses the same defaults as the parameterless constructor.
			Proxy = new Proxy();
			Security = new ClientSecurity();
			ConnectTimeout = Timeout.Infinite;
		}
	}

	/// <summary>
	///	Represents the local and remote endpoints of a connection.
	/// </summary>
	[Serializable]
	[TypeConverter( typeof( ExpandableObjectConverter ) )]	
	public class Session
	{
		/// <summary>
		///	Gets or sets the IPEndPoint of the remote server.
		/// </summary>
		[Description( "IPEndPoint of the remote server to connect to." )]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Content )]
		public IPEndPoint RemoteEndPoint { get; set; }

		/// <summary>
		///	Gets or sets the the local
		///	IPEndPoint a Session will exist on.
		/// </summary>
		[Description( "Local IPEndPoint to bind to." )]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Content )]
		public IPEndPoint LocalEndPoint { get; set; }

		/// <summary>
		///	Initializes a new instance of the Session class.
		/// </summary>
		public Session()
		{
			// Both endpoints start non-null.
			LocalEndPoint = new IPEndPoint();
			RemoteEndPoint = new IPEndPoint();
		}

		/// <summary>
		///	Initializes a new instance of the Session class.
		/// </summary>
		/// <param name="remoteEP">An IPEndPoint identifying a remote network endpoint.</param>
		public Session( IPEndPoint remoteEP )
		{
			RemoteEndPoint = remoteEP;
			// The local endpoint takes the remote endpoint's address family. A null remoteEP
			// throws here.
			LocalEndPoint = new IPEndPoint( RemoteEndPoint.AddressFamily );
		}
	}
}
