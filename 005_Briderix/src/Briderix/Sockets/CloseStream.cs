using System;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Sockets
{
	/// <summary>
	/// Any failure or end of stream closes the owning connection, not just the inner stream.
	/// </summary>
	internal class CloseStream:PipeStream
	{
		private readonly TcpBase m_Owner;

		internal CloseStream(TcpBase tcpBase, Stream innerStream) : base(innerStream)
		{
			m_Owner = tcpBase;
		}

		#region Methods

		public override int Read(byte[] buffer, int offset, int count)
		{
			// An owner without a socket reads as end of stream.
			if(m_Owner.Socket == null)
			{
				return 0;
			}

			int retValue = 0;
			try
			{
				retValue = InnerStream.Read(buffer, offset, count);
				// Zero bytes means the peer closed, so the owner is closed too.
				if(retValue == 0)
				{
					Close();
				}
				return retValue;
			}
			catch(Exception ex)
			{
				if(ex.InnerException is SocketException)
				{
					SocketException sex = ex.InnerException as SocketException;
					if(sex.SocketErrorCode == SocketError.TimedOut)
					{
						m_Owner.Socket.Blocking = false;
						m_Owner.Socket.Blocking = true;
					}
					else if(sex.SocketErrorCode == SocketError.Interrupted)
					{
						// An interrupted read reports zero bytes without closing or throwing.
						return 0;
					}
					else
					{
						Close();
					}
				}
				else
				{
					Close();
				}
				throw;
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			try
			{
				InnerStream.Write(buffer, offset, count);
			}
			catch(Exception)
			{
				Close();
				throw;
			}
		}

		/// <summary>
		/// Closing goes through the owner rather than PipeStream.Close.
		/// </summary>
		public override void Close()
		{
			m_Owner.Close();
		}
		#endregion
	}
}
