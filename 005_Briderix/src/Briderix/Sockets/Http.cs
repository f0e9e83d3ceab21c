using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Briderix.Sockets
{
	/// <summary>
	/// This class represents a Http proxy client.
	/// </summary>
	/// <remarks>
	/// <seealso href="http://en.wikipedia.org/wiki/Proxy_server">Proxy Server Wikipedia Entry</seealso>
	/// <seealso href="http://www.adastra.dk/php_corner/proxy_ArticleM14356A3942.html">HTTP Proxy Servers</seealso>
	/// </remarks>
	/// <example>
	/// <code>
	/// TcpClient client = new TcpClient();
	/// client.ProxyType = ProxyType.Http;
	/// client.ProxyPort = 80;
	/// client.ProxyServer = "192.168.2.3";
	/// client.ProxyUsername = "user";
	/// client.ProxyPassword = "my secret";
	/// 
	/// client.Connect("www.yahoo.com", 80);
	///	</code>
	/// </example>
	internal class Http:ProxyBase
	{
		public const int DefaultPort = 8080;

		public Http(Proxy proxy):base(proxy)
		{
		}	
		
		#region Overrides

		internal override void Connect(Stream stream, IPEndPoint remoteEndPoint, Encoding encoding)
		{
			// The request line and the Host header both carry host:port.
			string handshake = "CONNECT " + remoteEndPoint.HostNameOrAddress + ":" + remoteEndPoint.Port + 
				" HTTP/1.1\r\nHost: " + remoteEndPoint.HostNameOrAddress + ":" + remoteEndPoint.Port;

			if(Proxy.Username.Length > 0)
			{
				// Basic credentials are the base64 of "user:password" encoded with the given
				// encoding.
				handshake += "\r\nProxy-Authorization: Basic ";
				string auth = Proxy.Username + ":" + Proxy.Password;
				byte[] authBuffer = encoding.GetBytes(auth);
				string authEncoded = Convert.ToBase64String(authBuffer);
				handshake += authEncoded;
			}
			//required by spec
			handshake += "\r\n\r\n";
			byte[] handshakeBuffer = encoding.GetBytes(handshake);
			stream.Write(handshakeBuffer, 0, handshakeBuffer.Length);

			byte[] buffer = new byte[1];
			string response = string.Empty;
			// Reading one byte at a time stops right after the blank line, so no tunnelled data is
			// taken from the stream. The loop also stops at end of stream.
			while(response.EndsWith("\r\n\r\n") == false)
			{
				if(stream.Read(buffer, 0, 1) == 0)
				{
					break;
				}
				response += encoding.GetString(buffer, 0, buffer.Length);
			}

			try
			{
				// The status code is at characters 9 to 11 of "HTTP/1.1 200 ...". A shorter
				// response throws here and ends up as the same ProtocolException.
				string responseCode = response.Substring(9, 3);
				if(responseCode != "200")
				{
					throw new ProtocolException(string.Format(PowerTcp.GetString("SocksException16"), response));
				}
			}
			catch
			{
				throw new ProtocolException(string.Format(PowerTcp.GetString("SocksException16"), response));
			}

		}
		#endregion
	}
}
