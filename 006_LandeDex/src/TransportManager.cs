/*
 * Carries one SSH connection over TCP, either directly or through an HTTP CONNECT proxy. It runs
 * the first key exchange through km, then hands reading to a background thread that dispatches
 * each packet by message type. Packets pass through tc. Key-exchange packets go to km under
 * kexSemaphore, and all others go to the first registered handler whose inclusive type range
 * covers them. While flagKexOngoing is set, ordinary senders wait on connectionChange, which
 * KexFinished and Close signal. Initialize must run before any send or receive, because it creates
 * tc and km.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Collections;
using System.Net.NetworkInformation;
using LandeDex;
internal class TransportManager
{
    [SecuritySafeCritical]
    private void ConnectSocket(string remoteHost, int remotePort, string localHost, int localPort, AddressFamily addressFamily, int timeout)
    {
        try
        {
            // Each permission Assert and RevertAssert call is wrapped, so a runtime that throws on
            // them does not stop the connect.
            try
            {
                new SocketPermission(PermissionState.Unrestricted).Assert();
            }
            catch
            {
            }
            Socket socket = new Socket(addressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(this.ResolveEndPoint(localHost, localPort, addressFamily));

            try
            {
                CodeAccessPermission.RevertAssert();
            }
            catch
            {
            }

            try
            {
                new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
            }
            catch 
            {
            }

            
            try
            {
                CodeAccessPermission.RevertAssert();
            }
            catch
            {
            }

            // Both socket buffers are set to 256 KiB (262144 bytes).
            socket.SendBufferSize = 262144;
            socket.ReceiveBufferSize = 262144;
            // With a positive timeout, the wait on BeginConnect gives up after that many
            // milliseconds and closes the socket, and the Connected check then turns that into an
            // IOException. A timeout of zero or less connects synchronously with no limit.
            if (timeout > 0)
            {
                IAsyncResult asyncResult = socket.BeginConnect(this.ResolveEndPoint(remoteHost, remotePort, addressFamily), null, null);
                if (!asyncResult.AsyncWaitHandle.WaitOne(timeout, false))
                {
                    try
                    {
                        socket.Close();
                    }
                    catch (Exception)
                    {
                    }
                   
                }
                else
                {
                    socket.EndConnect(asyncResult);
                }
                if (!socket.Connected)
                {
                    throw new IOException("Connect failed. Operation timed out.");
                }
            }
            else
            {
                socket.Connect(this.ResolveEndPoint(remoteHost, remotePort, addressFamily));
            }
            this.theStream = new NetworkStream(socket, true);
            this.Socket = socket;
        }
        catch (SocketException ex)
        {
            throw new IOException("There was a problem while connecting to the target (" + ex.Message + ")", ex);
        }
    }

    /// <summary>
    /// A null or empty host gives the wildcard address: IPv4 Any for InterNetwork and IPv6Any for
    /// any other family. Otherwise the first DNS address of the requested family is used, and null
    /// is returned when DNS gives none of that family.
    /// </summary>
    internal LandeDex.IPEndPoint ResolveEndPoint(string host, int port, AddressFamily addressFamily)
    {
        if (string.IsNullOrEmpty(host))
        {
            if (addressFamily == AddressFamily.InterNetwork)
            {
                return new LandeDex.IPEndPoint(IPAddress.Any, port);
            }
            return new LandeDex.IPEndPoint(IPAddress.IPv6Any, port);
        }
        else
        {
            foreach (IPAddress ipaddress in Dns.GetHostAddresses(host))
            {
                if (ipaddress.AddressFamily == addressFamily)
                {
                    return new LandeDex.IPEndPoint(ipaddress, port);
                }
            }
            return null;
        }
        
    }

    /// <summary>
    /// Runs on the background reader thread. ReceiveLoop only leaves by throwing, so the catch
    /// branch runs on every exit, and the code after it runs as well. km and each handler therefore
    /// get the (null, 0) call twice and must tolerate that. Handler exceptions are swallowed, so
    /// one failing handler still lets the rest be told.
    /// </summary>
    public void ReceiveThread()
    {
        try
        {
            this.connectionClosed = false;
            this.ReceiveLoop();
        }
        catch (Exception ex)
        {
            // The exception is stored directly, so it replaces any cause recorded earlier, and
            // conn.kt receives it if Close has not yet called kt.
            this.reasonClosedCause = ex;
            if (this.km != null)
            {
                try
                {
                    this.km.niaka(null, 0);
                }
                catch (IOException)
                {
                }
            }
            for (int i = 0; i < this.messageHandlers.Count; i++)
            {
                TransportManager.HandlerEntry entry = (TransportManager.HandlerEntry)this.messageHandlers[i];
                try
                {
                    entry.mh.udmnd(null, 0);
                }
                catch (Exception)
                {
                }
            }
            this.Close(ex, false);
            if (TransportManager.log.lbjds)
            {
                TransportManager.log.cwrjx(10, "Receive thread: error in receiveLoop: " + ex.Message);
            }
        }
        if (TransportManager.log.lbjds)
        {
            TransportManager.log.cwrjx(50, "Receive thread: back from receiveLoop");
        }
        if (this.km != null)
        {
            try
            {
                this.km.niaka(null, 0);
            }
            catch (IOException)
            {
            }
        }
        for (int j = 0; j < this.messageHandlers.Count; j++)
        {
            TransportManager.HandlerEntry entry2 = (TransportManager.HandlerEntry)this.messageHandlers[j];
            try
            {
                entry2.mh.udmnd(null, 0);
            }
            catch (Exception)
            {
            }
        }
        if (TransportManager.log.lbjds)
        {
            TransportManager.log.cwrjx(50, "All handlers informed.");
        }
    }

    public int TransportValue
    {
        get
        {
            return this.tc.fpbxr;
        }
    }

    /// <summary>
    /// Sets the socket's Debug option to 1 for true and 0 for false through Convert.ToInt16. Socket
    /// is assigned only after a connect succeeds.
    /// </summary>
    public bool SocketDebug
    {
        set
        {
            try
            {
                new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
            }
            catch 
            {
            }
            this.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, (int)Convert.ToInt16(value));
            try
            {
                CodeAccessPermission.RevertAssert();
            }
            catch
            {
            }
        }
    }

    public Exception ReasonClosedCause
    {
        get
        {
            return this.reasonClosedCause;
        }
    }

    /// <summary>
    /// Read from km, so it is available only after Initialize has created km.
    /// </summary>
    public byte[] SessionId
    {
        get
        {
            return this.km.sessionId;
        }
    }

    /// <summary>
    /// Drains asynchronousQueue in FIFO order on its own background thread. When the queue is
    /// empty, it waits up to 2 seconds for newData and re-checks under the queue lock. If the queue
    /// is still empty, it clears asynchronousThread and ends. SendAsynchronousMessage tests
    /// asynchronousThread under that same lock, so a later message starts a fresh thread.
    /// </summary>
    public void AsynchronousSendLoop()
    {
        for (; ; )
        {
            if (this.asynchronousQueue.Count == 0)
            {
                this.newData.WaitOne(2000, false);
                lock (this.asynchronousQueue)
                {
                    if (this.asynchronousQueue.Count == 0)
                    {
                        this.asynchronousThread = null;
                        return;
                    }
                }
            }
            byte[] msg;
            lock (this.asynchronousQueue)
            {
                msg = this.asynchronousQueue[0];
                this.asynchronousQueue.RemoveAt(0);
            }
            // Sending happens outside the lock, so a send held up by key exchange does not block
            // callers that are queueing; an IOException ends the loop.
            try
            {
                this.SendMessage(msg);
            }
            catch (IOException)
            {
                break;
            }
        }
    }

    private static readonly kngsy log = kngsy.cwrjw(typeof(TransportManager));

    internal Socket Socket;

    /// <summary>
    /// Messages waiting for the asynchronous sender; guarded by locking the list itself.
    /// </summary>
    private List<byte[]> asynchronousQueue = new List<byte[]>();

    /// <summary>
    /// Wakes AsynchronousSendLoop when a message is queued.
    /// </summary>
    private AutoResetEvent newData = new AutoResetEvent(false);

    /// <summary>
    /// Null whenever no asynchronous sender is running; set and cleared only under the
    /// asynchronousQueue lock.
    /// </summary>
    private Thread asynchronousThread;

    private Connection conn;

    private string remotehost;

    private int remoteport;

    private string localhost;

    private int localport;

    private AddressFamily addressfamily = AddressFamily.InterNetwork;

    /// <summary>
    /// Owns the socket, so closing it ends the connection.
    /// </summary>
    private NetworkStream theStream;

    /// <summary>
    /// Set by SendKexMessage and cleared by KexFinished; while it is true, SendMessage callers
    /// block.
    /// </summary>
    private bool flagKexOngoing;

    /// <summary>
    /// Auto-reset, so each Set releases at most one waiting thread; KexFinished and Close signal
    /// it.
    /// </summary>
    private AutoResetEvent connectionChange = new AutoResetEvent(false);

    private bool connectionClosed;

    private Exception reasonClosedCause;

    private kngqr tc;

    private kngqm km;

    private Thread receiveThread;

    /// <summary>
    /// Synchronized list of HandlerEntry in registration order, which matters because dispatch
    /// takes the first entry whose range matches.
    /// </summary>
    private ArrayList messageHandlers = ArrayList.Synchronized(new ArrayList(10));

    /// <summary>
    /// Held by SendMessage while writing and by ReceiveLoop while handling key-exchange packets, so
    /// an ordinary write never overlaps km's handling of such a packet or the compression switches
    /// made for it.
    /// </summary>
    private object kexSemaphore = new object();

    public bool KexComplete;

    public bool ConnectionComplete;

    /// <summary>
    /// Set by Close just before it calls conn.kt, so later Close calls skip that call.
    /// </summary>
    private volatile bool monitorsWereInformed;

    internal bool delayedC2SCompression;

    internal bool delayedS2CCompression;

    /// <summary>
    /// Ties a handler to a range of message types, with both low and high included.
    /// </summary>
    private class HandlerEntry
    {
        internal kngqp mh;

        internal int low;

        internal int high;
    }

    /// <summary>
    /// Only stores the endpoint data; no socket is opened until Initialize.
    /// </summary>
    public TransportManager(Connection connection, string remoteHost, int remotePort, string localHost, int localPort, AddressFamily addressFamily)
    {
        this.conn = connection;
        this.remotehost = remoteHost;
        this.remoteport = remotePort;
        this.localhost = localHost;
        this.localport = localPort;
        this.addressfamily = addressFamily;
    }


    public Exception GetReasonClosedCause()
    {
        return this.reasonClosedCause;
    }

    public ConnectionInfo GetConnectionInfo(int kexNumber)
    {
        return this.km.niajq(kexNumber);
    }

    /// <summary>
    /// Without a disconnect packet, the stream is closed at once, even on a repeated call. With
    /// one, and only on the first close, a message built from cause.Message is written straight
    /// through tc, skipping SendMessage's wait and lock, and then the stream is closed; cause must
    /// be non-null in that case. Only the first close records its cause.
    /// </summary>
    public void Close(Exception cause, bool useDisconnectPacket)
    {
        if (!useDisconnectPacket)
        {
            try
            {
                if (this.theStream != null)
                {
                    this.theStream.Close();
                }
            }
            catch (IOException)
            {
            }
        }
        if (!this.connectionClosed)
        {
            if (useDisconnectPacket)
            {
                try
                {
                    byte[] disconnectMessage = new kngrn(11U, cause.Message, "").xtmdi;
                    if (this.tc != null)
                    {
                        this.tc.rario(disconnectMessage);
                    }

                }
                catch (IOException)
                {
                }
                try
                {
                    if (this.theStream != null)
                    {
                        this.theStream.Close();
                    }
                }
                catch (IOException)
                {
                }
                
            }
            this.connectionClosed = true;
            this.reasonClosedCause = cause;
        }
        // Wakes one sender blocked in SendMessage, so it sees connectionClosed and throws.
        this.connectionChange.Set();
        if (!this.monitorsWereInformed)
        {
            this.monitorsWereInformed = true;
            this.conn.kt(this.reasonClosedCause);
        }
    }

    /// <summary>
    /// A null proxyData connects straight to the target. Otherwise the socket goes to the proxy,
    /// and a CONNECT request for the target host and port is sent. The proxy's reply must then be
    /// read fully before any SSH data flows.
    /// </summary>
    private void EstablishConnection(HttpProxyData proxyData, int connectTimeout)
    {
        if (proxyData == null)
        {
            this.ConnectSocket(this.remotehost, this.remoteport, this.localhost, this.localport, this.addressfamily, connectTimeout);
            return;
        }
        HttpProxyData httpProxyData = proxyData as HttpProxyData;
        if (httpProxyData != null)
        {
            this.ConnectSocket(httpProxyData.HostNameOrAddress, httpProxyData.Port, this.localhost, this.localport, this.addressfamily, connectTimeout);
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("CONNECT ");
            stringBuilder.Append(this.remotehost);
            stringBuilder.Append(':');
            stringBuilder.Append(this.remoteport);
            stringBuilder.Append(" HTTP/1.0\r\n");
            string username = httpProxyData.Username ?? string.Empty;
            string password = httpProxyData.Password ?? string.Empty;
            // Proxy-Authorization is sent only when the username is not empty, built from the
            // UTF-8 bytes of user:password passed through kngsz.swppj; a null password counts as
            // empty.
            if (username.Length > 0)
            {
                stringBuilder.Append("Proxy-Authorization: Basic ");
                stringBuilder.Append(kngsz.swppj(Encoding.UTF8.GetBytes(username + ":" + password)));
                stringBuilder.Append("\r\n");
            }
            // Extra header lines are sent as given, with CRLF added, and null entries are skipped;
            // the final empty line ends the request.
            if (httpProxyData.RequestHeaderLines != null)
            {
                for (int i = 0; i < httpProxyData.RequestHeaderLines.Length; i++)
                {
                    if (httpProxyData.RequestHeaderLines[i] != null)
                    {
                        stringBuilder.Append(httpProxyData.RequestHeaderLines[i]);
                        stringBuilder.Append("\r\n");
                    }
                }
            }
            stringBuilder.Append("\r\n");
            byte[] request = Encoding.UTF8.GetBytes(stringBuilder.ToString());
            this.theStream.Write(request, 0, request.Length);
            this.theStream.Flush();
            byte[] responseBuffer = new byte[1024];
            int count = kngql.ytbpi(this.theStream, responseBuffer);
            string response = Encoding.UTF8.GetString(responseBuffer, 0, count);
            if (!response.StartsWith("HTTP/"))
            {
                throw new IOException("The proxy did not send back a valid HTTP response.");
            }
            // The status line is read at fixed positions. In HTTP/1.0 200 OK, the version fills
            // indices 0 to 7 and index 8 is a space. The code fills 9 to 11, and index 12 must be
            // a space before the reason text starting at 13, so at least 14 characters are needed.
            if (response.Length < 14 || response[8] != ' ' || response[12] != ' ')
            {
                throw new IOException("The proxy did not send back a valid HTTP response.");
            }
            int statusCode;
            try
            {
                statusCode = int.Parse(response.Substring(9, 3));
            }
            catch (Exception)
            {
                throw new IOException("The proxy did not send back a valid HTTP response.");
            }
            // int.Parse accepts a sign, so a field such as -12 parses and has to be rejected here.
            if (statusCode < 0 || statusCode > 999)
            {
                throw new IOException("The proxy did not send back a valid HTTP response.");
            }
            if (statusCode != 200)
            {
                // Any status other than 200, such as 407, raises HttpProxyException with the text
                // from index 13 onward.
                throw new HttpProxyException(response.Substring(13), statusCode);
            }
            // Reads repeat until ytbpi returns 0, so none of the proxy's reply is left in front of
            // the SSH stream.
            do
            {
                count = kngql.ytbpi(this.theStream, responseBuffer);
            }
            while (count != 0);
            return;
        }
        throw new IOException("Unsupported ProxyData");
    }

    /// <summary>
    /// Connects, runs the first key exchange on the calling thread, and only then starts the reader
    /// thread, at most once per TransportManager. tc is created before km because km is given this
    /// transport, and this transport's send methods write through tc.
    /// </summary>
    public void Initialize(kngta cwl, ServerHostKeyVerifier verifier, DHGexParameters dhgex, int timeout, RandomNumberGenerator rnd, HttpProxyData proxyData, av compwl)
    {
        this.KexComplete = false;
        this.ConnectionComplete = false;
        this.delayedS2CCompression = (this.delayedC2SCompression = false);
        DateTime now = DateTime.Now;
        this.EstablishConnection(proxyData, timeout);
        this.ConnectionComplete = true;
        this.conn.Component.m_Callbacks.ConnectionChanged();
        // The key exchange gets whatever time is left of the timeout. For example, with 10000 ms
        // and a 3000 ms connect, ReadTimeout becomes 7000; a timeout of 0 allows 22000 ms. The
        // earlier ReadTimeout is restored after km.niajw returns.
        int remaining = (timeout == 0) ? 22000 : (timeout - (int)DateTime.Now.Subtract(now).TotalMilliseconds);

        int readTimeout = this.theStream.ReadTimeout;
        this.theStream.ReadTimeout = remaining;
        kngql packetReader = new kngql(this.theStream, this.theStream);
        this.tc = new kngqr(this.theStream, this.theStream, rnd);

        this.km = new kngqm(this, packetReader, cwl, this.conn, verifier, rnd, compwl);
        this.km.niajw(cwl, dhgex, compwl);
        this.theStream.ReadTimeout = readTimeout;
        this.KexComplete = true;
        if (this.receiveThread == null)
        {
            this.receiveThread = new Thread(new ThreadStart(ReceiveThread));
            this.receiveThread.IsBackground = true;
            this.receiveThread.Name = "Ssh socket reader";
            this.receiveThread.Start();
        }
    }

    /// <summary>
    /// New entries go at the end, so when ranges overlap, the earlier registration gets the
    /// message.
    /// </summary>
    public void RegisterMessageHandler(kngqp mh, int low, int high)
    {
        TransportManager.HandlerEntry entry = new TransportManager.HandlerEntry();
        entry.mh = mh;
        entry.low = low;
        entry.high = high;
        ArrayList arrayList = this.messageHandlers;
        lock (arrayList.SyncRoot)
        {
            this.messageHandlers.Add(entry);
        }
    }

    /// <summary>
    /// Matches on the same handler instance with the same low and high, and removes only the first
    /// such entry.
    /// </summary>
    public void RemoveMessageHandler(kngqp mh, int low, int high)
    {
        ArrayList arrayList = this.messageHandlers;
        lock (arrayList.SyncRoot)
        {
            for (int i = 0; i < this.messageHandlers.Count; i++)
            {
                TransportManager.HandlerEntry entry = (TransportManager.HandlerEntry)this.messageHandlers[i];
                if ((object)entry.mh == (object)mh && entry.low == low && entry.high == high)
                {
                    this.messageHandlers.RemoveAt(i);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Sets flagKexOngoing before writing, so ordinary senders wait until KexFinished. The write
    /// goes straight to tc without kexSemaphore. A failed write closes the connection without a
    /// disconnect packet and rethrows.
    /// </summary>
    public void SendKexMessage(byte[] msg)
    {
        if (this.connectionClosed)
        {
            throw new IOException("Connection closed.", this.reasonClosedCause);
        }
        this.flagKexOngoing = true;
        try
        {
            this.tc.rario(msg);
        }
        catch (IOException ex)
        {
            this.Close(ex, false);
            throw;
        }
    }

    public void KexFinished()
    {
        this.flagKexOngoing = false;
        this.connectionChange.Set();
    }

    /// <summary>
    /// Makes the same km.niajw call that Initialize uses for the first exchange, on the caller's
    /// thread.
    /// </summary>
    public void ForceKeyExchange(kngta cwl, DHGexParameters dhgex, av compwl)
    {
        this.km.niajw(cwl, dhgex, compwl);
    }

    public void ChangeSendCipher(kngtp bc, kngtj mac)
    {
        this.tc.rarim(bc, mac);
    }

    public void ChangeReceiveCipher(kngtp bc, kngtj mac)
    {
        this.tc.rarin(bc, mac);
    }

    /// <summary>
    /// Queues the message and returns without waiting for it to be sent. More than 100 queued
    /// messages raises an IOException. A sender thread is started under the same lock that
    /// AsynchronousSendLoop uses to clear asynchronousThread, and newData is set after the lock is
    /// released.
    /// </summary>
    public void SendAsynchronousMessage(byte[] msg)
    {
        List<byte[]> obj = this.asynchronousQueue;
        lock (obj)
        {
            this.asynchronousQueue.Add(msg);
            if (this.asynchronousQueue.Count > 100)
            {
                throw new IOException("Error: the peer is not consuming our asynchronous replies.");
            }
            if (this.asynchronousThread == null)
            {
                this.asynchronousThread = new Thread(new ThreadStart(AsynchronousSendLoop));
                this.asynchronousThread.IsBackground = true;
                this.asynchronousThread.Start();
            }
        }
        this.newData.Set();
    }

    /// <summary>
    /// Packet logging, done when Component.pl is set, happens before any wait, and any exception
    /// from it is ignored.
    /// </summary>
    public void SendMessage(byte[] msg)
    {
        if (this.conn.Component.pl)
        {
            try
            {
                this.conn.Component.jp(new LogEventArgs(DataDirection.Out, Packet.Create(msg, msg.Length)));
            }
            catch
            {
            }
        }
        // Both conditions are checked again after each wake-up, because a wake-up passed on by
        // another sender, or left in the event, may arrive when key exchange has started again.
        for (; ; )
        {
            if (this.connectionClosed)
            {
                throw new IOException("Connection closed.", this.reasonClosedCause);
            }
            if (!this.flagKexOngoing)
            {
                break;
            }
            this.connectionChange.WaitOne();
            if (!this.flagKexOngoing || this.connectionClosed)
            {
                // Pass the wake-up on to any other sender still waiting.
                this.connectionChange.Set();
            }
        }
        object obj = this.kexSemaphore;
        lock (obj)
        {
            try
            {
                this.tc.rario(msg);
            }
            catch (IOException ex)
            {
                // A failed write closes the connection without a disconnect packet and rethrows,
                // so later sends see connectionClosed.
                this.Close(ex, false);
                throw;
            }
        }
    }

    /// <summary>
    /// Reads one packet per pass into a single 35000-byte buffer that is reused for every packet,
    /// so km and handlers must copy anything they keep. The first byte gives the message type.
    /// Types 1 to 4 are handled here, key-exchange types go to km, and the rest go to a registered
    /// handler. The loop never returns normally: a disconnect, an unimplemented notice, an
    /// unhandled type or any read exception ends it by throwing.
    /// </summary>
    private void ReceiveLoop()
    {
        byte[] buffer = new byte[35000];
        for (; ; )
        {
            // The buffer is filled with 255 before each read, so bytes past the new packet never
            // hold data from the previous one.
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = 255;
            }
            int length = this.tc.rarit(buffer, 0, buffer.Length);
            if (this.conn.Component.pl)
            {
                try
                {
                    this.conn.Component.jp(new LogEventArgs(DataDirection.In, Packet.Create(buffer, length)));
                }
                catch
                {
                }
            }
            int messageType = (int)(buffer[0] & byte.MaxValue);
            if (messageType == 2)
            {
                continue;
            }
            // A DEBUG message is parsed only when logging is on. Two leading fields are read past
            // with wxodl and wxodo before the text, and characters outside printable ASCII are
            // replaced.
            if (messageType == 4)
            {
                if (TransportManager.log.lbjds)
                {
                    kngsw reader = new kngsw(buffer, 0, length);
                    reader.wxodl();
                    reader.wxodo();
                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.Append(reader.wxodt(Encoding.UTF8));
                    for (int j = 0; j < stringBuilder.Length; j++)
                    {
                        char c = stringBuilder[j];
                        if (c < ' ' || c > '~')
                        {
                            stringBuilder[j] = '�';
                        }
                    }
                    TransportManager.log.cwrjx(50, "DEBUG Message from remote: '" + ((stringBuilder != null) ? stringBuilder.ToString() : null) + "'");
                    continue;
                }
                continue;
            }
            else
            {
                // Type 3 breaks out to the throw after the loop.
                if (messageType == 3)
                {
                    break;
                }
                if (messageType == 1)
                {
                    kngsw reader2 = new kngsw(buffer, 0, length);
                    reader2.wxodl();
                    uint reasonCode = reader2.wxodp();
                    StringBuilder stringBuilder2 = new StringBuilder();
                    stringBuilder2.Append(reader2.wxodt(Encoding.UTF8));
                    // Text longer than 255 characters is cut to 255, with the last three set to
                    // dots, so a 300-character reason keeps 252 characters followed by three dots.
                    if (stringBuilder2.Length > 255)
                    {
                        stringBuilder2.Length = 255;
                        stringBuilder2[254] = '.';
                        stringBuilder2[253] = '.';
                        stringBuilder2[252] = '.';
                    }
                    for (int k = 0; k < stringBuilder2.Length; k++)
                    {
                        char c2 = stringBuilder2[k];
                        if (c2 < ' ' || c2 > '~')
                        {
                            stringBuilder2[k] = '�';
                        }
                    }
                    throw new IOException(string.Concat(new object[]
                    {
                        "Peer sent DISCONNECT message (reason code ",
                        reasonCode.ToString(),
                        "): ",
                        (stringBuilder2 != null) ? stringBuilder2.ToString() : null
                    }));
                }
                else
                {
                    // Types 20, 21 and 30 to 49 go to km under kexSemaphore, so no ordinary write
                    // interleaves with their handling.
                    if (messageType == 20 || messageType == 21 || (messageType >= 30 && messageType <= 49))
                    {
                        object obj = this.kexSemaphore;
                        lock (obj)
                        {
                            if (messageType == 21)
                            {
                                if (this.km.kxs.ubovg.comp_algo_client_to_server == "zlib")
                                {
                                    this.tc.fpbxs = true;
                                }
                                if (this.km.kxs.ubovg.comp_algo_server_to_client == "zlib")
                                {
                                    this.tc.fpbxt = true;
                                }
                                if (this.km.kxs.ubovg.comp_algo_client_to_server == "none")
                                {
                                    this.delayedC2SCompression = false;
                                    this.tc.fpbxs = false;
                                }
                                if (this.km.kxs.ubovg.comp_algo_server_to_client == "none")
                                {
                                    this.delayedS2CCompression = false;
                                    this.tc.fpbxt = false;
                                }
                                if (this.km.kxs.ubovg.comp_algo_client_to_server == "zlib@openssh.com")
                                {
                                    if (this.conn.AuthenticationComplete)
                                    {
                                        this.tc.fpbxs = true;
                                    }
                                    this.delayedC2SCompression = true;
                                }
                                if (this.km.kxs.ubovg.comp_algo_server_to_client == "zlib@openssh.com")
                                {
                                    if (this.conn.AuthenticationComplete)
                                    {
                                        this.tc.fpbxt = true;
                                    }
                                    this.delayedS2CCompression = true;
                                }
                            }
                            this.km.niaka(buffer, length);
                            continue;
                        }
                    }

                    kngqp handler = null;
                    // Type 52, SSH user-authentication success, switches on any delayed
                    // compression, and the packet is still passed to its handler.
                    if (messageType == 52)
                    {
                        if (this.delayedC2SCompression)
                        {
                            this.tc.fpbxs = true;
                        }
                        if (this.delayedS2CCompression)
                        {
                            this.tc.fpbxt = true;
                        }
                    }
                    // The first entry whose inclusive range holds the type wins; if none matches,
                    // the loop ends with an IOException.
                    for (int l = 0; l < this.messageHandlers.Count; l++)
                    {
                        TransportManager.HandlerEntry entry = (TransportManager.HandlerEntry)this.messageHandlers[l];
                        if (entry.low <= messageType && messageType <= entry.high)
                        {
                            handler = entry.mh;
                            break;
                        }
                    }
                    if (handler == null)
                    {
                        throw new IOException("Unexpected SSH message (type " + messageType.ToString() + ")");
                    }
                    handler.udmnd(buffer, length);
                }
            }
        }
        throw new IOException("Peer sent UNIMPLEMENTED message, that should not happen.");
    }
}
