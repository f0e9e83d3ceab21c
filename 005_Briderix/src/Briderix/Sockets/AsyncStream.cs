using System;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Sockets
{
	internal class AsyncStream:PipeStream
	{
		private MemoryStream AsyncDataToRead = new MemoryStream();
		internal bool AsyncWrite;
		internal byte[] AsyncDataToWrite;

		public AsyncStream(Stream innerStream) : base(innerStream)
		{
		}

		#region Methods

		/// <summary>
		/// This appends at the end without moving the read position, so queued bytes come after
		/// whatever is still unread.
		/// </summary>
		public  void Queue(byte[] buffer, int offset, int count)
		{
			long savePosition = AsyncDataToRead.Position;
			AsyncDataToRead.Position = AsyncDataToRead.Length;
			AsyncDataToRead.Write(buffer, offset, count);
			AsyncDataToRead.Position = savePosition;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{

			// The inner stream is read only once the queue is empty.
			if(AsyncDataToRead.Length == 0)
			{
				return base.Read (buffer, offset, count);
			}

			count = AsyncDataToRead.Read(buffer, offset, count);
			// Once everything is read, the queue is reset to empty so it does not keep growing.
			if(AsyncDataToRead.Position == AsyncDataToRead.Length)
			{
				AsyncDataToRead.SetLength(0);
			}

			return count;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// With AsyncWrite set, data is only copied into AsyncDataToWrite, replacing any
			// earlier copy, and nothing is sent.
			if(!AsyncWrite)
			{
				base.Write (buffer, offset, count);
				return;
			}
			
			try
			{
				AsyncDataToWrite = new byte[count];
				Array.Copy(buffer, offset, AsyncDataToWrite, 0, count);
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		#endregion
	}
}
