namespace Briderix.Telnet
{
	using System;
	using System.ComponentModel;
	using System.Net.Sockets;
	using System.Security;
	using System.Threading;

	/// <summary>
	/// Contains TCP protocol options specified at the Socket level that can be set directly with System.Net.Sockets.Socket.SetSocketOption.
	/// </summary>
	[Serializable]
	[TypeConverter( typeof( ExpandableObjectConverter ) )]	
	public class TcpSocketOption : SocketOption
	{
		internal TcpSocketOption( SocketBase option ) : base( option ) { }

		/// <summary>
		///	Gets or sets the protocol keep-alive values that tracks whether the remote
		///	computer is responding.
		/// </summary>
		[Description( "The connection idle time in milliseconds before TCP will begin sending keepalives." )]
		[DefaultValue( 7200000 )]
		public int KeepAliveTime
		{
			get { return m_KeepAliveTime; }
			// The value is stored even with no socket, so it can be applied when one is attached.
			// With a socket attached, the new time is sent at once along with the current
			// interval.
			set
			{
				m_KeepAliveTime = value;
				if( owner.Socket != null )
					SetKeepAlive( owner.Socket );
			}
		}

		/// <summary>
		///	Gets or sets the value for the keep-alive interval.
		/// </summary>
		[Description( "The time in milliseconds between retransmission of keepalives once the KeepAliveTime has expired." )]
		[DefaultValue( 1000 )]
		public int KeepAliveInterval
		{
			get { return m_KeepAliveInterval; }
			// Changing the interval sends all three keep-alive values again, including the current
			// time.
			set
			{
				m_KeepAliveInterval = value;
				if( owner.Socket != null )
					SetKeepAlive( owner.Socket );
			}
		}

		/// <summary>
		///	Applies the keep-alive values to the specified socket.
		/// </summary>
		[SecuritySafeCritical]
		private void SetKeepAlive( Socket socket )
		{
			// Layout is three 32-bit little-endian values: an on/off flag, the idle time and the
			// interval. A time of zero sends flag 0, which turns keep-alive off. Example: 7200000
			// ms is 0x006DDD00 and is written as 00 DD 6D 00 at bytes 4 to 7.
			byte[] opt_in = new byte[12];
			uint[] opt = new uint[3] { ( m_KeepAliveTime != 0 ) ? (uint)1 : 0 , (uint)m_KeepAliveTime , (uint)m_KeepAliveInterval };
			for( int i = 0 ; i < opt.Length ; i++ )
			{
				opt_in[ i * 4 + 3 ] = (byte)( ( opt[ i ] >> 24 ) & 0xff );
				opt_in[ i * 4 + 2 ] = (byte)( ( opt[ i ] >> 16 ) & 0xff );
				opt_in[ i * 4 + 1 ] = (byte)( ( opt[ i ] >> 8 ) & 0xff );
				opt_in[ i * 4 ] = (byte)( opt[ i ] & 0xff );
			}
			byte[] opt_out = BitConverter.GetBytes( (uint)0 );

			// On platforms without this control code the socket is left unchanged instead of
			// failing.
			try
			{
				socket.IOControl( IOControlCode.KeepAliveValues , opt_in , opt_out );
			}
			catch( NotImplementedException )
			{
			}
			catch( PlatformNotSupportedException )
			{
			}
		}

		internal void ApplyOptions2()
		{
			// Reassigning each stored value pushes it to the socket now attached. A keep-alive
			// failure is held until the other options and ApplyOptions have run, and is then
			// rethrown.
			Exception ex = null;
			try { KeepAliveTime = m_KeepAliveTime; }
			catch( Exception e ) { ex = e; }
			bool noDelay = m_NoDelay;
			NoDelay = noDelay;
			OutOfBandInline = m_OutOfBandInline;
			ApplyOptions();
			if( ex != null )
				throw ex;
		}

		/// <summary>
		///	Gets or sets a value the disables the use of Nagle's algorithm so that
		///	data is sent immediately.
		/// </summary>
		[Description( "Gets or sets a value the disables the use of Nagle's algorithm so that data is sent immediately." )]
		[DefaultValue( false )]
		public bool NoDelay
		{
			get
			{
				// While a socket is attached, the value is read back from the socket, not from the
				// stored field.
				if( owner.Socket != null )
				{
					Socket socket = owner.Socket;
					return Convert.ToBoolean( socket.GetSocketOption( SocketOptionLevel.Tcp , SocketOptionName.Debug ) );
				}
				return m_NoDelay;
			}
			set
			{
				m_NoDelay = value;
				if( owner.Socket != null )
					SetBoolOption( SocketOptionLevel.Tcp , SocketOptionName.Debug , value );
			}
		}

		/// <summary>
		///	Gets or sets a value that indicates whether out-of-band (urgent) data will be
		///	read as normal in-line data.
		/// </summary>
		[Description( "Gets or sets a value that indicates whether out-of-band (urgent) data will be read as normal in-line data." )]
		[DefaultValue( false )]
		public bool OutOfBandInline
		{
			get
			{
				if( owner.Socket != null )
				{
					Socket socket = owner.Socket;
					return Convert.ToBoolean( socket.GetSocketOption( SocketOptionLevel.Socket , SocketOptionName.OutOfBandInline ) );
				}
				return m_OutOfBandInline;
			}
			set
			{
				m_OutOfBandInline = value;
				if( owner.Socket != null )
					SetBoolOption( SocketOptionLevel.Socket , SocketOptionName.OutOfBandInline , value );
			}
		}

		/// <summary>
		///	Gets or sets the time-out value of a Receive call.
		/// </summary>
		[Description( "Gets or sets the number of milliseconds that a socket Receive method will block before throwing a SocketException." )]
		[DefaultValue( 0 )]
		public override int ReceiveTimeout
		{
			get { return m_ReceiveTimeout; }
			// Zero or negative means reads on the network stream have no timeout.
			set
			{
				m_ReceiveTimeout = value;
				TcpBase ts = owner as TcpBase;
				if( ts.NetworkStream != null )
					ts.NetworkStream.ReadTimeout = ( m_ReceiveTimeout <= 0 ) ? Timeout.Infinite : m_ReceiveTimeout;
			}
		}

		private bool m_NoDelay = false;
		private bool m_OutOfBandInline = false;
		private int m_KeepAliveTime = 7200000;
		private int m_KeepAliveInterval = 1000;
	}
}
