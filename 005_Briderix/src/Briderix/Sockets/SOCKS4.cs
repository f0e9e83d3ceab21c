using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Briderix.Sockets
{
	/// <summary>
	/// This class represents a SOCKS v4 proxy client.  Use an instance of this class to
	/// establish a connection to a socks server like wingate.
	/// </summary>
	/// <remarks>
	/// <seealso href="http://en.wikipedia.org/wiki/SOCKS">SOCKS Wikipedia Entry</seealso>
	/// <seealso href="http://www.hp.uab.edu/support/internal/ssh_socks_proxy2.html">Using SSH as a SOCKS Proxy Server</seealso>
	/// </remarks>
	/// <example>
	/// <code>
	/// TcpClient client = new TcpClient();
	/// client.ProxyType = ProxyType.Socks4;
	/// client.ProxyPort = 1084;
	/// client.ProxyServer = "localhost";
	/// 
	/// client.Connect("www.yahoo.com", 80);
	///	</code>
	/// </example>
	internal class Socks4:ProxyBase
	{
		public const int DefaultPort = 1080;

		public Socks4(Proxy proxy):base(proxy)
		{
		}	
		
		#region Overrides

		internal override void Connect(Stream stream, IPEndPoint remoteEndPoint, Encoding encoding)
		{
			byte[] buffer;
			int i=0;

			byte[] destIp;
			byte[] user;

			// Nine bytes hold the version, command, two port bytes, four address bytes and the
			// trailing zero, plus the encoded username bytes.
			buffer = new byte[9 + encoding.GetByteCount(Proxy.Username)];

			// socks version 4
			buffer[i++] = (byte)4;

			// connect command
			buffer[i++] = (byte)1;
			
			// port
			buffer[i++] = (byte)(remoteEndPoint.Port / 0x100);
			// The port goes out high byte first, so 8080 is sent as 31 then 144.
			buffer[i++] = (byte)(remoteEndPoint.Port % 0x100);

			// ip
			destIp = remoteEndPoint.Address.GetAddressBytes();
			destIp.CopyTo(buffer, i);
			i+= 4;


			// username
			user = encoding.GetBytes(Proxy.Username);
			int offset;
			for(offset = 0; offset < user.Length; offset++)
			{
				buffer[i++] = user[offset];
			}

			// The username always ends with a zero byte, even when it is empty.
			buffer[i] = 0x00;

			// write the request
			stream.Write(buffer, 0, buffer.Length);

			// read the response
			byte[] readBuffer = new byte[8];
			Fill(stream, readBuffer);
			// Only the second reply byte, the status, is checked, and 90 means granted. For 91 to
			// 93 the stream is read until it ends before throwing.
			switch(readBuffer[1])
			{
				case 91:
					while(stream.ReadByte() != -1); 
					throw new ProtocolException(PowerTcp.GetString("SocksException1"));
				case 92:
					while(stream.ReadByte() != -1); 
					throw new ProtocolException(PowerTcp.GetString("SocksException2"));
				case 93:
					while(stream.ReadByte() != -1); 
					throw new ProtocolException(PowerTcp.GetString("SocksException3"));
				case 90:
					//good connection
					break;
				default:
					throw new ProtocolException(PowerTcp.GetString("SocksException1"));
			}
		}
		#endregion
	}
}
