/*
 * Enforces ReadTimeout by polling the socket before each read. The timeout is kept in a local
 * field rather than the socket's own setting; zero or less, the constructor's -1 included, skips
 * the poll so the read blocks.
 */
using System.Net.Sockets;
using System.IO;
using System.Threading;

namespace Briderix.Common
{
	/// <summary>
	/// Similar to System.Net.Sockets.NetworkStream
	/// </summary>
	public class NetworkStream : System.Net.Sockets.NetworkStream
	{
		Socket socket;
		int rt;

		internal NetworkStream() : base(null) {}

		public NetworkStream(Socket socket) : base(socket)
		{
			this.socket = socket;
			this.ReadTimeout = -1;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Poll takes microseconds, so a ReadTimeout of 500 ms waits up to 500000 µs for data
			// before throwing.
			if(this.ReadTimeout > 0 && socket != null)
				if(!socket.Poll(this.ReadTimeout * 1000, SelectMode.SelectRead))
					throw new IOException("Timeout reading socket", new SocketException((int) SocketError.TimedOut));
			
			return base.Read (buffer, offset, count);
		}

		public override int ReadTimeout
		{
			get
			{
				return this.rt;
			}
			set
			{
				this.rt = value;
			}
		}

		public override void Close()
		{
			base.Close ();
			this.socket = null;
		}
	}
}
