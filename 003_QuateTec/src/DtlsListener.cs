using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Tls;

/// <summary>
/// Accepts DTLS connections on a shared UDP socket
/// </summary>
internal class DtlsListener
{
    #region Members

    /// <summary>
    /// The server UDP protocol implementation
    /// </summary>
    private ServerDatagramTransport server;

    /// <summary>
    /// The certificate validation callback for client certificate validation
    /// </summary>
    private RemoteCertificateValidationCallback certificateCallback;

    /// <summary>
    /// The certificate chain used for authentication
    /// </summary>
    private X509Certificate2Collection certificateChain;

    /// <summary>
    /// Event to execute when a handshake fails
    /// </summary>
    private ErrorCallback executeStopped;

    /// <summary>
    /// Whether the server was disabled on purpose
    /// </summary>
    private bool disabled;

    /// <summary>
    /// Amount of time to wait for data when there is no data
    /// </summary>
    private int readTimeout;

    /// <summary>
    /// Allow only FIPS suites
    /// </summary>
    private bool fipsMode;

    #endregion 

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the DTLS listener class
    /// </summary>
    /// <param name="socket">The socket to use to transfer data over the chosen protocol</param>
    /// <param name="certs">The server certificate collection to use in authentication</param>
    /// <param name="clientAuth">The callback that validates client certificates</param>
    /// <param name="readCallback">The callback invoked when data from a connected client arrives</param>
    /// <param name="stopped">The callback invoked when a handshake fails</param>
    /// <param name="timeout">Amount of time in milliseconds to wait for data</param>
    /// <param name="fips">Whether only FIPS suites are allowed</param>
    /// <param name="state">Objects to pass to callbacks</param>
    internal DtlsListener(Socket socket, X509Certificate2Collection certs, RemoteCertificateValidationCallback clientAuth, PacketReceiveCallback readCallback, ErrorCallback stopped, int timeout, bool fips, object[] state)
    {
        // Check that a certificate chain was supplied
        if (certs == null)
        {
            // Both checks run before any socket work, so a misconfigured listener fails at
            // construction.
            throw new InvalidOperationException("The ServerCertificateChain property cannot be null when Transport is set to Transport.DTLS.");
        }

        if (certs.Count < 1)
        {
            throw new InvalidOperationException("The ServerCertificateChain property must contain at least one certificate when Transport is set to Transport.DTLS.");
        }
        // Any failure of the control call is ignored, and construction goes on without it.
        try
        {
            // Fixing issue where native exception is thrown for past ICMP response.
            socket.IOControl(-1744830452, new byte[4], null);
        }
        catch
        {
        }
        certificateCallback = clientAuth;
        certificateChain = certs;
        executeStopped = stopped;
        // The transport starts its receive thread immediately, so every field it or AcceptCallback
        // reads must already be set or be set before the first datagram arrives.
        server = new ServerDatagramTransport(socket, readCallback, AcceptCallback, state);
        readTimeout = timeout;
        fipsMode = fips;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Returns a copy of the keys, which are endpoint strings of clients whose handshake completed.
    /// </summary>
    public List<string> ClientAddresses
    {
        [SecuritySafeCritical]
        get
        {
            List<string> list = new List<string>();
            foreach (string key in server.clientTransports.Keys)
            {
                list.Add(key);
            }
            return list;
        }
    }

    #endregion

    #region Accessible methods
    /// <summary>
    /// Sends a packet to the given destination
    /// </summary>
    /// <param name="buffer">The packet to send</param>
    /// <param name="offset">The point at which the packet starts in the buffer</param>
    /// <param name="size">The number of bytes to send</param>
    /// <param name="destination">The client to send the packet to</param>
    public void SendTo(byte[] buffer, int offset, int size, IPEndPoint destination)
    {
        // Only clients with a completed handshake can be sent to. The lookup key is the endpoint's
        // string form, the same form used when transports are registered.
        if (server.clientTransports.ContainsKey(destination.ToString()))
        {
            server.clientTransports[destination.ToString()].Send(buffer, offset, size, destination);
            return;
        }
        Console.Write("No client: {0}", destination.ToString());
        throw new ArgumentException("Destination is not in ClientAddresses list.");
    }

    /// <summary>
    /// Receives the next packet from any connected client
    /// </summary>
    /// <param name="buffer">The buffer to fill with the packet</param>
    /// <param name="offset">The point at which to begin writing in the buffer</param>
    /// <param name="size">The number of bytes available in the buffer</param>
    /// <param name="origin">Receives the client that sent the packet</param>
    /// <returns>The amount of bytes received</returns>
    public int ReceiveFrom(byte[] buffer, int offset, int size, ref EndPoint origin)
    {
        try
        {
            // The origin is taken from the head of the queue. Receive then returns the first
            // queued packet from that same origin.
            if (server.queuedPackets.Count > 0)
            {
                Socket sock = server.socket;
                lock (sock)
                {
                    origin = server.queuedPackets[0].remoteEndPoint;
                    return server.clientTransports[origin.ToString()].Receive(buffer, offset, size, readTimeout, server.queuedPackets[0].remoteEndPoint);
                }
            }
            // Wait until a packet for a connected client is queued
            server.dataAvailable.WaitOne();
            // AutoResetEvent releases one waiter per signal. After waking, the queue is checked
            // again through the recursive call.
            return ReceiveFrom(buffer, offset, size, ref origin);
        }
        catch (TlsFatalAlert alert)
        {
            // Handshake and record alerts reach callers as mapped exceptions rather than as
            // BouncyCastle types.
            throw ExceptionMapper.CreateAlertException(alert);
        }
    }

    /// <summary>
    /// Stops listening and closes all clients
    /// </summary>
    public void Close()
    {
        // Set before closing the transport so that handshakes failing because of the close are not
        // reported through the stopped callback.
        disabled = true;
        server.Close(null);
    }
    #endregion

    #region Event Accessible methods

    /// <summary>
    /// Runs on its own thread for each new endpoint. Accept blocks through the whole handshake,
    /// reading that endpoint's packets through the transport.
    /// </summary>
    private void AcceptCallback(object state)
    {
        Packet packet = state as Packet;

        try
        {
            var svr = new CertificateTlsServer(certificateCallback, certificateChain, fipsMode);
            var cms = new Org.BouncyCastle.Security.SecureRandom();
            var pcs = new DtlsServerProtocol(cms);
            DtlsTransport srv = pcs.Accept(svr, server, packet.remoteEndPoint);
            Socket sock = server.socket;
            lock (sock)
            {
                // After registration, later packets from this endpoint go to the shared queue
                // instead of the handshake queue.
                server.clientTransports.Add(packet.remoteEndPoint.ToString(), srv);
            }
        }
        catch (TlsFatalAlert exception)
        {
            // Only failures that happen while the listener is running are reported.
            if (!disabled)
            {
                // This is because the native exception doesn't have message detail coming in.
                this.executeStopped(new TlsException("DTLS Handshake failed.",
                    exception.InnerException != null ? exception.InnerException : exception));
            }
        }
        finally
        {
            var packetStateObject = state as Packet;
            Socket sock = server.socket;
            lock (sock)
            {
                // Runs after both success and failure. Leftover handshake packets are discarded,
                // and a later packet from a failed endpoint starts a new handshake thread.
                server.RemoveClientQueue(packetStateObject.remoteEndPoint.ToString());
            }
        }
    }

    #endregion
}
