namespace Briderix.Ftp
{
	using System.IO;
	using System.Net.Sockets;
	using System.Text;
	using Briderix.Sockets;

	/// <summary>
	///   Represents a FTP proxy connection using OPEN.
	/// </summary>
	///
	/// <remarks>
	///   <para>
	///     For OPEN, the syntax that you must use with the FTP server is OPEN
	///     followed by a space, then followed by the name of the host that the
	///     proxy user is trying to access on the other side of the Internet.
	///   </para>
	/// </remarks>
	internal class Open : FtpProxy
	{
		internal Open(Proxy proxy) : base(proxy)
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
			// Call the base connection and identify that we are using a proxy server
			base.Connect(stream, remoteEndPoint, encoding);

			// Request the final endpoint
			byte[] asciiByte = Encoding.ASCII.GetBytes("OPEN " + remoteEndPoint.HostNameOrAddress + "\r\n");
			// This is sent only after the base class has read the greeting and signed in. The
			// reply to OPEN is not read here and stays in the stream for the next reader.
			stream.Write(asciiByte, 0, asciiByte.Length);
		}
	}
}
