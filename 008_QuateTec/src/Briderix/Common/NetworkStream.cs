/*
 * Framework NetworkStream over a socket that overrides the ReadTimeout setter and Close with empty
 * bodies.
 */
using System.Net.Sockets;

namespace Briderix.Common
{
	public class NetworkStream : System.Net.Sockets.NetworkStream
	{
		/// <summary>
		/// Being internal, only code in this assembly can construct it.
		/// </summary>
		internal NetworkStream(Socket socket) : base(socket) { }

		public override int ReadTimeout { set { } }

		public override void Close() { }
	}
}
