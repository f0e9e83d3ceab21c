using System;
using System.Net;

/// <summary>
/// Packet received from a remote host
/// </summary>
internal class Packet
{
    /// <summary>
    /// Client address
    /// </summary>
    internal IPEndPoint remoteEndPoint;
    /// <summary>
    /// Packet content
    /// </summary>
    internal byte[] payload;

    /// <summary>
    /// Create a new packet
    /// </summary>
    /// <param name="address">The IP address of the client</param>
    /// <param name="buffer">The packet content with extra space that will be removed</param>
    /// <param name="size">Actual packet size</param>
    internal Packet(IPEndPoint address, byte[] buffer, int size)
    {
        // A separate endpoint object is stored, so the packet does not share the caller's
        // instance.
        remoteEndPoint = new IPEndPoint(address.Address, address.Port);
        // Only size bytes are copied because the receive buffer is reused for every datagram. For
        // example, a 1200-byte datagram read into a 65536-byte buffer yields a 1200-byte payload.
        payload = new byte[size];
        Array.Copy(buffer, payload, size);
    }
}
