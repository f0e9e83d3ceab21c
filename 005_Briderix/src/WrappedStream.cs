/*
 * Pass-through Stream: every member forwards to innerStream, so a subclass can override only the
 * calls it needs to change.
 */
using System;
using System.IO;

internal class WrappedStream : Stream
{
    /// <summary>
    /// Internal and writable, so the parameterless constructor can leave it null for code in the
    /// assembly to set later; every member throws NullReferenceException until then.
    /// </summary>
    internal Stream innerStream;

    #region Stream Members

    public override bool CanRead
    {
        get { return innerStream.CanRead; }
    }

    public override bool CanSeek
    {
        get { return innerStream.CanSeek; }
    }

    public override bool CanWrite
    {
        get { return innerStream.CanWrite; }
    }

    /// <summary>
    /// Closing the wrapper also closes the inner stream, so the wrapper owns it.
    /// </summary>
    public override void Close()
    {
        innerStream.Close();
    }

    public override long Seek(long offset, SeekOrigin origin)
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

    /// <summary>
    /// A null inner stream is rejected right away with NullReferenceException instead of failing on
    /// first use.
    /// </summary>
    public WrappedStream(Stream innerStream)
    {
        if (innerStream == null)
            throw new NullReferenceException();
        
        this.innerStream = innerStream;
    }

    #endregion

    public WrappedStream()
    {

    }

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
