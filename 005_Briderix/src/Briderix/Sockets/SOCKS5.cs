using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Briderix.Sockets
{
	/// <summary>
	/// This class represents a SOCKS v5 proxy client.  Use an instance
	/// of this class to authenticate and then establish a connection to
	/// a socks server like wingate.
	/// </summary>
	/// <remarks>
	/// <seealso href="http://en.wikipedia.org/wiki/SOCKS">SOCKS Wikipedia Entry</seealso>
	/// <seealso href="http://www.hp.uab.edu/support/internal/ssh_socks_proxy2.html">Using SSH as a SOCKS Proxy Server</seealso>
	/// <seealso href="http://tools.ietf.org/html/rfc1928">RFC 1928</seealso>
	/// </remarks>
	/// <example>
	/// <code>
	/// TcpClient client = new TcpClient();
	/// client.ProxyType = ProxyType.Socks5;
	/// client.ProxyPort = 1080;
	/// client.ProxyServer = "10.1.2.4";
	/// client.ProxyUsername = "user";
	/// client.ProxyPassword = "my secret";
	/// 
	/// client.Connect("www.yahoo.com", 80);
	///	</code>
	/// </example>
	internal class Socks5:ProxyBase
	{
		public const int DefaultPort = 1080;

		public Socks5(Proxy proxy):base(proxy)
		{
		}	
		
		#region Overrides

		internal override void Connect(Stream stream, IPEndPoint remoteEndPoint, Encoding encoding)
		{
			byte[] authRequest;

			// Username/password is offered next to no-authentication only when a username is set.
			if(Proxy.Username.Length > 0)
			{	
				authRequest = new byte[4];
				authRequest[0] = 5; // socks version
				authRequest[1] = 2; // number of authentication requests present
				authRequest[2] = 0; // no authentication request
				authRequest[3] = 2; // user name/password authentication request
			}
			else
			{
				authRequest = new byte[3];
				authRequest[0] = 5; // socks version
				authRequest[1] = 1; // number of authentication requests present
				authRequest[2] = 0; // no authentication request
			}
		
			// send initial authentication request
			stream.Write(authRequest, 0, authRequest.Length);

			//receive response
			authRequest = new byte[2];
			// The reply holds the version and the method the server chose. Only 0 and 2 go on, and
			// any other method throws below.
			Fill(stream, authRequest);

			//parse response 
			if(authRequest[1] == 0)
			{
				// no authentication required, send message
				ConnectSocks5Message(stream, remoteEndPoint, encoding);
			}
			else if(authRequest[1] == 2)
			{
				// send username password;
				byte[] buffer;
				int i=0;

				// The request holds version 1, the name length, the name, the password length and
				// the password, so there are 3 bytes plus the two lengths.
				buffer = new byte[3 +  encoding.GetByteCount(Proxy.Username) + encoding.GetByteCount(Proxy.Password)];

				// socks version
				buffer[i++] = 0x01;

				// username
				byte[] user = encoding.GetBytes(Proxy.Username);
				// Each length field is a single byte.
				buffer[i++] = (byte)user.Length;
				user.CopyTo(buffer, i);
				i += user.Length;

				// password
				byte[] password = encoding.GetBytes(Proxy.Password);
				buffer[i++] = (byte)password.Length;
				password.CopyTo(buffer, i);

				// write the request
				stream.Write(buffer, 0, buffer.Length);
				// wait for the response
				stream.Read(buffer, 0, buffer.Length);
				// The reply is read into the same buffer. Its second byte is the status, and 0
				// means accepted.
				if(buffer[1] == 0)
				{
					//authentication success, send message
					ConnectSocks5Message(stream, remoteEndPoint, encoding);
				}
				else
				{
					throw new ProtocolException(PowerTcp.GetString("SocksException4"));
				}
				
			}
			else
			{
				// Which message is used depends on whether credentials were offered.
				if(Proxy.Username.Length == 0)
				{
					throw new ProtocolException(PowerTcp.GetString("SocksException5"));
				}
				else
				{
					throw new ProtocolException(PowerTcp.GetString("SocksException6"));
				}
			}
		}		

		#endregion

		#region Utility

		/// <summary>
		/// Sends the CONNECT request and then consumes and checks the reply. Any status other than
		/// 0 throws.
		/// </summary>
		private void ConnectSocks5Message(Stream stream, IPEndPoint serverEP, Encoding encoding)
		{
			byte[] request;
			int i = 0;
	
			// If building or writing the address form throws, the request is rebuilt with the host
			// name as address type 3.
			try
			{
				// attempt ip address first
				if(serverEP.AddressFamily == AddressFamily.InterNetwork)
				{
					// IPv4 needs 4 header bytes, 4 address bytes and 2 port bytes, which is 10.
					// The other case is 4 + 16 + 2 = 22.
					request = new byte[10];
				}
				else
				{
					request = new byte[22];
				}
				request[i++] = 0x05; // socks version 5;
				request[i++] = 0x01; // command;
				request[i++] = 0x00; // reserved;
				
				if(serverEP.AddressFamily == AddressFamily.InterNetwork)
				{
					request[i++] = 0x01; // address type;
				}
				else
				{
					request[i++] = 0x04; // address type;
				}
				byte[] ipBytes = serverEP.Address.GetAddressBytes();
				ipBytes.CopyTo(request, i);
	
				if(serverEP.AddressFamily == AddressFamily.InterNetwork)
				{
					i +=4;
				}
				else
				{
					i += 16;
				}

				// port high byte
				request[i++] = (byte)(serverEP.Port/256);

				// port low byte
				request[i++] = (byte)(serverEP.Port%256);

				stream.Write(request, 0, request.Length);
			}
			catch
			{
				// ip address didn't work, try hostname
				i = 0;
				// The 7 bytes are 4 header bytes, 1 name length byte and 2 port bytes.
				request = new byte[encoding.GetByteCount(serverEP.HostNameOrAddress) + 7];
				request[i++] = 0x05; // socks version 5;
				request[i++] = 0x01; // command;
				request[i++] = 0x00; // reserved;
				
				request[i++] = 0x03; // address type;
				byte[] serverBytes = encoding.GetBytes(serverEP.HostNameOrAddress);
				request[i++] = (byte)serverBytes.Length;
				serverBytes.CopyTo(request, i);
				
				i += serverBytes.Length;

				// port high byte
				request[i++] = (byte)(serverEP.Port/256);

				// port low byte
				request[i++] = (byte)(serverEP.Port%256);

				stream.Write(request, 0, request.Length);
			}


			//process response message
			byte[] response = new byte[4];
			// The reply header holds the version, status, reserved byte and address type. The
			// bound address after it is read only to drain it from the stream.
			int read = Fill(stream, response);

			byte addressType = response[3];

			switch(addressType)
			{
				case 0x01:
					//ip address
					byte[] ip = new byte[6];
					// Four address bytes plus two port bytes.
					read = Fill(stream, ip);
					break;
				case 0x03:
					//domain name
					byte[] nameLength = new byte[1];
					read = Fill(stream, nameLength);
					// The name is followed by two port bytes.
					byte[] name = new byte[nameLength[0]+2];
					read = Fill(stream, name);
					break;
				case 0x04:
					//ipv6
					byte[] ipv6 = new byte[18];
					// Sixteen address bytes plus two port bytes.
					read = Fill(stream, ipv6);
					break;
			}

			// read holds the count from the last Fill. When it is zero the stream ended and the
			// status is not checked.
			if(read > 0)
			{
				switch(response[1])
				{
					case 0:
						//good request
						break;
					case 1:
						throw new ProtocolException(PowerTcp.GetString("SocksException7"));
					case 2:
						throw new ProtocolException(PowerTcp.GetString("SocksException8"));
					case 3:
						throw new ProtocolException(PowerTcp.GetString("SocksException9"));
					case 4:
						throw new ProtocolException(PowerTcp.GetString("SocksException10"));
					case 5:
						throw new ProtocolException(PowerTcp.GetString("SocksException11"));
					case 6:
						throw new ProtocolException(PowerTcp.GetString("SocksException12"));
					case 7:
						throw new ProtocolException(PowerTcp.GetString("SocksException13"));
					case 8:
						throw new ProtocolException(PowerTcp.GetString("SocksException14"));
					default:
						// Unknown status codes are put into the message text.
						throw new ProtocolException(string.Format(PowerTcp.GetString("SocksException15"), response[1].ToString()));
				}
			}
		}

		#endregion
	}
}
