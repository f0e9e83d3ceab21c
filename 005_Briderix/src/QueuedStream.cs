using System;
using System.IO;

/// <summary>
/// Allows for buffering the data writen to the stream.
/// </summary>
internal class QueuedStream : WrappedStream
{
    /// <summary>
    /// Holds queued data; its position marks how much has been read back and its length the end of
    /// the queue.
    /// </summary>
    private readonly MemoryStream queueStream = new MemoryStream();

    internal bool CaptureWrites;
    internal byte[] CapturedBuffer;

    public QueuedStream(Stream innerStream)
        : base(innerStream)
    {
    }

    /// <summary>
    /// Buffers the data, so it can be later read.
    /// </summary>
    public void Queue(byte[] buffer, int offset, int count)
    {
        // Writes append at the end while the read position is restored, so unread data keeps its
        // order.
        long streamPos = this.queueStream.Position;
        this.queueStream.Position = this.queueStream.Length;
        this.queueStream.Write(buffer, offset, count);
        this.queueStream.Position = streamPos;
    }

    public bool AsyncDataAvailable
    {
        get
        {
            return this.queueStream.Length != this.queueStream.Position;
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Queued data is served before anything from the inner stream, and a read never mixes the
        // two sources.
        if (this.queueStream.Length == 0) // we don't have any buffered data, so read from the base stream normally
        {
            return base.Read(buffer, offset, count);
        }
        // read up from the buffer, first
        int queueCount = this.queueStream.Read(buffer, offset, count); // read up to the count bytes

        // Once the queue is drained it is emptied, so the next read goes to the inner stream
        // again.
        if (this.queueStream.Position == this.queueStream.Length)
        { // no more data left to be read from the queue, clear it
            this.queueStream.SetLength(0);
        }

        count = queueCount;

        return count;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // While capturing, each write replaces CapturedBuffer with a copy of just that data and
        // nothing reaches the inner stream.
        if (CaptureWrites)
        {
            // capture the data, don't send it
            try
            {
                CapturedBuffer = new byte[count];
                Array.Copy(buffer, offset, this.CapturedBuffer, 0, count);
            }
            catch
            {
                throw;
            }
        }
        else
        {
            base.Write(buffer, offset, count);
        }
    }
}
