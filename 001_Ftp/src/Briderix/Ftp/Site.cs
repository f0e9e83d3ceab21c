namespace Briderix.Ftp
{
	using System.IO;
	using System.Text;
	using Briderix.Sockets;

	/// <summary>
	///   Represents a FTP proxy connection using SITE.
	/// </summary>
	///
	/// <remarks>
	///   <para>
	///     For SITE, the proxy user first signs in to the proxy, then sends SITE followed by a
	///     space and the name of the host that the proxy user is trying to access.
	///   </para>
	/// </remarks>
	internal class Site : FtpProxy
	{
		internal Site(Proxy proxy) : base(proxy)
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

			// Request the final endpoint; as with OPEN, its reply stays in the stream.
			byte[] asciiByte = Encoding.ASCII.GetBytes("SITE " + remoteEndPoint.HostNameOrAddress + "\r\n");
			stream.Write(asciiByte, 0, asciiByte.Length);
		}
	}
}
