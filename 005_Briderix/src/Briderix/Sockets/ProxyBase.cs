using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Briderix.Sockets
{
	internal abstract class ProxyBase
	{
		protected Proxy Proxy;

		internal ProxyBase(Proxy proxy)
		{
			this.Proxy = proxy;
		}

		internal abstract void Connect(Stream stream, IPEndPoint remoteEndpoint, Encoding encoding);
		
		/// <summary>
		/// Reads until the buffer is full or a read returns zero. It returns the count read, which
		/// is below the buffer length only when the stream ends early.
		/// </summary>
		internal int Fill(Stream stream, byte[] buffer)
		{
			int bufferLength = buffer.Length;
			int offset = 0;

			int read = stream.Read(buffer, offset, bufferLength);
			bufferLength -= read;
			offset += read;
			while(read != 0 && bufferLength > 0)
			{
				read = stream.Read(buffer, offset, bufferLength);
				bufferLength -= read;
				offset +=read;
			}

			return offset;
		}
	}
}
