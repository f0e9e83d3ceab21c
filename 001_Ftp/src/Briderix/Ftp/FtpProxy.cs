namespace Briderix.Ftp
{
	using System.IO;
	using System.Net.Sockets;
	using System.Text;
	using Briderix.Sockets;

	/// <summary>
	///   Represents a FTP proxy connection.
	/// </summary>
	///
	/// <remarks>
	///   <para>
	///     This is used by site that have an intermediary FTP proxy server such as a firewall.
	///     Some network address translator(NAT) routers also act as proxy servers. In some cases,
	///     the FTP user might need to identify to the proxy server by first entering a user-ID and
	///     password or a security code to pass through the firewall before establishing a connection
	///     to a particular FTP site.
	///   </para>
	///
	///   <para>
	///     The FtpProxy substitutes a socket connection to the proxy host for a socket connection to
	///     the host computer for the FTP server. Otherwise, the FTP operations, commands, and
	///     responses work as they usually do. Instead of a response from the FTP server, The actual
	///     proxy authentication represented by the FtpProxy will respond. By default, all request
	///     have the combination of USER and PASS (if required) commands added to the beginning of
	///     the command stream sent.
	///   </para>
	/// </remarks>
	internal class FtpProxy : ProxyHandler
	{
		internal FtpProxy(Proxy proxy) : base(proxy)
		{
			// Nothing to do
		}

		/// <summary>
		///   Connects to the FTP proxy host using the specified stream.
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
		///
		/// <remarks>
		///   <para>
		///     This should only be used to establish the inital connection to the FTP host.
		///   </para>
		/// </remarks>
		///
		/// <exception cref="Briderix.Ftp.FtpProtocolException">
		///   The response from the FTP proxy was not in an expected format or was not the proper
		///   response code for the command issued.
		/// </exception>
		internal override void Connect(Stream stream, IPEndPoint remoteEndPoint, Encoding encoding)
		{
			Response response;

			// The greeting is taken from a single Read of at most 200 bytes and decoded as ASCII.
			// Nothing beyond what that one call returns is parsed.
			byte[] buffer = new byte[200];
			int readBytes = stream.Read(buffer, 0, buffer.Length);

			response = new Response(string.Empty, Encoding.ASCII.GetString(buffer, 0, readBytes));
			if (response.Code != 220)
			{
				throw new FtpProtocolException(response);
			}

			// Sign-in depends only on the password: with an empty password no USER is sent, even
			// when a user name is set.
			if (proxy.Password.Length > 0)
			{
				response = Send(stream, "USER " + proxy.Username);
				switch (response.Code)
				{
					// A 230 or 231 reply to USER means the proxy accepted the user without a
					// password, so PASS is skipped.
					case 230:
					case 231:
						break;
					// 331 asks for a password. Any reply to PASS other than 230 or 231 fails the
					// connection.
					case 331:
						response = Send(stream, "PASS " + proxy.Password);
						if (response.Code != 230 && response.Code != 231)
						{
							throw new FtpProtocolException(response);
						}
						break;
					default:
						throw new FtpProtocolException(response);
				}
			}

			return;
		}

		/// <summary>
		/// Sends one command ending in CRLF and returns the reply parsed from one Read of at most
		/// 200 bytes.
		/// </summary>
		protected Response Send(Stream stream, string command)
		{
			byte[] asciiByte = Encoding.ASCII.GetBytes(command + "\r\n");
			stream.Write(asciiByte, 0, asciiByte.Length);

			byte[] buffer = new byte[200];
			int readBytes = stream.Read(buffer, 0, buffer.Length);

			return new Response(string.Empty, Encoding.ASCII.GetString(buffer, 0, readBytes));
		}
	}
}
