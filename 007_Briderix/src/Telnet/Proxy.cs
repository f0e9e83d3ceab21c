namespace Briderix.Telnet
{
	using System;
	using System.ComponentModel;

	/// <summary>
	///	Specifies the type of server proxy.
	/// </summary>
	public enum ProxyType
	{
		/// <summary>
		///	No server proxy at all.
		/// </summary>
		None,

		/// <summary>
		///	Socks version 4.
		/// </summary>
		Socks4,

		/// <summary>
		///	Socks version 5.
		/// </summary>
		Socks5,
		
		/// <summary>
		///	HTTP Transparent proxy.
		/// </summary>
		Http
	}

	/// <summary>
	///	Specifies a Socks4/Socks5/HTTP server proxy descriptor.
	/// </summary>
	[Serializable]
	[TypeConverter( typeof( ExpandableObjectConverter ) )]	
	public class Proxy
	{
		/// <summary>
		///	Gets or sets the IPEndPoint of the server proxy.
		/// </summary>
		[Description( "IPEndPoint of the server proxy to connect to." )]
		[DesignerSerializationVisibility( DesignerSerializationVisibility.Content )]
		public IPEndPoint RemoteEndPoint { get; set; }

		/// <summary>
		///	Gets or sets the server proxy password.
		/// </summary>
		[Description( "The password to send to the server proxy. Not used for Socks4." )]
		[DefaultValue( "" )]
		public string Password { get; set; }

		/// <summary>
		///	Gets or sets the type of server proxy this instance represents.
		/// </summary>
		[Description( "The type of server proxy desired." )]
		[DefaultValue( ProxyType.None )]
		public ProxyType Type { get; set; }

		/// <summary>
		///	Gets or sets the server proxy username.
		/// </summary>
		[Description( "The username to send to the server proxy." )]
		[DefaultValue( "" )]
		public string Username { get; set; }

		/// <summary>
		///	Creates a new instance of the Proxy class.
		/// </summary>
		public Proxy()
		{
			// Empty strings are used rather than null because the handshakes read Username.Length
			// and Password.Length directly. An empty Username also means no authentication is
			// offered for Socks5 or HTTP.
			Password = Username = string.Empty;
			Type = ProxyType.None;
			RemoteEndPoint = new IPEndPoint();
		}
	}
}
