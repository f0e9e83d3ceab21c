/*
 * Runs the client side of the SOCKS4, SOCKS5 and HTTP CONNECT proxy handshakes over an
 * already-open stream. Each handshake class is built from a Proxy that holds the username and
 * password. Negotiate writes the request, reads the proxy's reply, and throws ProtocolException
 * when the proxy refuses. The base ReadFully helper collects fixed-size reply fields, so the
 * stream is left positioned at the start of tunnelled data.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Briderix.Telnet;

internal abstract class ProxyHandshake
{
	protected Proxy ProxyConfig;
	internal abstract void Negotiate( Stream stream , IPEndPoint RemoteEndPoint , Encoding encoding );
	internal ProxyHandshake( Proxy proxy )
	{
		ProxyConfig = proxy;
	}
	/// <summary>
	/// Keeps calling Read until the buffer is full or Read returns 0. It returns the total bytes
	/// read, so a result below buffer.Length means the stream ended early.
	/// </summary>
	internal int ReadFully( Stream Stream , byte[] buffer )
	{
		int c = buffer.Length , offset = 0 , r;
		do
		{
			r = Stream.Read( buffer , offset , c );
			c -= r;
			offset += r;
		}
		while( r != 0 && c > 0 );
		return offset;
	}
}

internal class Socks4Handshake : ProxyHandshake
{
	public const int DefaultPort = 1080;

	public Socks4Handshake( Proxy proxy ) : base( proxy ) { }

	internal override void Negotiate( Stream Stream , IPEndPoint RemoteEndPoint , Encoding encoding )
	{
		// The request is 1 version byte, 1 command byte, 2 port bytes, 4 IPv4 bytes, the username,
		// and a terminating zero, giving 9 plus the username's encoded length.
		byte[] buffer = new byte[ 9 + encoding.GetByteCount( ProxyConfig.Username ) ];
		int i = 0;
		buffer[i++] = 4;
		buffer[i++] = 1;
		// Port in big-endian order: 1080 becomes 4 (1080/256) then 56 (1080%256).
		buffer[i++] = (byte)( RemoteEndPoint.Port / 256 );
		buffer[i++] = (byte)( RemoteEndPoint.Port % 256 );
		RemoteEndPoint.Address.GetAddressBytes().CopyTo( buffer , i );
		i += 4;
		byte[] username = encoding.GetBytes( ProxyConfig.Username );
		for( int j = 0 ; j < username.Length ; j++ )
			buffer[i++] = username[ j ];
		buffer[i] = 0;
		Stream.Write( buffer , 0 , buffer.Length );
		// The reply is a fixed 8 bytes, and byte 1 holds the status code.
		byte[] check = new byte[8];
		ReadFully( Stream , check );
		switch( check[1] )
		{
			case 91:
				// Each failure code drains the stream to its end before throwing.
				while( Stream.ReadByte() != -1 ) { }
				throw new ProtocolException( strings.Socks4RequestFailed );
			case 92:
				while( Stream.ReadByte() != -1 ) { }
				throw new ProtocolException( strings.Socks4NoIdentd );
			case 93:
				while( Stream.ReadByte() != -1 ) { }
				throw new ProtocolException( strings.Socks4IdInvalid );
			case 90:	// Success, do nothing
				break;
		}
	}
}

internal class Socks5Handshake : ProxyHandshake
{
	public const int DefaultPort = 1080;

	public Socks5Handshake( Proxy proxy ) : base( proxy ) { }

	internal override void Negotiate( Stream Stream , IPEndPoint RemoteEndPoint , Encoding encoding )
	{
		// Offering username/password as a second method only makes sense when a username is
		// configured.
		int f = ProxyConfig.Username.Length;
		byte[] buffer = new byte[4];
		if( f != 0 )
		{
			buffer[0] = 5;  // Request version 5
			buffer[1] = 2;  // Have 2 authentication methods
			buffer[2] = 0;  // Request "No authentication required"
			buffer[3] = 2;  // Then request user pass method
		}
		else
		{
			buffer = new byte[3];
			buffer[0] = 5;  // Request version 5
			buffer[1] = 1;  // Have 1 authentication method
			buffer[2] = 0;  // Request "No authentication required"
		}
		Stream.Write( buffer , 0 , buffer.Length );
		buffer = new byte[2];
		// The 2-byte method selection reply holds the version and the method the proxy chose.
		ReadFully( Stream , buffer );
		if( buffer[1] == 0 )    // No required authentication
		{
			SendDest( Stream , RemoteEndPoint , encoding );
			return;
		}
		else if( buffer[1] == 2 )   // Authentication via user/pass
		{
			// The RFC 1929 sub-negotiation is a version byte, a length-prefixed username, then a
			// length-prefixed password, which is 3 bytes plus both encoded lengths.
			byte[] AuthBuffer = new byte[ 3 + encoding.GetByteCount( ProxyConfig.Username ) + encoding.GetByteCount( ProxyConfig.Password ) ];
			int j = 0;
			AuthBuffer[j++] = 1;    // Version
			byte[] user = encoding.GetBytes( ProxyConfig.Username );
			AuthBuffer[j++] = (byte)user.Length;
			user.CopyTo( AuthBuffer , j );
			j += user.Length;
			byte[] pass = encoding.GetBytes( ProxyConfig.Password );
			AuthBuffer[j++] = (byte)pass.Length;
			pass.CopyTo( AuthBuffer , j );
			Stream.Write( AuthBuffer , 0 , AuthBuffer.Length );
			// The status is in byte 1 of the reply, and 0 means the proxy accepted the
			// credentials.
			Stream.Read( AuthBuffer , 0 , AuthBuffer.Length );
			if( AuthBuffer[1] != 0 )
				throw new ProtocolException( strings.Socks5UserPassRejected );
			else
			{
				SendDest( Stream , RemoteEndPoint , encoding );
				return;
			}
		}
		else if( ProxyConfig.Username.Length == 0 )
			throw new ProtocolException( strings.Socks5UserPassRequired );
		else
			throw new ProtocolException( strings.Socks5AuthenticationFailed );
	}

	private void SendDest( Stream Stream , IPEndPoint RemoteEndPoint , Encoding encoding )
	{
		byte code;
		try
		{
			AddressFamily addr_f = RemoteEndPoint.AddressFamily;
			byte[] buffer;
			int i = 0;
			// An IPv4 request is 4 header bytes, 4 address bytes and 2 port bytes, which is 10.
			// The IPv6 form has 16 address bytes, which is 22.
			if( RemoteEndPoint.AddressFamily == AddressFamily.InterNetwork )
				buffer = new byte[10];
			else
				buffer = new byte[22];
			buffer[i++] = 5;    // Version
			buffer[i++] = 1;    // Tcp Connection
			buffer[i++] = 0;    // Reserved
			if( RemoteEndPoint.AddressFamily == AddressFamily.InterNetwork )
				buffer[i++] = 1;    // IPv4 tag
			else
				buffer[i++] = 4;    // IPv6 tag
			RemoteEndPoint.Address.GetAddressBytes().CopyTo( buffer , i );
			if( RemoteEndPoint.AddressFamily == AddressFamily.InterNetwork )
				i += 4;
			else
				i += 16;
			buffer[i++] = (byte)( RemoteEndPoint.Port / 256 );
			buffer[i++] = (byte)( RemoteEndPoint.Port % 256 );
			Stream.Write( buffer , 0 , buffer.Length );
		}
		catch
		{
			// Any exception in the address-based form switches to the domain-name form. That form
			// is 4 header bytes, 1 length byte, the host name and 2 port bytes, hence the name's
			// length plus 7.
			byte[] buffer = new byte[ RemoteEndPoint.HostNameOrAddress.Length + 7 ];
			int i = 0;
			buffer[i++] = 5;    // Version
			buffer[i++] = 1;    // Tcp Connection
			buffer[i++] = 0;    // Reserved
			buffer[i++] = 3;    // Hostname/DNS
			byte[] STCP_Remote_EndPoint = encoding.GetBytes( RemoteEndPoint.HostNameOrAddress );
			buffer[i++] = (byte)STCP_Remote_EndPoint.Length;
			STCP_Remote_EndPoint.CopyTo( buffer , i );
			i += STCP_Remote_EndPoint.Length;
			buffer[i++] = (byte)( RemoteEndPoint.Port / 256 );
			buffer[i++] = (byte)( RemoteEndPoint.Port % 256 );
			Stream.Write( buffer , 0 , buffer.Length );
		}
		// The reply head holds the version, the reply code, a reserved byte and the address type.
		// The bound address and port that follow are read and discarded according to the type:
		// IPv4 is 4+2=6 bytes, a domain is a length byte plus that length plus 2, and IPv6 is
		// 16+2=18 bytes.
		byte[] Hello = new byte[4];
		int bytes_read = ReadFully( Stream , Hello );
		switch( Hello[3] )
		{
			case 1:
				byte[] ResultIPV4 = new byte[6];
				bytes_read = ReadFully( Stream , ResultIPV4 );
				break;
			case 3:
				byte[] ResultDNSLen = new byte[1];
				bytes_read = ReadFully( Stream , ResultDNSLen );
				byte[] ResultDNS = new byte[ ResultDNSLen[0] + 2 ];
				bytes_read = ReadFully( Stream , ResultDNS );
				break;
			case 4:
				byte[] ResultIPV6 = new byte[18];
				bytes_read = ReadFully( Stream , ResultIPV6 );
				break;
		}
		// When the stream ended before the bound address arrived, the method returns without
		// checking the reply code.
		if( bytes_read <= 0 )
			return;
		code = Hello[1];
		switch( code )
		{
			case 0x00:
				break;
			case 0x01:
				throw new ProtocolException( strings.Socks5GeneralFailure );
			case 0x02:
				throw new ProtocolException( strings.Socks5ConnectionNotAllowed );
			case 0x03:
				throw new ProtocolException( strings.Socks5NetworkUnreachable );
			case 0x04:
				throw new ProtocolException( strings.Socks5HostUnreachable );
			case 0x05:
				throw new ProtocolException( strings.Socks5ConnectionRefused );
			case 0x06:
				throw new ProtocolException( strings.Socks5TTLExpired );
			case 0x07:
				throw new ProtocolException( strings.Socks5CommandNotSupported );
			case 0x08:
				throw new ProtocolException( strings.Socks5AddressTypeNotSupported );
			default:
				throw new ProtocolException( string.Format( strings.Socks5UnassignedError , Hello[1].ToString() ) );
		}
	}
}

internal class HttpHandshake : ProxyHandshake
{
	public const int DefaultPort = 8080;
	public HttpHandshake( Proxy proxy ) : base( proxy ) { }

	internal override void Negotiate( Stream Stream , IPEndPoint RemoteEndPoint , Encoding encoding )
	{
		StringBuilder request = new StringBuilder();
		request.AppendLine( "CONNECT " + RemoteEndPoint.HostNameOrAddressColonPort + " HTTP/1.1" );
		request.AppendLine( "Host: " + RemoteEndPoint.HostNameOrAddressColonPort );
		if( ProxyConfig.Username.Length > 0 )
		{
			string login = ProxyConfig.Username + ":" + ProxyConfig.Password;
			string auth = Convert.ToBase64String( encoding.GetBytes( login ) );
			request.AppendLine( "Proxy-Authorization: Basic " + auth );
		}
		request.AppendLine();

		byte[] command = encoding.GetBytes( request.ToString() );
		Stream.Write( command , 0 , command.Length );
		byte[] buffer = new byte[1];
		string headers = string.Empty;
		// The reply is read one byte at a time and stops exactly after the blank line, so the
		// proxy's response never consumes bytes that belong to the tunnel.
		while( !headers.EndsWith( "\r\n\r\n" ) )
		{
			if( Stream.Read( buffer , 0 , 1 ) == 0 )
				break;
			headers += encoding.GetString( buffer , 0 , buffer.Length );
		}
		// The status code sits at indices 9 to 11. In "HTTP/1.1 200 OK", the space is at index 8
		// and "200" follows it.
		if( headers.Length < 12 || headers[9] != '2' || headers[10] != '0' || headers[11] != '0' )
			throw new ProtocolException( string.Format( strings.Http200NotReceived , headers ) );
	}
}
