/*
 * Base for proxy handshakes run over an existing stream, using the shared Proxy settings held in
 * the protected field.
 */
using System.IO;

using Briderix.Sockets;

abstract class ProxyHandler
{
    protected Proxy proxy;

    internal abstract void Connect(Stream io, IPEndPoint origin, System.Text.Encoding encoding);
    
    internal ProxyHandler(Proxy proxy)
    {
        this.proxy = proxy;
    }

    /// <summary>
    /// Keeps reading until the buffer is full or Read returns 0 at end of stream. A result below
    /// buffer.Length means the stream ended early; for example, a 10-byte buffer with reads of 6
    /// then 0 returns 6.
    /// </summary>
    internal int ReadFully(Stream io, byte[] buffer)
    {
        int totalBytesRead = 0;

        int remaining = buffer.Length;
        while (remaining > 0)
        {
            int bytesRead = io.Read(buffer, totalBytesRead, remaining);
            if (bytesRead == 0)
                break;

            remaining -= bytesRead;
            totalBytesRead += bytesRead;
        }
        return totalBytesRead;
    }
}
