using System;
using System.IO;

namespace Briderix.Sockets
{
	/// <summary>
	/// Forwards every member to InnerStream, so subclasses override only what they change.
	/// </summary>
	internal class PipeStream:Stream
	{
		internal Stream InnerStream;

		public override bool CanRead
		{
			get
			{
				return InnerStream.CanRead;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return InnerStream.CanSeek;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return InnerStream.CanWrite;
			}
		}

		public override void Close()
		{
			InnerStream.Close();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return InnerStream.Seek(offset, origin);
		}

		public override void SetLength(long length)
		{
			InnerStream.SetLength(length);
		}

		public override long Position
		{
			get
			{
				return InnerStream.Position;
			}
			set
			{
				InnerStream.Position = value;
			}
		}

		public override long Length
		{
			get
			{
				return InnerStream.Length;
			}
		}

		#region .ctor
		
		public PipeStream(Stream innerStream)
		{
			if(innerStream == null)
			{
				// A null inner stream is rejected here rather than on first use.
				throw new NullReferenceException();
			}
			InnerStream = innerStream;
		}

		/// <summary>
		/// InnerStream stays null, so it must be set before any member is used.
		/// </summary>
		public PipeStream()
		{}
		#endregion

		#region Methods
		 
		public override int Read(byte[] buffer, int offset, int count)
		{
			return InnerStream.Read(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			InnerStream.Write(buffer, offset, count);
		}

		public override void Flush()
		{
			InnerStream.Flush();
		}
		#endregion
	}
}
