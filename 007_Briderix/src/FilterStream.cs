/*
 * StreamWrapper forwards every Stream member to a wrapped inner stream, and AsyncStream layers two
 * behaviours on top: bytes handed to Queue are returned by Read before any data from the inner
 * stream, and when captureWrites is set, Write stores the bytes instead of passing them on.
 */
using System;
using System.IO;

internal class StreamWrapper: Stream
{
	internal Stream innerStream;

	public override bool CanRead
	{
		get  { return innerStream.CanRead;  }
	}

	public override bool CanSeek
	{
		get  { return innerStream.CanSeek;  }
	}

	public override bool CanWrite
	{
		get  { return innerStream.CanWrite; }
	}

	public override void Close()
	{
		innerStream.Close();
	}

	public override long Seek(long offset, System.IO.SeekOrigin origin)
	{
		return innerStream.Seek(offset, origin);
	}

	public override void SetLength(long length)
	{
		innerStream.SetLength(length);
	}

	public override long Position
	{
		get { return innerStream.Position; }
		set { innerStream.Position = value; }
	}

	public override long Length
	{
		get { return innerStream.Length; }
	}

	public StreamWrapper(Stream innerStream)
	{
		// A null inner stream is rejected here; the parameterless constructor leaves innerStream
		// null, so members fail until it is assigned.
		if (innerStream == null) throw new NullReferenceException();
		this.innerStream = innerStream;
	}

	public StreamWrapper() {}

	public override int Read(byte[] buffer, int offset, int count)
	{
		return innerStream.Read(buffer, offset, count);
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		innerStream.Write(buffer, offset, count);
	}

	public override void Flush()
	{
		innerStream.Flush();
	}
}

internal class AsyncStream: StreamWrapper
{
	public AsyncStream(Stream innerStream): base(innerStream)
	{}

	internal bool captureWrites;
	internal byte[] capturedData;

	System.IO.MemoryStream asyncStream = new System.IO.MemoryStream();
	
	public void Queue(byte[] buffer, int offset, int count)
	{
		// Appends at the end, then restores the read position so unread bytes stay readable; e.g.
		// after reading 1 of 3 queued bytes, 2 more land at 3..4 and position returns to 1.
		long pos = asyncStream.Position;
		asyncStream.Position = asyncStream.Length;
		asyncStream.Write(buffer, offset, count);
		asyncStream.Position = pos;
	}

	public bool AsyncDataAvailable
	{
		get { return asyncStream.Length != asyncStream.Position; }
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		if (asyncStream.Length != 0)
		{
			count = asyncStream.Read(buffer, offset, count);
			// Emptying the fully read queue lets later reads fall through to the inner stream;
			// otherwise they would keep returning 0.
			if (asyncStream.Position == asyncStream.Length) asyncStream.SetLength(0);
			return count;
		}

		return base.Read(buffer, offset, count);
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if(!captureWrites)
		{
			base.Write(buffer, offset, count);
			return;
		}
		try
		{
			// Each captured write replaces the previous array, so only the latest write's bytes
			// are kept.
			capturedData = new byte[count];
			Array.Copy(buffer, offset, capturedData, 0, count);
		}
		catch { throw; }
	}
}
