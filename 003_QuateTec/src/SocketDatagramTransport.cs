using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Crypto.Tls;

/// <summary>
/// Datagram Transport layer using datagram sockets
/// </summary>
internal class SocketDatagramTransport : DatagramTransport
{
    /// <summary>
    /// UDP socket
    /// </summary>
    private Socket udp;

    /// <summary>
    /// DTLS session
    /// </summary>
    private DtlsClientSession client;


    public SocketDatagramTransport(Socket socket, DtlsClientSession client)
    {
        this.udp = socket;
        this.client = client;
    }

    /// <summary>
    /// Receive Datagram limit
    /// </summary>
    public int GetReceiveLimit()
    {
        // Uses the socket buffer size as the datagram limit.
        return udp.ReceiveBufferSize;
    }


    /// <summary>
    /// Send Datagram limit
    /// </summary>
    public int GetSendLimit()
    {
        return udp.SendBufferSize;
    }


    /// <summary>
    /// Receives a datagram from any origin
    /// </summary>
    public int Receive(byte[] buf, int off, int len, int waitMillis, IPEndPoint origin)
    {
        // Loops with no time limit of its own. waitMillis is not applied, so only the socket's own
        // ReceiveTimeout stops a wait.
        while (true)
        {
            EndPoint end = new IPEndPoint((udp.LocalEndPoint as IPEndPoint).Address, 0);
            // The end point is reset on each pass because ReceiveFrom overwrites it with the
            // sender.
            int received = udp.ReceiveFrom(buf, off, len, SocketFlags.None, ref end);

            // Only datagrams from the expected origin belong to this session
            if (origin == null || origin.Equals(end))
                return received;
        }
    }


    /// <summary>
    /// Sends a datagram to the server
    /// </summary>
    public void Send(byte[] buf, int off, int len, IPEndPoint server)
    {
        udp.SendTo(buf, off, len, SocketFlags.None, server);
    }


    /// <summary>
    /// Clears the session's remote end point
    /// </summary>
    public void Close(IPEndPoint server)
    {
        // Clearing the session's remote end point forces a new handshake on the next Send.
        client.remoteEndPoint = null;
    }
}
