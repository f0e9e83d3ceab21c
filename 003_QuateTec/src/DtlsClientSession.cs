using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Tls;

/// <summary>
/// DTLS client session
/// </summary>
internal class DtlsClientSession
{
    /// <summary>
    /// Used DTLS Protocol
    /// </summary>
    private DtlsTransport dtls;

    /// <summary>
    /// Remote end point
    /// </summary>
    internal IPEndPoint remoteEndPoint = null;

    /// <summary>
    /// Used socket as datagram transport
    /// </summary>
    private Socket socket = null;

    /// <summary>
    /// Callback for checking the validity of remote endpoints X509 certificate
    /// </summary>
    private RemoteCertificateValidationCallback validationCallback;

    /// <summary>
    /// Certificates used in this instance
    /// </summary>
    private X509Certificate2Collection clientCertificateChain;

    /// <summary>
    /// Whether FIPS mode is used
    /// </summary>
    private bool fipsMode;

    /// <summary>
    /// The list is passed to each DtlsClient and kept across handshakes.
    /// </summary>
    private List<int> clientBreakingCiphers = new List<int>();

    public DtlsClientSession(X509Certificate2Collection clientCertificateChain, RemoteCertificateValidationCallback validationCallback, bool FipsMode)
    {
        this.validationCallback = validationCallback;
        this.clientCertificateChain = clientCertificateChain;
        this.fipsMode = FipsMode;
    }
    /// <summary>
    /// Sets up the session lazily. Changing the server or the local socket drops the old session
    /// and starts a new handshake.
    /// </summary>
    public void Send(Socket socket, IPEndPoint server, byte[] buffer, int offset, int size)
    {
        try
        {
            // Handshake when there is no session yet or when the server or the local socket changed.
            if (remoteEndPoint == null || remoteEndPoint.ToString() != server.ToString() || this.socket != null && socket.LocalEndPoint.ToString() != this.socket.LocalEndPoint.ToString())
            {
                try
                {
                    if (remoteEndPoint != null)
                    {
                        // Errors while closing are ignored so that the new handshake still runs.
                        Close();
                    }
                }
                catch
                { }


                Handshake(socket, server);
            }

            // If the handshake throws anything other than TlsFatalAlert, dtls may stay null or
            // stale.
            dtls.Send(buffer, offset, size, remoteEndPoint);
        }
        catch (TlsFatalAlert e)
        {
            throw ExceptionMapper.CreateAlertException(e);
        }
    }


    /// <summary>
    /// Requires an earlier Send, because dtls is null until then.
    /// </summary>
    public int Receive(byte[] buffer, int offset, int size, int timeout)
    {
        try
        {
            // No timeout waits as long as the socket's receive timeout; the record layer gives -1
            // when the wait ran out, which is reported as the socket's time-out.
            int received = dtls.Receive(buffer, offset, size, timeout > 0 ? timeout : socket.ReceiveTimeout, remoteEndPoint);
            if (received < 0)
                throw new SocketException((int)SocketError.TimedOut);
            return received;
        }

        catch (TlsFatalAlert e)
        {
            throw ExceptionMapper.CreateAlertException(e);
        }
    }


    public void Close()
    {
        try
        {
            if (dtls != null)
                dtls.Close(remoteEndPoint);
        }
        catch
        {
        }
        dtls = null;
        remoteEndPoint = null;
    }


    /// <summary>
    /// TlsHandshake with BouncyCastle
    /// </summary>
    /// <param name="socket"></param>
    /// <param name="server"></param>
    private void Handshake(Socket socket, IPEndPoint server)
    {

        try
        {
            DtlsClientProtocol protocol = new DtlsClientProtocol(new SecureRandom());
            SocketDatagramTransport datagram = new SocketDatagramTransport(socket, this);
            DtlsClient client = new DtlsClient(null, validationCallback, clientCertificateChain, fipsMode, clientBreakingCiphers);

            dtls = protocol.Connect(client, datagram, server);
            // Only set after Connect succeeds, so a failed handshake is retried on the next Send.
            remoteEndPoint = server;
            this.socket = socket;
        }
        catch (TlsFatalAlert e)
        {
            throw ExceptionMapper.CreateAlertException(e);
        }
    }
}
