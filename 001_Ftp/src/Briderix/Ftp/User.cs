namespace Briderix.Ftp
{
	using System;
	using System.IO;
	using System.Net.Sockets;
	using System.Text;
	using Briderix.Sockets;

	/// <summary>
	///   Represents a proxy connection to a USER authenticating with a username and password to a
	///   TIS firewall and then the remote site.
	/// </summary>
	///
	/// <remarks>
	///   Similar to <see cref="Briderix.Ftp.UserWithoutLogin" />, it sends the USER/PASS to the FTP
	///   proxy to authenticate before actually sending FTP commands.
	/// </remarks>
	internal class User : FtpProxy
	{
		internal User(Proxy proxy) : base(proxy)
		{
			// Nothing to do
		}

		/// <summary>
		///   Connects to the FTP proxy host using the specified client.
		/// </summary>
		///
		/// <param name="stream">
		///   The stream of the connection to the proxy host.
		/// </param>
		/// <param name="remoteEndPoint">
		///   Remote endpoint.
		/// </param>
		/// <param name="encoding">
		///   Encoding of response returned by proxy authentication.
		/// </param>
		internal override void Connect(Stream stream, IPEndPoint remoteEndPoint, Encoding encoding)
		{
			// With an empty password nothing is read or sent, so the proxy greeting stays unread
			// in the stream.
			if (proxy.Password.Length > 0)
			{
				byte[] buffer = new byte[200];
				int readBytes = stream.Read(buffer, 0, buffer.Length);

				// No response the socket is probably bad
				if (readBytes == 0)
				{
					// A Read that returns zero bytes means the stream ended before any greeting
					// arrived.
					throw new Exception("Could not obtain response from proxy server");
				}

				Response response = new Response(string.Empty, Encoding.ASCII.GetString(buffer, 0, readBytes));
				if (response.Code != 220)
				{
					throw new FtpProtocolException(response);
				}

				response = Send(stream, "USER " + proxy.Username);
				if (response.Code == 331)
				{
					// Unlike the base class, only 331 is accepted on USER. As there, any reply to
					// PASS other than 230 or 231 fails the connection.
					response = Send(stream, "PASS " + proxy.Password);
					if (response.Code != 230 && response.Code != 231)
					{
						throw new FtpProtocolException(response);
					}
				}
				else
				{
					throw new FtpProtocolException(response);
				}
			}
		}
	}
}
