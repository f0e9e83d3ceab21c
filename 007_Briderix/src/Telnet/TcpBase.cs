using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Briderix.Telnet {
    /// <summary>
    /// Encapsulates the implementation of a TCP socket.
    /// </summary>
    public class TcpBase : SocketBase {

        #region Events
        private EventHandler<DataEventArgs> _Data;
        /// <summary>
        /// Raised when <see cref="TcpBase.Marshal(Data,string,object)"/> is used.
        /// </summary>
        [Description("Raised when Marshal(Data, string, object) is used.")]
        [Category("Marshaled Data")]
        public event EventHandler<DataEventArgs> Data {
            add {
                // Lock-free add: Delegate.Combine builds a new invocation list, and
                // CompareExchange installs it only if no other thread changed the field in
                // between. Otherwise the loop retries with the latest value.
                EventHandler<DataEventArgs> oldHandler, newHandler, handler;
                handler = _Data;
                do {
                    oldHandler = handler;
                    newHandler = (EventHandler<DataEventArgs>)Delegate.Combine(handler, value);
                } while ((handler = Interlocked.CompareExchange(ref _Data, newHandler, oldHandler)) != oldHandler);
            }
            remove {
                // Lock-free remove, using the same compare-and-retry rule as add. Removing a
                // handler that was never added leaves the list unchanged.
                EventHandler<DataEventArgs> oldHandler, newHandler, handler;
                handler = _Data;
                do {
                    oldHandler = handler;
                    newHandler = (EventHandler<DataEventArgs>)Delegate.Remove(handler, value);
                } while ((handler = Interlocked.CompareExchange(ref _Data, newHandler, oldHandler)) != oldHandler);
            }
        }
        /// <summary>
        /// Raises the <see cref="TcpBase.Data"/> event.
        /// </summary>
        /// <param name="e">A <see cref="DataEventArgs"/> that contains the event data.</param>
        protected virtual void OnData(DataEventArgs e) {
            // Data is the only event raised with the final argument true. Log and StateChanged
            // pass false.
            RaiseMarshaled(_Data, e, true);
        }

        private EventHandler _StateChanged;
        /// <summary>
        /// Raised when the value of the <see cref="TcpBase.State"/> property changes.
        /// </summary>
        [Description("Raised when the value of the State property changes.")]
        [Category("Property Changed")]
        public event EventHandler StateChanged {
            add {
                EventHandler oldHandler, newHandler, handler;
                handler = _StateChanged;
                do {
                    oldHandler = handler;
                    newHandler = (EventHandler)Delegate.Combine(handler, value);
                } while ((handler = Interlocked.CompareExchange(ref _StateChanged, newHandler, oldHandler)) != oldHandler);
            }
            remove {
                EventHandler oldHandler, newHandler, handler;
                handler = _StateChanged;
                do {
                    oldHandler = handler;
                    newHandler = (EventHandler)Delegate.Remove(handler, value);
                } while ((handler = Interlocked.CompareExchange(ref _StateChanged, newHandler, oldHandler)) != oldHandler);
            }
        }
        /// <summary>
        /// Raises the <see cref="TcpBase.StateChanged"/> event.
        /// </summary>
        /// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnStateChanged(EventArgs e) {
            RaiseMarshaled(_StateChanged, e, false);
        }

        private EventHandler<DataEventArgs> _Log;
        /// <summary>
        /// Raised when data is read or written.
        /// </summary>
        [Description("Raised when data is read or written.")]
        [Category("Marshaled Data")]
        public event EventHandler<DataEventArgs> Log {
            add {
                EventHandler<DataEventArgs> oldHandler, newHandler, handler;
                handler = _Log;
                do {
                    oldHandler = handler;
                    newHandler = (EventHandler<DataEventArgs>)Delegate.Combine(handler, value);
                } while ((handler = Interlocked.CompareExchange(ref _Log, newHandler, oldHandler)) != oldHandler);
            }
            remove {
                EventHandler<DataEventArgs> oldHandler, newHandler, handler;
                handler = _Log;
                do {
                    oldHandler = handler;
                    newHandler = (EventHandler<DataEventArgs>)Delegate.Remove(handler, value);
                } while ((handler = Interlocked.CompareExchange(ref _Log, newHandler, oldHandler)) != oldHandler);
            }
        }
        /// <summary>
        /// Raises the <see cref="TcpBase.Log"/> event.
        /// </summary>
        /// <param name="e">A <see cref="DataEventArgs"/> that contains the event data.</param>
        protected virtual void OnLog(DataEventArgs e) {
            // The bytes are copied so that handlers receive a snapshot. The caller's buffer may be
            // reused by the next read before a marshaled handler runs. Empty data is never logged.
            if (_Log != null) {
                int count = e.Data.Count;
                if (count > 0) {
                    byte[] buffer = new byte[e.Data.Count];
                    Array.Copy(e.Data.Buffer, e.Data.Offset, buffer, 0, e.Data.Count);
                    RaiseMarshaled(
                        _Log,
                        new DataEventArgs(new Data(
                            buffer,
                            0,
                            e.Data.Count,
                            e.Data.Encoding,
                            e.Data.Delimiter,
                            e.Data.Direction
                        ), null, null),
                        false
                    );
                }
            }
        }
        #endregion

        #region Properties
        #region State
        /// <summary>
        /// Gets a value that indicates the state of the TCP connection.
        /// </summary>
        /// <value>A <see cref="ConnectionState"/> that represents the state of the TCP connection. The default value is <see cref="ConnectionState.Closed"/>.</value>
        [Browsable(false)]
        public ConnectionState State {
            get {
                // State is derived from the streams rather than stored. An authenticated SslStream
                // wins over a plain NetworkStream, and once Close clears the streams the state
                // reads Closed.
                return SslStream != null && SslStream.IsAuthenticated
                    ? ConnectionState.ConnectedAndSecure
                    : (NetworkStream != null ? ConnectionState.Connected : ConnectionState.Closed);
            }
        }
        #endregion

        #region SslStream
        /// <summary>
        /// Gets sslStream.
        /// </summary>
        [Browsable(false)]
        public SslStream SslStream { get; private set; }
        
        /// <summary>
        /// Authenticates data tcp session on client-side with SSL.
        /// </summary>
        /// <param name="security">An instance of <see cref="ClientSecurity"/> class.</param>
        [SecuritySafeCritical]
        [Obsolete("Use AuthenticateAsClient(TcpSession) instead.")]
        public void AuthenticateAsClient(ClientSecurity security) {
            // The SslStream is layered over the raw socket stream and told to leave it open.
            // ShutdownSsl can then drop TLS and keep talking over the same connection.
            SslStream = new SslStream(
                sockStream,
                true,
                security.ValidationCallback,
                security.SelectionCallback
            );
            SslStream.AuthenticateAsClient(
                security.TargetHost,
                security.Certificates,
                security.Protocols,
                security.CheckCertificateRevocation
            );
            // Reads and writes go through stream, so redirecting its inner stream is what switches
            // all traffic to TLS. This happens only after the handshake succeeds.
            stream.innerStream = SslStream;
            NotifyStateChanged( State );
        }
        /// <summary>
        /// Authenticates data tcp session on client-side with SSL.
        /// </summary>
        /// <param name="session">An instance of <see cref="TcpSession"/> class.</param>
        [SecuritySafeCritical]
        public void AuthenticateAsClient(TcpSession session) {
            SslStream = new SslStream(
                sockStream,
                true,
                session.Security.ValidationCallback,
                session.Security.SelectionCallback
            );
            // When no target host is configured, the host is taken from the destination endpoint.
            // With a proxy, that is the endpoint named in the proxy handshake, not the proxy.
            string targetHost = string.IsNullOrEmpty(session.Security.TargetHost)
                ? session.RemoteEndPoint.HostNameOrAddress
                : session.Security.TargetHost;
            // SslStream needs a host name for certificate name matching and session caching, so an
            // empty host is rejected before the handshake.
            if (string.IsNullOrEmpty(targetHost))
                throw new ArgumentNullException("Session.Security.TargetHost", "SslStream.AuthenticateAsClient() requires a targetHost be specified for certificate name matching and  SSL session caching.");
            SslStream.AuthenticateAsClient(
                targetHost,
                session.Security.Certificates,
                session.Security.Protocols,
                session.Security.CheckCertificateRevocation
            );
            stream.innerStream = SslStream;
            NotifyStateChanged( State );
        }
        /// <summary>
        /// Shuts down the SSL layer and continues communication over the unencrypted stream.
        /// </summary>
        public void ShutdownSsl() {
            // Flush before Close so that pending TLS output is sent. Then point traffic back at
            // the raw socket stream, which stays open because of leaveInnerStreamOpen.
            SslStream.Flush();
            SslStream.Close();
            SslStream = null;
            stream.innerStream = sockStream;
            NotifyStateChanged( State );
        }
        #endregion

        #region ConnectTime
        private DateTime _ConnectTime;
        /// <summary>
        /// Gets the time connection has been made.
        /// </summary>
        /// <value>A <see cref="DateTime"/> that indicates the time connection has been made. The default value is <see cref="DateTime.MinValue"/>.</value>
        [Browsable(false)]
        public DateTime ConnectTime {
            get { return _ConnectTime; }
            private set { _ConnectTime = value; }
        }
        #endregion
        #region CloseTime
        private DateTime _CloseTime;
        /// <summary>
        /// Gets the time connection has been closed.
        /// </summary>
        /// <value>A <see cref="DateTime"/> that represents the time connection has been closed. The default value is <see cref="DateTime.MinValue"/>.</value>
        [Browsable(false)]
        public DateTime CloseTime {
            get { return _CloseTime; }
            private set { _CloseTime = value; }
        }
        #endregion
        #region NetworkStream
        private NetworkStream _NetworkStream;
        /// <summary>
        /// Gets the <see cref="NetworkStream"/> used for reading and writing data with this session.
        /// </summary>
        /// <remarks>
        /// <para>This <see cref="NetworkStream"/> is based from <see cref="TcpBase.Socket"/> and not <see cref="TcpBase.SslStream"/>.</para>
        /// <para>You should use <see cref="TcpBase.GetStream()"/> to be able to read/write with your SSL connection.</para>
        /// </remarks>
        [Browsable(false)]
        public NetworkStream NetworkStream {
            get { return _NetworkStream; }
            private set { _NetworkStream = value; }
        }
        #endregion
        #region RemoteEndPoint
        private System.Net.IPEndPoint _RemoteEndPoint;
        /// <summary>
        /// Gets the client's <see cref="System.Net.IPEndPoint"/>.
        /// </summary>
        [Browsable(false)]
        public System.Net.IPEndPoint RemoteEndPoint {
            get { return _RemoteEndPoint; }
            private set { _RemoteEndPoint = value; }
        }
        #endregion

        private TcpSocketOption _SocketOption;
        /// <summary>
        /// Gets or sets a <see cref="TcpSocketOption"/> instance to exert fine control
        /// over socket operation.
        /// </summary>
        [Description("Exerts fine control over socket operation.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public TcpSocketOption SocketOption {
            get { return _SocketOption; }
            set { _SocketOption = value; }
        }
        #endregion

        #region Construction
        /// <summary>
        /// Initializes a new instance of <see cref="TcpBase"/>.
        /// </summary>
        internal TcpBase() {
            // Every instance gets a socket option object bound to itself, and later code casts it
            // to TcpSocketOption.
            SocketOption = new TcpSocketOption(this);
        }
        /// <summary>
        /// Initializes a new instance of <see cref="TcpBase"/> with a <see cref="Socket"/>.
        /// </summary>
        /// <param name="s">A <see cref="Socket"/> to use.</param>
        internal TcpBase(Socket s)
            : this() {
                // This wraps an already-connected socket, so the streams are built immediately. No
                // session is passed, so no proxy handshake runs.
                Socket = s;
                InitializeStreams(null);
        }
        internal void NotifyStateChanged(ConnectionState state) {
            OnStateChanged(new EventArgs());
        }
        #endregion

        #region Methods
        #region Marshal
        /// <summary>
        /// Marshals an arbitrary <see cref="Data"/> using the <see cref="TcpBase.Data"/> event.
        /// </summary>
        /// <param name="data">The marshaled <see cref="Data"/>.</param>
        /// <param name="message">A <see cref="String"/> that contains optional informational message.</param>
        /// <param name="state">An optional application-defined state object to pass to the callback(s).</param>
        public void Marshal(Data data, string message, object state) {
            OnData(new DataEventArgs(data, message, state));
        }
        #endregion

        #region Connect
        /// <summary>
        /// Establishes a connection to a remote host.
        /// </summary>
        public void Connect(TcpSession session) {
            Connect(session, null, null);
        }
        /// <summary>
        /// Establishes a connection to a remote host asynchronously.
        /// </summary>
        public void ConnectAsync(TcpSession session, TcpAsyncCallback callback, object state) {
            if (callback == null) throw new ArgumentNullException( "callback" );
            Connect(session, callback, state);
        }

        private bool _BlockingConnect;
        private bool connectTimeout;
        private Timer socketTimeoutObject;
        [SecuritySafeCritical]
        private void Connect(TcpSession session, TcpAsyncCallback callback, object state) {
            // A null callback selects the blocking path. ConnectAsync rejects a null callback, so
            // only Connect(session) blocks.
            bool blocking = callback == null;
            // The flag guards against overlapping connects on one instance. It is cleared on
            // failure here, in Connect_Callback, or by the timeout.
            if (_BlockingConnect)
                throw new InvalidOperationException("A connect is currently pending on this Socket. Create a new Socket if parallel tasks are desired.");
            _BlockingConnect = true;

            try {
                // With a proxy, the TCP connection goes to the proxy. The real destination is used
                // later in the proxy handshake.
                IPEndPoint remoteEndPoint = session.Proxy.Type == ProxyType.None
                    ? session.RemoteEndPoint
                    : session.Proxy.RemoteEndPoint;

                if (session.LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6) {
                    Socket = new Socket( AddressFamily.InterNetworkV6,
                        SocketType.Stream,
                        ProtocolType.Tcp );
                    // Turns off IPv6-only so the IPv6 socket can also reach IPv4-mapped addresses.
                    // Platforms without that option throw, which is ignored.
                    try {
                        Socket.SetSocketOption(
                            SocketOptionLevel.IPv6,
                            SocketOptionName.IPv6Only,
                            false );
                    } catch { }
                } else {
                    Socket = new Socket( remoteEndPoint.AddressFamily,
                        SocketType.Stream,
                        ProtocolType.Tcp );
                    if (remoteEndPoint.AddressFamily == AddressFamily.InterNetworkV6) {
                        // The local endpoint is replaced with an IPv6 one so that it matches the
                        // socket family. The session object is changed as a side effect.
                        session.LocalEndPoint = new IPEndPoint(AddressFamily.InterNetworkV6);
                        try {
                            Socket.SetSocketOption(
                                SocketOptionLevel.IPv6,
                                SocketOptionName.IPv6Only,
                                false );
                        } catch { }
                    }
                }
                ((TcpSocketOption)SocketOption).LocalEndPoint = session.LocalEndPoint;
                SocketOption.SetOptions();

                // The timer is created only for async connects. Blocking connects rely on WaitOne
                // with the same timeout instead.
                if ( session.ConnectTimeout > 0 &&
                     !blocking ) {
                        socketTimeoutObject = new Timer( Timeout_Callback, null, session.ConnectTimeout, session.ConnectTimeout );
                }

                IAsyncResult connectAsyncResult = Socket.BeginConnect(
                    remoteEndPoint,
                    callback == null ? null : new AsyncCallback(Connect_Callback),
                    new object[] { session, callback, state }
                );
                if (blocking) {
                    // WaitOne returns false when the connect does not finish within the timeout.
                    // The pending socket is then aborted and a timeout is reported. A zero
                    // timeout waits without limit, as on the async path.
                    if ( !connectAsyncResult.AsyncWaitHandle.WaitOne( session.ConnectTimeout > 0 ? session.ConnectTimeout : Timeout.Infinite ) ) {
                        Abort();
                        throw new SocketException( (int)SocketError.TimedOut );
                    }
                    Connect_Callback( connectAsyncResult );
                } else if (connectAsyncResult.CompletedSynchronously) {
                    Connect_Callback( connectAsyncResult );
                }
            } catch {
                _BlockingConnect = false;
                throw;
            }
        }
        #region Connect_Callback
        private void Connect_Callback(IAsyncResult ar) {
            // Clears the pending-connect guard first, so that a new Connect is allowed even if the
            // completion below throws.
            _BlockingConnect = false;
            if ( socketTimeoutObject != null ) {
                // Socket.EndConnect should return, so need to cancel connect timeout
                Timer timer = socketTimeoutObject;
                if ( timer != null ) {
                    socketTimeoutObject = null;
                    timer.Dispose();
                }
            }
            // AsyncState holds session, callback and caller state, in the order built in Connect.
            TcpSession session = ((object[])ar.AsyncState)[0] as TcpSession;
            TcpAsyncCallback callback = ((object[])ar.AsyncState)[1] as TcpAsyncCallback;
            try {
                if ( ar.IsCompleted &&
                     Socket != null ) {
                            Socket.EndConnect( ar );
                            InitializeStreams( session );
                            if ( callback != null )
                                callback( this, null, null, ((object[])ar.AsyncState)[2] );
                } else if ( connectTimeout ) {
                    connectTimeout = false;
                    if ( callback != null )
                        callback( this, null, new SocketException( (int)SocketError.TimedOut ), ((object[])ar.AsyncState)[2] );
                }
            } catch ( Exception ex ) {
                // Any failure in EndConnect, stream setup or the proxy handshake tears the socket
                // down. The error goes to the callback, or is rethrown on the blocking path.
                Abort();
                if ( callback != null )
                    callback( this, null, ex, ((object[])ar.AsyncState)[2] );
                else
                    throw;
            }
        }
        private void Timeout_Callback( object cancel ) {
            Socket s = Socket;
            // Does nothing if the connection already succeeded or the socket is gone. The timer
            // fires periodically, so later ticks hit this early return.
            if ( s == null || s.Connected ) {
                return;
            }
            try {
                _BlockingConnect = false;
                // The flag is set before Abort, so that the failed EndConnect that follows is
                // reported as a timeout.
                connectTimeout = true;
                Abort();
            } catch { }
        }
        #endregion
        internal void InitializeStreams(TcpSession session) {
            DateTime dt = DateTime.Now;
            ConnectTime = dt;

            System.Net.IPEndPoint iep = Socket.RemoteEndPoint as System.Net.IPEndPoint;
            RemoteEndPoint = iep;
            // Builds the stream chain NetworkStream, then AsyncStream, then TcpDataStream. TLS is
            // later inserted by swapping stream's inner stream, and Close clears all three.
            NetworkStream = new NetworkStream( Socket );
            sockStream = new AsyncStream(NetworkStream);
            TcpSocketOption so = (TcpSocketOption)SocketOption;
            // Writes the receive timeout back to itself so that the configured value is applied to
            // the new connection.
            int soRcv = so.ReceiveTimeout;
            try {
                so.ReceiveTimeout = soRcv;
            } catch {
                throw;
            }
            stream = new TcpDataStream( this, sockStream );

            if ( session != null &&
                 session.Proxy.Type != ProxyType.None ) {
                ProxyHandshake aux = null;
                switch ( session.Proxy.Type ) {
                    case ProxyType.Http:
                        aux = new HttpHandshake( session.Proxy );
                        break;
                    case ProxyType.Socks4:
                        aux = new Socks4Handshake( session.Proxy );
                        break;
                    case ProxyType.Socks5:
                        aux = new Socks5Handshake( session.Proxy );
                        break;
                }
                // The proxy negotiation runs over the new stream and names the real destination.
                // If the type is not one of the three handled, aux stays null and this line
                // throws.
                aux.Authenticate( GetStream(), session.RemoteEndPoint, Encoding );
            }

            // StateChanged is raised only after any proxy handshake, so handlers never see
            // Connected before the tunnel is ready.
            NotifyStateChanged( State );
        }
        #endregion

        #region Close
        /// <overloads>Closes this <see cref="TcpBase"/> instance, optionally disposing the managed state.</overloads>
        /// <summary>
        /// Closes this <see cref="TcpBase"/> instance.
        /// </summary>
        public virtual void Close() {
            Close( false );
        }
        /// <summary>
        /// Closes this <see cref="TcpBase"/> instance and forcefully terminates any underlying connections.
        /// </summary>
        public void Abort() {
            Close( true );
        }
        private void Close(bool abort) {
            // Serialises Close against itself. The Socket null check below makes a second call a
            // no-op.
            object _sync = SyncRoot;
            bool taken = false;
            try {
                Monitor.Enter( _sync, ref taken );
                Socket tmpSocket = Socket;
                if ( tmpSocket != null ) {
                    CloseTime = DateTime.Now;
                    if ( SslStream != null ) {
                        // TLS is shut down while the socket is still open, so its flush can still
                        // be sent.
                        ShutdownSsl();
                    }
                    // Socket is cleared before shutdown so that concurrent code which checks
                    // Socket sees the connection as closed.
                    Socket = null;
                    try {
                        tmpSocket.Shutdown( SocketShutdown.Both );
                    } catch ( Exception ) {
                        // ignore: some kind of exception telling the Socket it's already been shutdown by the server
                    }
                    try {
                        if ( abort ) {
                            // Linger on with a zero timeout makes Close reset the connection at
                            // once and discard unsent data. This is what makes the close an abort.
                            LingerOption lo = new LingerOption( true, 0 );
                            tmpSocket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Linger, lo );
                            tmpSocket.Close();
                        } else {
                            // Linger off lets Close return at once while the system sends queued
                            // data in the background, giving a graceful close.
                            LingerOption lo = new LingerOption( false, 0 );
                            tmpSocket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Linger, lo );
                            tmpSocket.Close();
                        }
                    } catch {
                        // ignore: we lingered, so approximate that we tried
                    } finally {
                        // The streams are cleared even if closing fails, so State reads Closed
                        // before StateChanged is raised.
                        NetworkStream = null;
                        sockStream = null;
                        stream = null;
                        NotifyStateChanged( State );
                    }
                }
                // else we're already closed
            } finally {
                if ( taken ) {
                    Monitor.Exit( _sync );
                }
            }
        }
        #endregion

        #region GetStream
        private AsyncStream sockStream;
        private TcpDataStream stream;
        /// <summary>
        /// Gets the <see cref="Stream"/> for this TCP data session.
        /// </summary>
        /// <returns>
        /// Returns the <see cref="Stream"/> for this TCP data session.
        /// </returns>
        public virtual Stream GetStream() {
            return stream;
        }
        /// <summary>
        /// Returns 0 once the stream has been cleared by Close. Callers treat that as end of
        /// stream.
        /// </summary>
        private int Streamx_Read(byte[] buffer, int offset, int count) { Stream s = GetStream();
            return s == null ? 0 : s.Read(buffer, offset, count); }
        #endregion

        #region Read
        /// <overloads>
        /// <para>Reads from this <see cref="TcpBase"/> instance <see cref="GetStream()"/> <see cref="Stream"/>
        /// and returns requested data.</para>
        /// <para><see cref="ReadAsync(byte[],int,int,TcpAsyncCallback,object)"/> methods exist as a complement to <see cref="ReadTaskAsync(byte[],int,int)"/>
        /// method for the <see cref="TcpBase"/> class.</para>
        /// </overloads>
        /// <summary>
        /// Reads a block of up to a specified number of bytes from this <see cref="TcpBase"/> instance
        /// and puts the data into an array.
        /// </summary>
        public Data Read(byte[] buffer, int offset, int count) {
            // The shown code overwrites count with the bytes actually read. A return of 0 means
            // end of stream or a closed instance, and yields null instead of an empty Data.
            int num = Streamx_Read(buffer, offset, count);
            count = num;
            if ( count > 0 ) {
                Data data = new Data( buffer, offset, count, Encoding );
                OnLog( new DataEventArgs( data, null, null ) );
                return data;
            }
            return null;
        }
        /// <summary>
        /// Reads a block of up to 'buffer' bytes from this <see cref="TcpBase"/> instance and puts the data into 'buffer'.
        /// Method will block until data is read or the socket is closed or disposed.
        /// </summary>
        /// <param name="buffer">An array of type <see cref="Byte"/>.</param>
        /// <returns>The <see cref="Data"/> read, or null if no data was read.</returns>
        public Data Read(byte[] buffer) {
            return Read( buffer, 0, buffer.Length);
        }
        /// <summary>
        /// Reads from this <see cref="TcpBase"/> instance to the specified delimiter.
        /// </summary>
        /// <param name="delimiter">Delimiter to stop reading.</param>
        /// <returns>If successful, the data read up to and including <paramref name="delimiter"/> is returned; otherwise an exception is thrown.</returns>
        public Data ReadToDelimiter(string delimiter) {
            return ReadToDelimiter( Encoding.GetBytes( delimiter ) );
        }
        /// <summary>
        /// Reads from this <see cref="TcpBase"/> instance to the specified delimiter.
        /// </summary>
        /// <param name="delimiter">Delimiter to stop reading.</param>
        /// <returns>If successful, the data read up to and including <paramref name="delimiter"/> is returned; otherwise an exception is thrown.</returns>
        public Data ReadToDelimiter(byte[] delimiter) {
            List<byte[]> delimiters = new List<byte[]>();
            delimiters.Add(delimiter);
            return ReadToDelimiter( delimiters );
        }
        /// <summary>
        /// Reads from this <see cref="TcpBase"/> instance to the specified delimiter.
        /// </summary>
        /// <param name="delimiters">An array of <see cref="String"/> that contains one or many delimiters to stop reading.</param>
        /// <returns>If successful, the data read up to and including the first found delimiter in <paramref name="delimiters"/> is returned; otherwise an exception is thrown.</returns>
        public Data ReadToDelimiter(string[] delimiters) {
            List<byte[]> buffers = new List<byte[]>();
            foreach (string s in delimiters)
                buffers.Add( Encoding.GetBytes(s) );
            return ReadToDelimiter( buffers );
        }
        /// <summary>
        /// Reads from this <see cref="TcpBase"/> instance to the specified delimiter.
        /// </summary>
        /// <param name="delimiters">An array of <see cref="Byte"/>'s that contains one or many delimiters to stop reading.</param>
        /// <returns>If successful, the data read up to and including the first found delimiter in <paramref name="delimiters"/> is returned; otherwise an exception is thrown.</returns>
        public Data ReadToDelimiter(List<byte[]> delimiters) {
            using (MemoryStream ms = new MemoryStream()) {
                try {
                    // Reads one byte at a time so that no bytes past the delimiter are consumed
                    // from the stream. The cost is one stream call per byte.
                    byte[] buffer = new byte[1];

                    int num = Streamx_Read( buffer, 0, buffer.Length );
                    while ( num > 0 ) {
                        ms.Write( buffer, 0, 1 );
                        // GetBuffer exposes the MemoryStream's internal array without copying.
                        // Only the first Length bytes are valid.
                        byte[] data = ms.GetBuffer();
                        foreach (byte[] seq in delimiters) {
                            // Each delimiter is compared against the tail of the accumulated
                            // bytes. For example, with 10 bytes read and the 2-byte delimiter CR
                            // LF, bytes 8 and 9 are compared. The first delimiter in list order
                            // that matches ends the read.
                            if ( ms.Length >= seq.Length ) {
                                long j = ms.Length - seq.Length;
                                for ( int k = 0; k < seq.Length; k++ ) {
                                    if ( data[j + k] != seq[k] ) {
                                        break;
                                    } else if ( k == seq.Length - 1 ) {
                                        Data d = new Data( ms.ToArray(), 0, (int)ms.Length, Encoding, seq, DataDirection.In );
                                        OnLog( new DataEventArgs( d, null, null ) );
                                        return d;
                                    }
                                }
                            }
                        }
                        num = Streamx_Read( buffer, 0, buffer.Length );
                    }
                    // Reaching end of stream without a delimiter raises an exception carrying all
                    // bytes read so far. The catch below wraps this exception again.
                    throw new DataException(
                        new Data(ms.ToArray(), 0, (int)ms.Length, Encoding, null, DataDirection.In),
                        strings.ReadToDelimiterSocketClosed,
                        null
                    );
                } catch (Exception ex) {
                    // Every failure, including the socket-closed exception above, is rewrapped so
                    // that the partial data travels with the exception.
                    throw new DataException(
                        new Data(ms.ToArray(), 0, (int)ms.Length, Encoding, null, DataDirection.In),
                        strings.ReadToDelimiterInnerException,
                        ex
                    );
                }
            }
        }
        private bool IsSslSreamStreamingBufferInit {
            get {

                int streamSizeIn = 0;
                // Reads private fields of SslStream by name to learn whether it already holds
                // decrypted or buffered bytes that a socket receive would never report. The field
                // names differ between framework builds, so each lookup is tried and a null result
                // falls through to the next.
                FieldInfo fi = SslStream.GetType().GetField("_decryptedBytesCount", BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null) {
                    streamSizeIn = (int)fi.GetValue(SslStream);
                    FieldInfo fi2 = SslStream.GetType().GetField("_internalBufferCount", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fi2 != null && streamSizeIn == 0) {
                        streamSizeIn = (int)fi2.GetValue(SslStream);
                    }
                } else {
                    // This path is used when the newer field names are absent. The state object
                    // and its SecureStream are reached through non-public members, and the first
                    // field name is tried in two capitalisations.
                    FieldInfo fiState = typeof(SslStream).GetField("_SslState", BindingFlags.NonPublic | BindingFlags.Instance);
                    if(fiState == null)
                        fiState = typeof(SslStream).GetField("_sslState", BindingFlags.NonPublic | BindingFlags.Instance);
                    if(fiState != null) {
                        var state = fiState.GetValue(SslStream);
                        var secureStream = state.GetType().GetProperty("SecureStream", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(state, null);
                        streamSizeIn = (int)(secureStream.GetType().GetProperty("InternalBufferCount", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(secureStream, null));
                    }
                }

                // Any nonzero count means a Read can be served from SslStream's buffer without
                // waiting on the socket.
                return streamSizeIn != 0;
            }
        }
        #region ReadAsync
        private byte[] sslIdleBuffer;
        /// <summary>
        /// Begins to asynchronously receive bytes from this <see cref="TcpBase"/> instance
        /// and puts the data into an array.
        /// </summary>
        public void ReadAsync(byte[] buffer, int offset, int count, TcpAsyncCallback callback, object state) {
            Socket s = Socket;
            if (s == null)
                throw new SocketException((int)SocketError.NotConnected);
            SocketAsyncEventArgs saea = new SocketAsyncEventArgs();
            saea.AcceptSocket = Socket;
            saea.Completed += new EventHandler<SocketAsyncEventArgs>(saea_Completed);
            saea.UserToken = new object[] { callback, state, buffer, offset, count };

            if(SslStream == null) {
                saea.SetBuffer(buffer, offset, count);
                if (!saea.AcceptSocket.ReceiveAsync(saea)) saea_Completed(this, saea);
            } else {
                // When the async stream or SslStream already holds pending data, the read
                // completes synchronously on this thread. A socket receive here could wait for
                // bytes that have already arrived and been buffered.
                if(sockStream != null && sockStream.AsyncDataAvailable || IsSslSreamStreamingBufferInit) {
                    Data data = Read(buffer, offset, count);
                    OnLog( new DataEventArgs( data, null, null ) );
                    callback( this, data, null, state );
                } else {
                    // While TLS is active, raw socket bytes cannot go into the caller's buffer
                    // because they are still encrypted. They land in this scratch buffer, are
                    // queued into sockStream, and are then decrypted by Read through the stream
                    // chain. The buffer is allocated once and reused by every later SSL read.
                    if(sslIdleBuffer == null)
                        sslIdleBuffer = new byte[16416];

                    saea.SetBuffer(sslIdleBuffer, 0, sslIdleBuffer.Length);
                    if(!saea.AcceptSocket.ReceiveAsync(saea)) saea_Completed(this, saea);
                }
            }
        }
        private void saea_Completed( object sender, SocketAsyncEventArgs e ) {
            TcpAsyncCallback callback = ((object[])e.UserToken)[0] as TcpAsyncCallback;
            object state = ((object[])e.UserToken)[1];
            byte[] buffer = ((object[])e.UserToken)[2] as byte[];
            int offset = (int)((object[])e.UserToken)[3];
            int count = (int)((object[])e.UserToken)[4];
            try {
                if ( Socket != null ) {
                    if ( e.SocketError == SocketError.Success ) {
                        // Received bytes are queued into the underlying async stream, and Read
                        // then pulls them through the TLS layer if one is present. The Data
                        // returned may therefore hold fewer bytes than were received, or none if
                        // only part of a TLS record arrived.
                        sockStream.Queue( e.Buffer, e.Offset, e.BytesTransferred );
                        Data data = Read( buffer, offset, count );
                        callback( this, data, null, state );
                    } else {
                        Close();
                        // OperationAborted follows from this instance closing the socket itself,
                        // so the callback is not raised for it. Any other error closes the
                        // connection and is reported.
                        if ( e.SocketError  != SocketError.OperationAborted )
                            callback( this, null, new SocketException( (int)e.SocketError ), state );
                    }
                }
            } catch ( Exception ex ) {
                callback( this, null, ex, state );
            } finally {
                // A task whose read ended with the connection got no callback, so it is cancelled.
                ( state as TaskCompletionSource<Data> )?.TrySetCanceled();
                e.Dispose();
            }
        }
        #endregion
        #endregion

        #region ReadToCount
        /// <summary>
        /// Reads from this <see cref="TcpBase"/> instance to the number of bytes.
        /// </summary>
        /// <param name="buffer">An array of type <see cref="Byte"/> to store requested <see cref="Data"/>.</param>
        /// <param name="offset">The location in buffer to begin storing the <see cref="Data"/>.</param>
        /// <param name="count">The number of bytes to receive.</param>
        /// <returns>If successful, the contents of the number of bytes specified by <paramref name="count"/> is returned; otherwise an exception is thrown.</returns>
        public Data ReadToCount(byte[] buffer, int offset, int count) {
            // Loops until exactly count bytes arrive. For example, a count of 100 with reads of 60
            // and then 40 fills offset through offset+99.
            int bytesRemainig = count;
            try {
                int bytesOffset = offset;
                int num = Streamx_Read( buffer, bytesOffset, bytesRemainig );
                bytesRemainig -= num;
                bytesOffset += num;
                while ( num != 0 && bytesRemainig > 0 ) {
                    num = Streamx_Read( buffer, bytesOffset, bytesRemainig );
                    bytesRemainig -= num;
                    bytesOffset += num;
                }
                // A zero read means end of stream. The exception carries only the bytes already
                // received, which is count minus bytesRemainig.
                if ( bytesRemainig > 0 ) {
                    throw new DataException(
                        new Data(buffer, offset, count - bytesRemainig),
                        strings.ReadToCountSocketClosed,
                        null
                    );
                }
                Data data = new Data( buffer, offset, count );
                OnLog( new DataEventArgs( data, null, null ) );
                return data;
            } catch ( SystemException ex ) {
                throw new DataException(
                    new Data(buffer, offset, count - bytesRemainig),
                    strings.ReadToCountInnerException,
                    ex
                );
            }
        }
        #endregion

        #region ReadToEnd
        /// <summary>
        /// Reads from this <see cref="TcpBase"/> instance to it's end.
        /// </summary>
        /// <returns>If successful, the contents of the the <see cref="TcpBase.Data.Buffer"/> is returned; otherwise an exception is thrown.</returns>
        /// <remarks>This method blocks until client is closed or disposed.</remarks>
        public Data ReadToEnd() {
            using (MemoryStream ms = new MemoryStream()) {
                try {
                    byte[] data = new byte[1024];
                    int num = Streamx_Read( data, 0, data.Length );
                    // An immediate end of stream returns null rather than empty Data.
                    if ( num == 0 ) return null;
                    while ( num != 0 ) {
                        ms.Write( data, 0, num );
                        num = Streamx_Read( data, 0, data.Length );
                    }
                    Data d = new Data( ms.ToArray(), 0, (int)ms.Length, Encoding );
                    OnLog( new DataEventArgs( d, null, null ) );
                    return d;
                } catch ( Exception ex ) {
                    throw new DataException(
                        new Data(ms.ToArray(), 0, (int)ms.Length, Encoding),
                        strings.ReadToEndInnerException,
                        ex
                    );
                }
            }
        }
        #endregion

        #region WriteXX
        #region Write
        /// <overloads>
        /// <para>Writes to the <see cref="TcpBase"/> instance <see cref="GetStream()"/> <see cref="Stream"/>.</para>
        /// <para><see cref="WriteAsync(byte[],int,int,TcpAsyncCallback,object)"/> methods exist as a complement
        /// to <see cref="WriteTaskAsync(byte[],int,int)"/> method for the <see cref="TcpBase"/> class.</para>
        /// </overloads>
        /// <summary>
        /// Writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.
        /// </summary>
        public Data Write(byte[] buffer) {
            return Write(buffer, 0, buffer.Length);
        }
        /// <summary>
        /// Sends data to a connected <see cref="TcpBase"/> instance.
        /// </summary>
        public Data Write(string data) {
            return Write( Encoding.GetBytes( data ) );
        }
        /// <summary>
        /// Writes a sequence of bytes to a connected <see cref="TcpBase"/> instance and advances the current position within this stream by the number of bytes written.
        /// </summary>
        public Data Write(byte[] buffer, int offset, int count) {
            Socket s = Socket;
            if (s == null)
                throw new SocketException((int)SocketError.NotConnected);
            try
            {
                Stream o = GetStream();
                if (o != null) {
                    o.Write( buffer, offset, count );
                    Data data = new Data(buffer, offset, count, Encoding, null, DataDirection.Out);
                    OnLog(new DataEventArgs(data, null, null));
                    return data;
                } else return null;
            }
            catch (Exception)
            {
                // Any write failure closes the connection before rethrowing, so the instance is
                // never left half-open after a failed write.
                Close();
                throw;
            }
        }
        #endregion

        #region WriteAsync
        /// <summary>
        /// Begins to asynchronously send bytes to a connected <see cref="TcpBase"/> instance
        /// and advances the current position within this stream by the number of bytes sent.
        /// </summary>
        public void WriteAsync(byte[] buffer, int offset, int count, TcpAsyncCallback callback, object state) {
            Socket s = Socket;
            if (s == null)
                throw new SocketException((int)SocketError.NotConnected);
            // The logged Data keeps the caller's plaintext range with no encoding, while the
            // socket sends the captured bytes.
            Data d = new Data(buffer, offset, count, null, null, DataDirection.Out);
            // Writes are captured rather than sent, so that TLS encryption, if present, runs here
            // in the stream chain. The resulting ciphertext or plain bytes are then sent through
            // SendAsync. captureWrites must be reset before anything else writes to the stream.
            sockStream.captureWrites = true;
            GetStream().Write( buffer, offset, count );
            sockStream.captureWrites = false;
            SocketAsyncEventArgs saea = new SocketAsyncEventArgs();
            saea.AcceptSocket = Socket;
            // The payload sent is the captured bytes and not the caller's buffer. Under TLS its
            // length is larger than count.
            saea.SetBuffer(sockStream.capturedData, 0, sockStream.capturedData.Length);
            saea.UserToken = new object[] { callback, state, d };
            saea.Completed += new EventHandler<SocketAsyncEventArgs>(saea_send_Completed);

            if (!saea.AcceptSocket.SendAsync(saea)) saea_send_Completed(this, saea);
        }
        private void saea_send_Completed(object sender, SocketAsyncEventArgs e) {
            TcpAsyncCallback callback = ((object[])e.UserToken)[0] as TcpAsyncCallback;
            object state = ((object[])e.UserToken)[1];
            Data d = ((object[])e.UserToken)[2] as Data;

            if (e.SocketError == SocketError.Success) {
                OnLog(new DataEventArgs(d, null, null));
                callback(this, d, null, state);
            } else {
                Close();
                if (e.SocketError != SocketError.OperationAborted)
                    callback(this, null, new SocketException((int)e.SocketError), state);
            }
            e.Dispose();
        }
        #endregion
        #endregion

        #region TaskAsync
        /// <summary>
        /// Adapts the TcpAsyncCallback shape to a TaskCompletionSource passed as the state. The Try
        /// methods keep a second completion from throwing.
        /// </summary>
        private void TaskCallback(TcpBase socket, Data read, Exception ex, object tcs) {
            TaskCompletionSource<Data> t = (TaskCompletionSource<Data>)tcs;
            if ( ex == null )
                t.TrySetResult( read );
            else
                t.TrySetException( ex );
        }
        /// <summary>
        /// Connect to a remote host using a task.
        /// </summary>
        /// <param name="session">An instance of <see cref="TcpSession"/> class.</param>
        public Task ConnectTaskAsync(TcpSession session) {
            TaskCompletionSource<Data> tcs = new TaskCompletionSource<Data>();
            ConnectAsync( session, TaskCallback, tcs );
            return tcs.Task;
        }
        /// <summary>
        /// Authenticates data tcp session on client-side with SSL using a task.
        /// </summary>
        /// <param name="security">An instance of <see cref="ClientSecurity"/> class.</param>
        [SecuritySafeCritical]
        [Obsolete("Use AuthenticateAsClientTaskAsync(TcpSession) instead.")]
        public Task AuthenticateAsClientTaskAsync(ClientSecurity security) {
            SslStream = new SslStream(
                sockStream,
                true,
                security.ValidationCallback,
                security.SelectionCallback
            );
            // The inner stream is switched right away, before the returned task completes. Callers
            // must await the task before reading or writing, and no StateChanged is raised on this
            // path.
            Task t = SslStream.AuthenticateAsClientAsync(
                security.TargetHost,
                security.Certificates,
                security.Protocols,
                security.CheckCertificateRevocation
            );
            stream.innerStream = SslStream;
            return t;
        }
        /// <summary>
        /// Authenticates data tcp session on client-side with SSL using a task.
        /// </summary>
        /// <param name="session">An instance of <see cref="TcpSession"/> class.</param>
        [SecuritySafeCritical]
        public Task AuthenticateAsClientTaskAsync(TcpSession session) {
            SslStream = new SslStream(
                sockStream,
                true,
                session.Security.ValidationCallback,
                session.Security.SelectionCallback
            );
            // Unlike the synchronous overload, this one does not fall back to the endpoint host
            // name when TargetHost is empty.
            Task t = SslStream.AuthenticateAsClientAsync(
                session.Security.TargetHost,
                session.Security.Certificates,
                session.Security.Protocols,
                session.Security.CheckCertificateRevocation
            );
            stream.innerStream = SslStream;
            return t;
        }
        /// <summary>
        /// Returns a Data object that represents the asynchronous read operation.
        /// </summary>
        /// <param name="buffer">The buffer to read the data into.</param>
        /// <param name="offset">The byte offset in buffer at which to begin writing data read from the stream.</param>
        /// <param name="count">The maximum number of bytes to read.</param>
        public Task<Data> ReadTaskAsync(byte[] buffer, int offset, int count) {
            TaskCompletionSource<Data> tcs = new TaskCompletionSource<Data>();
            ReadAsync( buffer, offset, count, TaskCallback, tcs );
            return tcs.Task;
        }
        /// <summary>
        /// Returns a Data object that represents the asynchronous write operation.
        /// </summary>
        /// <param name="buffer">The buffer containing the data to write.</param>
        /// <param name="offset">The byte offset in buffer from which to begin writing.</param>
        /// <param name="count">The number of bytes to write.</param>
        public Task<Data> WriteTaskAsync(byte[] buffer, int offset, int count) {
            TaskCompletionSource<Data> tcs = new TaskCompletionSource<Data>();
            WriteAsync( buffer, offset, count, TaskCallback, tcs );
            return tcs.Task;
        }
        #endregion

        #region IDisposable
        private bool disposed;
        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="TcpBase"/> instance and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">If <see langword="true"/>, release both managed and unmanaged resources; if <see langword="false"/>, release only the unmanaged resources.</param>
        protected override void Dispose(bool disposing) {
            // Releases the outermost resources first and clears each reference, so that a repeated
            // Dispose finds nothing to release twice.
            if ( !disposed ) {
                if ( disposing ) {
                    if ( sockStream != null ) {
                        sockStream.Dispose();
                        sockStream = null;
                    }
                    if ( SslStream != null )
                        SslStream.Dispose();
                    SslStream = null;
                    if ( NetworkStream != null )
                        NetworkStream.Dispose();
                    NetworkStream = null;
                    if ( stream != null )
                        stream.Dispose();
                    stream = null;
                }
                base.Dispose( disposing );
            }
            disposed = true;
        }
        #endregion
        #endregion
    }
}
