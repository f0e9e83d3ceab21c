using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Briderix.Sockets
{

  /// <summary>
  /// Represents a Transmission Control Protocol (TCP) connection between local and remote systems.
  /// </summary>
  /// <remarks>This class is used both for servers and clients.</remarks>
  public class TcpBase : SocketBase
  {
    #region Fields

    private QueuedStream _baseStreamWrapper;
    private TcpStreamWrapper _baseStream;

    private EventHandler<DataEventArgs> _data;
    private EventHandler _stateChanged;
    private EventHandler<DataEventArgs> _log;

    private DateTime _connectTime;
    private DateTime _closeTime;
    private NetworkStream _networkStream;
    private System.Net.IPEndPoint _remoteEndPoint;
    private TcpSocketOption _socketOption;
    private SslStream _sslStream;

    private bool _blnConnectAwaitingResult;
    private bool _blnConnectTimeout;
    private Timer _timerConnectTimeout;
    private byte[] _sslReadBuffer;
    private bool _boolDisposed;

    #endregion Fields

    #region Constructors

    internal TcpBase()
    {
      // Initializes the immutable SocketOption property.
      this.SocketOption = new TcpSocketOption(this);
    }

    internal TcpBase(Socket socket)
      : this()
    {
      // Sets the socket.
      this.Socket = socket;

      // Completes setup. There is no session to use.
      SetupConnection(null);
    }

    #endregion Constructors

    #region Methods

    internal void RaiseStateChanged(ConnectionState value)
    {
      this.OnStateChanged(new EventArgs());
    }

    /// <summary>
    /// Raises the <see cref="Data"/> event with the specified data, message and state.
    /// </summary>
    /// <param name="data">The data to pass to the event handlers.</param>
    /// <param name="message">A message to pass to the event handlers.</param>
    /// <param name="state">User defined data to pass to the event handlers.</param>
    public void Marshal(Data data, string message, object state)
    {
      this.OnData(new DataEventArgs(data, message, state));
    }

    #region On
    
    /// <summary>
    /// Raises the <see cref="Data"/> event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnData(DataEventArgs e)
    {
      this.RaiseEvent(_data, e, true);
    }

    /// <summary>
    /// Raises the <see cref="StateChanged"/> event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnStateChanged(EventArgs e)
    {
      this.RaiseEvent(_stateChanged, e, false);
    }

    /// <summary>
    /// Raises the <see cref="Log"/> event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnLog(DataEventArgs e)
    {
      EventHandler<DataEventArgs> handler = _log;
      if (handler != null)
      {
        // A Log event is raised only for non-empty data, so a null-data Log call on an empty read
        // would throw here.
        int length = e.Data.Count;
        int index = 0;

        if (length > index)
        {
          // The bytes are copied because the caller's buffer may be reused once the read returns
          // while handlers still hold the data.
          byte[] data = new byte[e.Data.Count];
          Array.Copy(e.Data.Buffer, e.Data.Offset, data, 0, e.Data.Count);
          this.RaiseEvent(_log, new DataEventArgs(new Data(data, 0, e.Data.Count, e.Data.Encoding, e.Data.Delimiter, e.Data.Direction), null, null), false);
        }
      }
    }
    
    #endregion On

    #endregion Methods

    #region Properties

    /// <summary>
    /// Raised when <see cref="TcpBase.Marshal(Briderix.Sockets.Data,System.String,System.Object)"/> is used.
    /// </summary>
    [Description("Raised when Marshal(Data, string, object) is used.")]
    [Category("Marshaled Data")]
    public event EventHandler<DataEventArgs> Data
    {
      add
      {
        EventHandler<DataEventArgs> current = _data;
        EventHandler<DataEventArgs> original;
        // Lock-free add: retries until the field was not changed by another thread between read
        // and swap.
        do
        {
          original = current;
          EventHandler<DataEventArgs> combined = (EventHandler<DataEventArgs>)Delegate.Combine(original, value);
          current = Interlocked.CompareExchange(ref _data, combined, original);
        }
        while (current != original);
      }
      remove
      {
        EventHandler<DataEventArgs> current = _data;
        EventHandler<DataEventArgs> original;
        do
        {
          original = current;
          EventHandler<DataEventArgs> reduced = (EventHandler<DataEventArgs>)Delegate.Remove(original, value);
          current = Interlocked.CompareExchange(ref _data, reduced, original);
        }
        while (current != original);
      }
    }

    /// <summary>
    /// Raised when the value of the <see cref="State"/> property changes.
    /// </summary>
    [Description("Raised when the value of the State property changes.")]
    [Category("Property Changed")]
    public event EventHandler StateChanged
    {
      add
      {
        EventHandler current = _stateChanged;
        EventHandler original;
        do
        {
          original = current;
          EventHandler combined = (EventHandler)Delegate.Combine(original, value);
          current = Interlocked.CompareExchange(ref _stateChanged, combined, original);
        }
        while (current != original);
      }
      remove
      {
        EventHandler current = _stateChanged;
        EventHandler original;
        do
        {
          original = current;
          EventHandler reduced = (EventHandler)Delegate.Remove(original, value);
          current = Interlocked.CompareExchange(ref _stateChanged, reduced, original);
        }
        while (current != original);
      }
    }

    /// <summary>
    /// Raised when data is read or written.
    /// </summary>
    [Description("Raised when data is read or written.")]
    [Category("Marshaled Data")]
    public event EventHandler<DataEventArgs> Log
    {
      add
      {
        EventHandler<DataEventArgs> current = _log;
        EventHandler<DataEventArgs> original;
        do
        {
          original = current;
          EventHandler<DataEventArgs> combined = (EventHandler<DataEventArgs>)Delegate.Combine(original, value);
          current = Interlocked.CompareExchange(ref _log, combined, original);
        }
        while (current != original);
      }
      remove
      {
        EventHandler<DataEventArgs> current = _log;
        EventHandler<DataEventArgs> original;
        do
        {
          original = current;
          EventHandler<DataEventArgs> reduced = (EventHandler<DataEventArgs>)Delegate.Remove(original, value);
          current = Interlocked.CompareExchange(ref _log, reduced, original);
        }
        while (current != original);
      }
    }

    /// <summary>
    /// Indicates the connection status.
    /// </summary>
    [Browsable(false)]
    public ConnectionState State
    {
      get
      {
        // For SSL endpoints.
        if (_sslStream != null && _sslStream.IsAuthenticated)
        {
          return ConnectionState.ConnectedAndSecure;
        }

        // For regular sockets and SSL sockets before authentication.
        return _networkStream != null ? ConnectionState.Connected : ConnectionState.Closed;
      }
    }

    #endregion Properties

    #region Methods

    #region Authenticate

    /// <summary>
    /// Uses the specified client security options to synchronously authenticate the server.
    /// </summary>
    /// <param name="security">Specifies certificate validation, certificate selection, certificate, protocol and revocation activities related to the connection.</param>
    [Obsolete("Use AuthenticateAsClient(TcpSession) instead.")]
    [SecuritySafeCritical]
    public void AuthenticateAsClient(ClientSecurity security)
    {
      // Creates the delegates.
      _sslStream = new SslStream(
          _baseStreamWrapper,
          true,
          security.ValidationCallback,
          security.SelectionCallback);

      _sslStream.AuthenticateAsClient(security.TargetHost, security.Certificates, security.Protocols, security.CheckCertificateRevocation);

      // Upgrade the base stream.
      _baseStream.innerStream = _sslStream;

      // Raise the StateChanged event.
      this.RaiseStateChanged(this.State);
    }  

    /// <summary>
    /// Uses the specified client security options to synchronously authenticate the server.
    /// </summary>
    /// <param name="session">Specifies certificate validation, certificate selection, certificate, protocol and revocation activities related to the connection.</param>
    [SecuritySafeCritical]
    public void AuthenticateAsClient(TcpSession session)
    {
      // Create the certificate delagates.
      _sslStream = new SslStream(
          _baseStreamWrapper,
          true,
          session.Security.ValidationCallback,
          session.Security.SelectionCallback);

      // Get the actual target host.
      string targetHost;
      // Without an explicit target host, the host name for certificate matching comes from the
      // session's remote endpoint, also through a proxy, which only relays the TLS traffic.
      if (string.IsNullOrEmpty(session.Security.TargetHost))
      {
        targetHost = session.RemoteEndPoint.HostNameOrAddress;

        if (string.IsNullOrEmpty(targetHost))
        {
          throw new ArgumentNullException("Session.Security.TargetHost", "SslStream.AuthenticateAsClient() requires a targetHost be specified for certificate name matching and  SSL session caching.");
        }
      }
      else
      {
        // Target host.
        targetHost = session.Security.TargetHost;
      }
      
      _sslStream.AuthenticateAsClient(targetHost, session.Security.Certificates, session.Security.Protocols, session.Security.CheckCertificateRevocation);

      // Upgrade the base stream.
      _baseStream.innerStream = _sslStream;

      // Raise the StateChanged event.
      this.RaiseStateChanged(this.State);
    }

    /// <summary>
    /// Uses the specified server security options to synchronously authenticate the client.
    /// </summary>
    /// <param name="security">Specifies certificate validation, client certificate requirements, certificate, protocol and revocation activities related to the connection.</param>
    [SecuritySafeCritical]
    public void AuthenticateAsServer(ServerSecurity security)
    {
      // Creates the delegates.
      _sslStream = new SslStream(
          _baseStreamWrapper,
          true,
          security.ValidationCallback);

      // An abort during the handshake disposes the stream; this gives that case a clearer message.
      try
      {
        // Authenticate the client.
        _sslStream.AuthenticateAsServer(security.Certificate, security.RequireClientCertificate, security.Protocols, security.CheckCertificateRevocation);
      }
      catch (ObjectDisposedException x)
      {
        throw new Exception("Connection aborted prior to authentication.", x);
      }

      // Upgrade the base stream.
      _baseStream.innerStream = _sslStream;

      // Raise the StateChanged event.
      this.RaiseStateChanged(this.State);
    }
    #endregion Authenticate

    #region Properties

    /// <summary>
    /// Gets the time the connection was established.
    /// </summary>
    [Browsable(false)]
    public DateTime ConnectTime
    {
      get { return _connectTime; }
      private set { _connectTime = value; }
    }

    /// <summary>
    /// Gets the time the connection was closed.
    /// </summary>
    [Browsable(false)]
    public DateTime CloseTime
    {
      get { return _closeTime; }
      private set { _closeTime = value; }
    }

    /// <summary>
    /// Indicates the connection's stream.
    /// </summary>
    [Browsable(false)]
    public NetworkStream NetworkStream
    {
      get
      {
        return _networkStream;
      }
      private set
      {
        _networkStream = value;
      }
    }

    /// <summary>
    /// Gets the remote endpoint.
    /// </summary>
    [Browsable(false)]
    public System.Net.IPEndPoint RemoteEndPoint
    {
      get { return _remoteEndPoint; }
      private set { _remoteEndPoint = value; }
    }

    /// <summary>
    /// Gets or sets socket options such as Linger, NoDelay, ReceiveTimeout and SendTimeout.
    /// </summary>
    [Description("Exerts fine control over socket operation.")]
    [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Content)]
    public TcpSocketOption SocketOption
    {
      get { return _socketOption; }
      set { _socketOption = value; }
    }

    /// <summary>
    /// Gets the SSL stream if this connection is secured with SSL.
    /// </summary>
    /// <remarks>This property should be null prior to authentication.</remarks>
    [Browsable(false)]
    public SslStream SslStream
    {
      get { return _sslStream; }
      private set { _sslStream = value; }
    }
    #endregion Properties

    #region ShutdownSsl

    /// <summary>
    /// Flushes SSL, shuts it down, and raises the StateChanged event.
    /// </summary>
    /// <remarks>
    /// If a host sends a close_notify alert and immediately closes the connection, other implementations that intend to implement SSL session
    /// tombstones to speed up reconnection may not detect that a close_notify alert has been sent by the host, which can prevent the other implementations
    /// that intend to implement SSL session tombstone from resuming from their cached sessions.
    /// </remarks>
    public void ShutdownSsl()
    {
      // Flush must succeed before Close; an exception here leaves SslStream set and the inner
      // stream still on SSL.
      this.SslStream.Flush(); // Throws an exception on error.
      this.SslStream.Close();
      this.SslStream = null;

      // Return to the unsecured stream.
      _baseStream.innerStream = _baseStreamWrapper;

      // Raise the StateChanged event.
      this.RaiseStateChanged(this.State);
    }

    #endregion ShutdownSsl

    #region Connect

    /// <summary>
    /// Connects to the session specified.
    /// </summary>
    /// <param name="session">The client session to open.</param>
    public void Connect(TcpSession session)
    {
      // Sync.
      this.ConnectImplementation(session, null, null);
    }

    /// <summary>
    /// Connects to the session specified.
    /// </summary>
    /// <param name="session">The client session to open.</param>
    /// <param name="callback">The callback to call when socket is connected.</param>
    /// <param name="state">User defined data to accompany the connection during processing.</param>
    public void ConnectAsync(TcpSession session, TcpAsyncCallback callback, object state)
    { 
      // Async.
      if (callback == null)
      {
        throw new ArgumentNullException("callback");
      }

      this.ConnectImplementation(session, callback, state);
    }

    /// <summary>
    /// Connects synchronously when no callback is given, otherwise asynchronously.
    /// </summary>
    /// <param name="session">The client session to open.</param>
    /// <param name="callback">The callback to call when socket is connected, or null.</param>
    /// <param name="state">User defined data passed back to the callback.</param>
    [SecuritySafeCritical]
    private void ConnectImplementation(TcpSession session, TcpAsyncCallback callback, object state)
    {
      // Sync or Async call.
      bool sync = callback == null;

      // Prevent a connect while another connect is pending.
      if (_blnConnectAwaitingResult)
      {
        throw new InvalidOperationException("A connect is currently pending on this Socket. Create a new Socket if parallel tasks are desired.");
      }
      _blnConnectAwaitingResult = true;

      try
      {
        // The endpoint to connect to.
        IPEndPoint connectEndpoint = session.Proxy.Type == ProxyType.None ? session.RemoteEndPoint : session.Proxy.RemoteEndPoint;

        // The socket family follows the local endpoint when it is IPv6, otherwise the family of
        // the endpoint being connected to.
        if (session.LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
        {
          // IPv6.
          this.Socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);

          // Allow an IPv6 socket to accept an IPv4 connection if possible.
          try
          {
            // Turning off IPv6Only makes the socket dual-mode; failure is ignored because not
            // every platform supports it, leaving an IPv6-only socket.
            this.Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
          }
          catch
          {
          }
        }
        else
        {
          // IPv4.
          this.Socket = new Socket(connectEndpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

          // Allow an IPv4 socket to connect to an IPv6 server.
          if (connectEndpoint.AddressFamily == AddressFamily.InterNetworkV6)
          {
            // Change from IPv4 to IPv6.
            session.LocalEndPoint = new IPEndPoint(AddressFamily.InterNetworkV6);

            try
            {
              // Allow an IPv6 socket to accept an IPv4 connection if possible.
              this.Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
            }
            catch
            {
            }
          }
        }

        // Apply the socket options.
        this.SocketOption.LocalEndPoint = session.LocalEndPoint;
        // Applied after the socket is created because options are kept on TcpSocketOption and must
        // be pushed to each new socket, including the local bind.
        this.SocketOption.ReapplyOptions();

        // Prepare connect timeout.
        if ((session.ConnectTimeout > 0) && !sync)
        {

          // Create the timer.
          _timerConnectTimeout = new Timer(ConnectTimeout_TimerCallback, null, session.ConnectTimeout, session.ConnectTimeout);
        }

        // Connect to the endpoint.
        IAsyncResult result = this.Socket.BeginConnect(connectEndpoint, sync ? null : new AsyncCallback(r => { if (!r.CompletedSynchronously) ConnectCallback(r); }), new object[] { session, callback, state });

        // A sync connect also goes through BeginConnect so that ConnectTimeout can bound the wait.
        if (sync)
        {
          // Syncronous goes async then waits; past ConnectTimeout the attempt ends as an async one does.
          if (!result.AsyncWaitHandle.WaitOne(session.ConnectTimeout))
          {
            Abort();
            throw new SocketException((int)SocketError.TimedOut);
          }

          // Read and call the callback with the results.
          ConnectCallback(result);
        }
        else
        {
          // With a callback, a connect that finished synchronously is completed here; the
          // AsyncCallback given to BeginConnect skips it, so EndConnect runs once.
          if (result.CompletedSynchronously)
          {
            // Asyncronous, but completed syncronously.
            ConnectCallback(result);
          }
        }
      }
      catch
      {
        // Cleared so a later connect can be attempted after setup fails. The timeout timer and
        // the half-built socket are released, so the timer cannot abort a later connect.
        _blnConnectAwaitingResult = false;
        if (_timerConnectTimeout != null)
        {
          _timerConnectTimeout.Dispose();
          _timerConnectTimeout = null;
        }
        Abort();

        throw;
      }
    }

    /// <summary>
    /// Completes a connect attempt and notifies the caller.
    /// </summary>
    /// <param name="result">The status of the connect attempt.</param>
    private void ConnectCallback(IAsyncResult result)
    {
      // Allow any asyncronous call to connect on this socket to proceed.
      this._blnConnectAwaitingResult = false;

      if (_timerConnectTimeout != null)
      {
        // Dispose of the connect timeout timer.
        _timerConnectTimeout.Dispose();
        _timerConnectTimeout = null;
      }

      // Read the session.
      TcpSession session = (result.AsyncState as object[])[0] as TcpSession;

      // Read the callback.
      TcpAsyncCallback callback = (result.AsyncState as object[])[1] as TcpAsyncCallback;

      // Complete the connection.
      try
      {
        // A null Socket means the timer or a Close has already aborted the attempt.
        if (result.IsCompleted && this.Socket != null)
        {
          // Complete async connect.
          this.Socket.EndConnect(result);
          
          // Complete session setup.
          SetupConnection(session);

          // The originally specified callback.
          if (callback != null)
          {
            callback(this, null, null, ((object[])result.AsyncState)[2]);
          }
        }
        else if (_blnConnectTimeout)
        {
          // Reset the flag.
          _blnConnectTimeout = false;

          if (callback != null)
          {
            callback(this, null, new SocketException((int)SocketError.TimedOut), ((object[])result.AsyncState)[2]);
          }
        }
      }
      catch (Exception x)
      {
        // Tears down the half-opened socket so the object can be reused for a new connect.
        Abort();

        if (callback != null)
        {
          callback(this, null, x, ((object[])result.AsyncState)[2]);
        }
        else
        {
          // Only the sync path rethrows; async callers receive the exception through the callback.
          throw;
        }
      }
    }

    private void ConnectTimeout_TimerCallback(object state)
    {
      // Abort if not connected.
      if ((this.Socket != null) && (this.Socket.Connected == false))
      {
        try
        {
          // Set before Abort so that ConnectCallback, which runs when the aborted connect
          // completes, reports a timeout rather than nothing.
          _blnConnectTimeout = true; // Socket closed on Abort().
          _blnConnectAwaitingResult = false;

          this.Abort();
        }
        catch
        {
        }
      }
    }

    // Called after connect.
    internal void SetupConnection(TcpSession session)
    {
      // Set connect time.
      this.ConnectTime = DateTime.Now;

      // Get the remote endpoint.
      System.Net.IPEndPoint endpoint = this.Socket.RemoteEndPoint as System.Net.IPEndPoint;

      // Read remoteendpoint.
      this.RemoteEndPoint = endpoint;

      // Open the network stream.
      this.NetworkStream = new NetworkStream(this.Socket);

      // Create a wrapper for the network stream to enable low level access to underlying data.
      _baseStreamWrapper = new QueuedStream(this.NetworkStream);

      // Reapply the receive timeout.
      TcpSocketOption so = this.SocketOption;
      // Assigning the property to itself pushes the stored receive timeout onto the current socket
      // and stream.
      so.ReceiveTimeout = this.SocketOption.ReceiveTimeout;

      // Open the read/write stream.
      _baseStream = new TcpStreamWrapper(this, _baseStreamWrapper);

      // Proxy connection.
      if ((session != null) && (session.Proxy.Type != ProxyType.None))
      {
        ProxyHandler proxyClient = null;

        switch (session.Proxy.Type)
        {
          case ProxyType.Http:
            proxyClient = new HttpConnectHandler(session.Proxy);
            break;

          case ProxyType.Socks4:
            proxyClient = new Socks4Handler(session.Proxy);
            break;
          case ProxyType.Socks5:
            proxyClient = new Socks5Handler(session.Proxy);
            break;
          case ProxyType.Open:
            proxyClient = new Briderix.Ftp.Open(session.Proxy);
            break;
          case ProxyType.Site:
            proxyClient = new Briderix.Ftp.Site(session.Proxy);
            break;
          case ProxyType.User:
            proxyClient = new Briderix.Ftp.User(session.Proxy);
            break;
        }

        // Negotiate the connection to the remote endpoint through the proxy, on the raw stream
        // (GetStream may be overridden by a protocol stream such as Telnet's).
        proxyClient.Connect(_baseStream, session.RemoteEndPoint, this.Encoding);
      }

      RaiseStateChanged(this.State);
    }

    #endregion Connect

    #region Disconnect

    /// <summary>
    /// Closes the connection and raises the StateChanged event.
    /// </summary>
    /// <remarks>Blocked if called more than once.</remarks>
    public virtual void Close()
    {
      Close(false);
    }

    /// <summary>
    /// Aborts the socket, closes the connection and raises the StateChanged event.
    /// </summary>
    /// <remarks>Blocked if called more than once.</remarks>
    public void Abort()
    {
      this.Close(true);
    }

    private void Close(bool blnAbortive)
    {
      // The Socket null check and reset happen under the lock, so only the first of concurrent or
      // repeated Close calls does the teardown.
      lock (this.SyncRoot)
      {
        if (this.Socket != null)
        {
          // Record close time.
          this.CloseTime = DateTime.Now;

          // Flush, close SSL, and remove reference.
          if (this.SslStream != null)
          {
            // SSL is shut down before the socket so that the close_notify alert can still be sent
            // on the open connection.
            this.ShutdownSsl();
          }

          Socket sock = this.Socket;
          // Cleared before shutdown so read and write paths see the connection as gone while it is
          // being torn down.
          this.Socket = null;

          // Stops sends and receives.
          try
          {
            sock.Shutdown(SocketShutdown.Both);
          }
          catch (Exception)
          {
            // An exception is thrown if the other host has disconnected.
          }

          // This must be one of the last calls as it blocks until the async receive normalizes (on closing a connection)
          try
          {
            // Linger on with zero time resets the connection and drops unsent data; linger off
            // lets the system send remaining data in the background.
            if (blnAbortive)
            {
              // Close immiediately.
              LingerOption lo = new LingerOption(true, 0);
              sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lo);
              sock.Close();
            }
            else
            {
              // Close gracefully.
              LingerOption lo = new LingerOption(false, 0);
              sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lo);
              sock.Close();
            }
          }
          catch
          {
          }
          finally
          {
            // Cleared even if closing throws, so State reports Closed when StateChanged is raised.
            this.NetworkStream = null;
            _baseStreamWrapper = null;
            _baseStream = null;

            this.RaiseStateChanged(this.State); // Closed
          }
        }
      }
    }
    #endregion Disconnect

    #region Streams

    /// <summary>
    /// Gets a an encapsulation of data in a form that allows read/write methods.
    /// </summary>
    public virtual Stream GetStream()
    {
      return _baseStream;
    }
    #endregion Streams

    #region Reading and Writing

    private int InternalRead(byte[] buffer, int offset, int count)
    {
      // Get the base stream.
      Stream stream = this.GetStream();
      // A null stream means the connection is closed; 0 is returned as end of stream.
      if (stream == null)
      {
        // Make sure reads nor writes are possible.
        return 0;
      }

      return stream.Read(buffer, offset, count);
    }

    #region ReadSync

    /// <summary>
    /// Reads up to the specified number of bytes from the remote system.
    /// </summary>
    /// <param name="buffer">An array of the type BYTE.</param>
    /// <param name="offset">The location in the buffer to begin storing the data.</param>
    /// <param name="count">The number of bytes to read.</param>
    /// <returns>Data object with the results, or null if nothing was read.</returns>
    public Data Read(byte[] buffer, int offset, int count)
    {
      int read = this.InternalRead(buffer, offset, count);
      count = read;
      // Zero means end of stream or closed connection, reported as null rather than empty data.
      if (count <= 0)
      {
        return null;
      }

      Data data = new Data(buffer, offset, count, this.Encoding);

      this.OnLog(new DataEventArgs(data, null, null));

      return data;
    }

    /// <summary>
    /// Reads up to the length of the buffer from the remote system.
    /// </summary>
    /// <param name="buffer">An array of the type BYTE.</param>
    /// <returns>Data object with the results, or null if nothing was read.</returns>
    public Data Read(byte[] buffer)
    {
      return this.Read(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Reads data until the specified delimiter is found.
    /// </summary>
    /// <param name="delimiter">The delimiter string to find.</param>
    /// <returns>The Data read from the network.</returns>
    public Data ReadToDelimiter(string delimiter)
    {
      return this.ReadToDelimiter(this.Encoding.GetBytes(delimiter));
    }

    /// <summary>
    /// Reads data until the specified delimiter is found.
    /// </summary>
    /// <param name="delimiter">The delimiter string to find.</param>
    /// <returns>The Data read from the network.</returns>
    public Data ReadToDelimiter(byte[] delimiter)
    {
      List<byte[]> delimiters = new List<byte[]>();
      delimiters.Add(delimiter);

      return ReadToDelimiter(delimiters);
    }

    /// <summary>
    /// Reads data until the specified delimiter is found.
    /// </summary>
    /// <param name="delimiters">The delimiters string to find any one of.</param>
    /// <returns>The Data read from the network.</returns>
    public Data ReadToDelimiter(string[] delimiters)
    {

      List<byte[]> temp = new List<byte[]>();
      foreach (string delimiter in delimiters)
      {
        temp.Add(this.Encoding.GetBytes(delimiter));
      }

      return this.ReadToDelimiter(temp);
    }

    /// <summary>
    /// Reads data until the specified delimiter is found.
    /// </summary>
    /// <param name="delimiters">The delimiters string to find any one of.</param>
    /// <returns>The Data read from the network.</returns>
    public Data ReadToDelimiter(List<byte[]> delimiters)
    {
      // Read each character at a time and once found returns the message leaving the stream pointer pointing at the point
      // following the delimiter.
      using (MemoryStream memorystream = new MemoryStream())
      {
        try
        {
          // Length of the longest delimiter.
          int max = 0;
          foreach (byte[] delimiter in delimiters)
          {
            max = Math.Max(max, delimiter.Length);
          }

          // One byte at a time so nothing past the delimiter is consumed from the stream.
          byte[] buffer = new byte[1];
          int count = this.InternalRead(buffer, 0, buffer.Length);

          while (count != 0)
          {
            // Append to the end of the memory stream.
            memorystream.Write(buffer, 0, buffer.Length);

            // Look for a delimiter.
            byte[] search = memorystream.GetBuffer();
            foreach (byte[] delimiter in delimiters)
            {
              // Only the tail of the buffered bytes is compared, since any earlier match would
              // already have returned.
              if (memorystream.Length >= delimiter.Length)
              {
                long index = memorystream.Length - delimiter.Length;
                for (int y = 0; y < delimiter.Length; y++)
                {
                  if (search[index + y] != delimiter[y])
                  {
                    break;
                  }
                  if (y == delimiter.Length - 1)
                  {
                    // Delimiter found.
                    Data data = new Data(memorystream.ToArray(), 0, (int)memorystream.Length, this.Encoding, delimiter, DataDirection.In);

                    // Raise the Log event.
                    this.OnLog(new DataEventArgs(data, null, null));

                    return data;
                  }
                }
              }
            }
            count = this.InternalRead(buffer, 0, 1);
          }

          // EOF
          throw new DataException(new Data(memorystream.ToArray(), 0, (int)memorystream.Length, this.Encoding, null, DataDirection.In), strings.ReadToDelimiterSocketClosedText, null);
        }
        catch (Exception e) when (!(e is DataException))
        {
          // The EOF exception thrown just above passes through unwrapped.
          throw new DataException(new Data(memorystream.ToArray(), 0, (int)memorystream.Length, this.Encoding, null, DataDirection.In), strings.ReadToDelimiterInnerExceptionText, e);
        }
      }
    }

    // Returns True if there is buffered data in the SSL protocol stream.
    private bool IsBuffered
    {
      // Reflects on private SslStream fields to learn whether decrypted or undecrypted bytes are
      // held internally; the names differ between framework builds, so each known layout is tried
      // in turn.
      get
      {
        // Initially false.
        int value = 0x00000000;

        // Try common .NET SslStream internals.
        FieldInfo fieldinfo = this.SslStream.GetType().GetField("_decryptedBytesCount", BindingFlags.NonPublic | BindingFlags.Instance);
        if (fieldinfo != null)
        {
          value = (int)fieldinfo.GetValue(this.SslStream);
          // _internalBufferCount is consulted only when no decrypted bytes are counted, since any
          // non-zero value already makes the result true.
          if ((fieldinfo = this.SslStream.GetType().GetField("_internalBufferCount", BindingFlags.NonPublic | BindingFlags.Instance)) != null)
          {
            if (value == 0)
            {
              // Ambiguous - has to be checked.
              value += (int)fieldinfo.GetValue(this.SslStream);
            }
          }
        }
        else
        {
          // Try the older SslStream internals.
          FieldInfo fieldinfoInternals = typeof(SslStream).GetField("_SslState", BindingFlags.NonPublic | BindingFlags.Instance);
          if (fieldinfoInternals == null)
          {
            fieldinfoInternals = typeof(SslStream).GetField("_sslState", BindingFlags.NonPublic | BindingFlags.Instance);
          }
          if (fieldinfoInternals != null)
          {
            object innerValue = fieldinfoInternals.GetValue(this.SslStream);

            // These GetProperty calls are not null-checked; on a layout without these members this
            // getter throws instead of returning false.
            object security = innerValue.GetType().GetProperty("SecureStream", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(innerValue, null);
            value += (int)security.GetType().GetProperty("InternalBufferCount", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(security, null);
          }
        }

        // Any non-zero count, from either layout, means buffered data exists.
        return value != 0;
      }
    }

    #endregion ReadSync

    #region ReadAsync

    /// <summary>
    /// Reads the specified number of bytes from the remote system specified asynchronously.
    /// </summary>
    /// <param name="buffer">An array of the type BYTE.</param>
    /// <param name="offset">The location in the buffer to begin storing the data.</param>
    /// <param name="count">The number of bytes to read.</param>
    /// <param name="callback">Receives notification of success or failure.</param>
    /// <param name="state">User defined object passed back to the callback.</param>
    [SecuritySafeCritical]
    public void ReadAsync(byte[] buffer, int offset, int count, TcpAsyncCallback callback, object state)
    {
      Socket socket = this.Socket;
      if (socket == null)
      {
        throw new SocketException(10057); // Not currently connected.
      }

      SocketAsyncEventArgs args;

      // With SSL the socket receives ciphertext, which cannot land in the caller's buffer; it is
      // queued into the wrapper and decrypted by a normal Read in the completion handler.
      if (this.SslStream != null)
      {
        // Data already buffered can only be delivered by reading it directly.
        if ((_baseStreamWrapper != null && _baseStreamWrapper.AsyncDataAvailable) || this.IsBuffered)
        {
          // Satisfy the request; Read raises the Log event.
          Data data = this.Read(buffer, offset, count);

          // Callback.
          callback(this, data, null, state);

          return;
        }

        if (_sslReadBuffer == null)
        {
          // Sized to hold one full TLS record (16 KB payload plus header and trailer overhead);
          // the buffer is reused by every SSL async read on this connection, so only one such read
          // may be outstanding at a time.
          _sslReadBuffer = new byte[16416];
        }

        args = new SocketAsyncEventArgs();
        args.SetBuffer(_sslReadBuffer, 0, _sslReadBuffer.Length);
      }
      else
      {
        args = new SocketAsyncEventArgs();
        // Without SSL the socket fills the caller's buffer directly, but the completion handler
        // still queues these bytes and reads them back through the stream.
        args.SetBuffer(buffer, offset, count);
      }

      args.AcceptSocket = socket;
      // The completion handler needs the original buffer, offset and count because with SSL the
      // received bytes land in _sslReadBuffer, not in the caller's buffer.
      args.UserToken = new object[] { callback, state, buffer, offset, count };

      // Attach the event handler.
      args.Completed += LocalPeer_ReadBytesAsync;

      // Completes later unless the receive finished synchronously.
      if (args.AcceptSocket.ReceiveAsync(args))
      {
      }
      else
      {
        // ReceiveAsync returns false when it completed synchronously; in that case Completed is
        // never raised, so the handler must be called here.
        LocalPeer_ReadBytesAsync(this, args);
        return;
      }
    }

    private void LocalPeer_ReadBytesAsync(object sender, SocketAsyncEventArgs e)
    {
      TcpAsyncCallback tcpCallback = (e.UserToken as object[])[0] as TcpAsyncCallback;
      object state = (e.UserToken as object[])[1];

      byte[] buffer = (e.UserToken as object[])[2] as byte[];
      int offset = (int)(e.UserToken as object[])[3];
      int count = (int)(e.UserToken as object[])[4];

      try
      {
        if (this.Socket != null)
        {
          if (e.SocketError == SocketError.Success)
          {
            // Insert the received block into the stream.
            _baseStreamWrapper.Queue(e.Buffer, e.Offset, e.BytesTransferred);

            // Read the buffer; Read raises the Log event.
            Data data = this.Read(buffer, offset, count);

            tcpCallback(this, data, null, state);
          }
          else
          {
            this.Close();

            // OperationAborted follows a local Close or Abort, so the callback is skipped to avoid
            // reporting an expected shutdown as an error.
            if (e.SocketError != SocketError.OperationAborted)
            {
              // Callback.
              tcpCallback(this, null, new SocketException((int)e.SocketError), state);
            }
          }
        }
      }
      catch (Exception x)
      {
        // Callback.
        tcpCallback(this, null, x, state);
      }
      finally
      {
        // A task whose read ended with the connection got no callback, so it is cancelled.
        (state as TaskCompletionSource<Data>)?.TrySetCanceled();

        // Free resources.
        e.Dispose();
      }
    }
    #endregion ReadAsync

    #region ReadToCount

    /// <summary>
    /// Reads exactly the specified number of bytes.
    /// </summary>
    /// <param name="buffer">An array of the type BYTE.</param>
    /// <param name="offset">The location in the buffer to begin storing the data.</param>
    /// <param name="count">The number of bytes to read.</param>
    /// <returns>The Data read from the network.</returns>
    public Data ReadToCount(byte[] buffer, int offset, int count)
    {
      int bytesRemaining = count;

      try
      {
        int idx = offset;
        // Read may return fewer bytes than asked, so reads repeat until count bytes arrive or the
        // stream ends with 0.
        int read = this.InternalRead(buffer, idx, bytesRemaining);
        bytesRemaining -= read;
        idx += read;

        while (read != 0 && bytesRemaining > 0)
        {
          read = this.InternalRead(buffer, idx, bytesRemaining);
          bytesRemaining -= read;
          idx += read;
        }

        // A short result means the stream ended early; the partial data is carried in the
        // exception.
        if (bytesRemaining > 0)
        {
          throw new DataException(new Data(buffer, offset, count - bytesRemaining), strings.ReadToCountSocketClosedText, null);
        }

        Data data = new Data(buffer, offset, count);

        // Log the response.
        this.OnLog(new DataEventArgs(data, null, null));

        return data;
      }
      catch (SystemException x)
      {
        throw new DataException(new Data(buffer, offset, count - bytesRemaining), strings.ReadToCountInnerExceptionText, x);
      }
    }

    /// <summary>
    /// End-of-stream is signaled by a return value of null.
    /// </summary>
    /// <returns>Stream of data until an end-of-stream is found.</returns>
    public Data ReadToEnd()
    {
      using (MemoryStream stream = new MemoryStream())
      {
        try
        {
          byte[] buffer = new byte[1024];
          int read = this.InternalRead(buffer, 0, buffer.Length);
          // An immediately empty stream returns null rather than empty data.
          if (read == 0)
          {
            return null;
          }

          while (read != 0)
          {
            stream.Write(buffer, 0, read);
            read = this.InternalRead(buffer, 0, buffer.Length);
          }

          Data data = new Data(stream.ToArray(), 0, (int)stream.Length, this.Encoding);

          // Raise the Log event.
          this.OnLog(new DataEventArgs(data, null, null));

          return data;
        }
        catch (Exception e)
        {
          throw new DataException(new Data(stream.ToArray(), 0, (int)stream.Length, this.Encoding), strings.ReadToEndInnerExceptionText, e);
        }
      }
    }

    #endregion ReadToCount
    #endregion Reading and Writing

    #region Write

    #region WriteSync

    /// <summary>
    /// Writes the buffer to the remote system.
    /// </summary>
    /// <param name="buffer">The data to write.</param>
    /// <returns>The Data written.</returns>
    public Data Write(byte[] buffer)
    {
      return this.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Writes the string, encoded with the connection's encoding, to the remote system.
    /// </summary>
    /// <param name="data">The text to write.</param>
    public Data Write(String data)
    {
      return this.Write(this.Encoding.GetBytes(data));
    }

    /// <summary>
    /// Writes the specified number of bytes to the remote system.
    /// </summary>
    /// <param name="buffer">The data to write.</param>
    /// <param name="offset">The location in the buffer to begin reading the data.</param>
    /// <param name="count">The number of bytes to write.</param>
    public Data Write(byte[] buffer, int offset, int count)
    {
      if (this.Socket == null)
      {
        throw new SocketException(10057);
      }

      try
      {
        Stream stream = this.GetStream();
        // Write checks Socket first, so a null stream here means the connection closed between the
        // two checks.
        if (stream == null)
        {
          // Prevent any further attempts to read or write to this socket.
          return null;
        }

        // This should be the ultimate write to get write to the network socket.
        stream.Write(buffer, offset, count);

        Data data = new Data(buffer, offset, count, this.Encoding, null, DataDirection.Out);

        // Raise the Log event.
        this.OnLog(new DataEventArgs(data, null, null));

        return data;
      }
      catch (Exception)
      {
        // Any failed write closes the connection before rethrowing, so the object cannot be reused
        // for writes.
        this.Close();

        throw;
      }
    }

    #endregion WriteSync

    #region WriteAsync

    /// <summary>
    /// Writes the specified number of bytes to the remote system asynchronously.
    /// </summary>
    /// <param name="buffer">An array of the type BYTE.</param>
    /// <param name="offset">The location in the buffer to begin reading the data.</param>
    /// <param name="count">The number of bytes to write.</param>
    /// <param name="callback">Receives notification of success or failure.</param>
    /// <param name="state">User defined object passed back to the callback.</param>
    public void WriteAsync(byte[] buffer, int offset, int count, TcpAsyncCallback callback, object state)
    {
      Socket socket = this.Socket;
      if (socket == null)
      {
        throw new SocketException(10057); // Not currently connected.
      }

      // Log the response.
      Data data = new Data(buffer, offset, count, this.Encoding, null, DataDirection.Out);

      // Capture the bytes written rather than sending them.
      _baseStreamWrapper.CaptureWrites = true;

      // Pass the data through the stream (including SSL) to produce the bytes to send.
      Stream stream = this.GetStream();
      // With SSL this produces ciphertext of a different length than count, which is why the send
      // buffer is CapturedBuffer's full length rather than count.
      stream.Write(buffer, offset, count);

      // Must be reset before any other write, or later synchronous writes would be captured
      // instead of sent.
      _baseStreamWrapper.CaptureWrites = false;

      // Send the captured bytes.
      SocketAsyncEventArgs args = new SocketAsyncEventArgs();
      // The socket captured at the top is not used here; if Close ran in between, this.Socket is
      // null and the send throws.
      args.AcceptSocket = this.Socket; // Prevents "Operation aborted" error.
      args.SetBuffer(_baseStreamWrapper.CapturedBuffer, 0, _baseStreamWrapper.CapturedBuffer.Length);

      args.UserToken = new object[] { callback, state, data };

      // Attach the event handler.
      args.Completed += LocalPeer_WriteBytesAsync;

      // SendAsync returns false on synchronous completion, when Completed is never raised, so the
      // handler is called directly.
      if (args.AcceptSocket.SendAsync(args))
      {
      }
      else
      {
        LocalPeer_WriteBytesAsync(this, args);
        return;
      }
    }

    void LocalPeer_WriteBytesAsync(object sender, SocketAsyncEventArgs e)
    {
      // Get the real callback.
      TcpAsyncCallback callback = (e.UserToken as object[])[0] as TcpAsyncCallback;

      // Read the args user state.
      object state = (e.UserToken as object[])[1];

      // The data written.
      Data data = (e.UserToken as object[])[2] as Data;

      if (e.SocketError == SocketError.Success)
      {
        // Raise the Log event.
        this.OnLog(new DataEventArgs(data, null, null));

        // Callback.
        callback(this, data, null, state);
      }
      else
      {
        this.Close();

        // OperationAborted follows a local close, so no error is reported for it.
        if (e.SocketError != SocketError.OperationAborted)
        {
          // Callback.
          callback(this, null, new SocketException((int)e.SocketError), state);
        }
      }

      // Free resources.
      e.Dispose();
    }

    #endregion WriteAsync
    #endregion Write

    #region Task

    /// <summary>
    /// Shared adapter for connect, read and write tasks: routes a callback result or error into the
    /// TaskCompletionSource passed as state.
    /// </summary>
    private void BeginConnectCallback(TcpBase tcpClientSocket, Data data, Exception pEc, object state)
    {
      TaskCompletionSource<Data> tcsConnect = state as TaskCompletionSource<Data>;

      if (pEc != null)
      {
        tcsConnect.TrySetException(pEc);
      }
      else
      {
        tcsConnect.TrySetResult(data);
      }
    }

    #region Connect
    /// <summary>
    /// Connects to the session specified.
    /// </summary>
    /// <param name="session">The session to connect to.</param>
    public Task ConnectTaskAsync(TcpSession session)
    {
      TaskCompletionSource<Data> tcsConnect = new TaskCompletionSource<Data>();

      this.ConnectAsync(session, new TcpAsyncCallback(BeginConnectCallback), tcsConnect);

      return tcsConnect.Task;
    }
    #endregion Connect

    #region Authenticate

    /// <summary>
    /// Uses the specified client security options to asynchronously authenticate the server.
    /// </summary>
    /// <param name="security">Specifies certificate validation, certificate selection, certificate, protocol and revocation activities related to the connection.</param>
    [Obsolete("Use AuthenticateAsClientTaskAsync(TcpSession) instead.")]
    [SecuritySafeCritical]
    public Task AuthenticateAsClientTaskAsync(ClientSecurity security)
    {
      // Create the delegates.
      _sslStream = new SslStream(_baseStreamWrapper, true, security.ValidationCallback, security.SelectionCallback);

      // Run asynchronously.
      Task task = _sslStream.AuthenticateAsClientAsync(security.TargetHost, security.Certificates, security.Protocols, security.CheckCertificateRevocation);

      // Upgrade the base stream.
      _baseStream.innerStream = _sslStream;

      return task;
    }

    /// <summary>
    /// Uses the specified client security options to asynchronously authenticate the server.
    /// </summary>
    /// <param name="session">Specifies certificate validation, certificate selection, certificate, protocol and revocation activities related to the connection.</param>
    [SecuritySafeCritical]
    public Task AuthenticateAsClientTaskAsync(TcpSession session)
    {
      // Create the delegates.
      _sslStream = new SslStream(_baseStreamWrapper, true, session.Security.ValidationCallback, session.Security.SelectionCallback);

      // Run asynchronously.
      Task task = _sslStream.AuthenticateAsClientAsync(string.IsNullOrEmpty(session.Security.TargetHost) ? session.RemoteEndPoint.HostNameOrAddress : session.Security.TargetHost, session.Security.Certificates, session.Security.Protocols, session.Security.CheckCertificateRevocation);

      // Upgrade the base stream.
      _baseStream.innerStream = _sslStream;

      return task;
    }

    /// <summary>
    /// Uses the specified server security options to asynchronously authenticate the client.
    /// </summary>
    /// <param name="security">Specifies certificate validation, client certificate requirements, certificate, protocol and revocation activities related to the connection.</param>
    [SecuritySafeCritical]
    public Task AuthenticateAsServerTaskAsync(ServerSecurity security)
    {
      try
      {
        // Create the delegates.
        _sslStream = new SslStream(_baseStreamWrapper, true, security.ValidationCallback);

        // Async with no callback.
        Task task = _sslStream.AuthenticateAsServerAsync(security.Certificate, security.RequireClientCertificate, security.Protocols, security.CheckCertificateRevocation);

        // Upgrade the base stream.
        _baseStream.innerStream = _sslStream;

        return task;
      }
      catch (ObjectDisposedException x)
      {
        throw new Exception("Connection aborted prior to authentication.", x);
      }
    }

    #endregion Authenticate

    #region Read

    /// <summary>
    /// Reads the specified number of bytes.
    /// </summary>
    /// <param name="buffer">Receives the data read.</param>
    /// <param name="offset">Where to write in the buffer.</param>
    /// <param name="count">Number of bytes to read.</param>
    public Task<Data> ReadTaskAsync(byte[] buffer, int offset, int count)
    {
      TaskCompletionSource<Data> tcsRead = new TaskCompletionSource<Data>();

      this.ReadAsync(buffer, offset, count, new TcpAsyncCallback(BeginConnectCallback), tcsRead);

      return tcsRead.Task;
    }
    #endregion Read

    #region Write

    /// <summary>
    /// Writes the specified number of bytes.
    /// </summary>
    /// <param name="buffer">The data to write.</param>
    /// <param name="offset">Where to read from the buffer.</param>
    /// <param name="count">Number of bytes to write.</param>
    public Task<Data> WriteTaskAsync(byte[] buffer, int offset, int count)
    {
      TaskCompletionSource<Data> tcsWrite = new TaskCompletionSource<Data>();

      this.WriteAsync(buffer, offset, count, new TcpAsyncCallback(BeginConnectCallback), tcsWrite);

      return tcsWrite.Task;
    }
    #endregion Write

    #endregion Task

    #region IDisposable Members

    /// <summary>
    /// Releases all resources used by this <see cref="TcpBase"/>.
    /// </summary>
    /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
      // Later calls are ignored so the streams are not disposed twice.
      if (_boolDisposed)
      {
        return;
      }

      if (disposing)
      {
        // Release all managed resources.

        if (_baseStreamWrapper != null)
        {
          _baseStreamWrapper.Dispose();
        }
        _baseStreamWrapper = null;

        if (this.SslStream != null)
        {
          this.SslStream.Dispose();
        }
        this.SslStream = null;

        if (this.NetworkStream != null)
        {
          this.NetworkStream.Dispose();
        }
        this.NetworkStream = null;

        if (_baseStream != null)
        {
          _baseStream.Dispose();
        }
        _baseStream = null;
      }

      base.Dispose(disposing);
      _boolDisposed = true;
    }

    #endregion IDisposable Members
    #endregion Methods
  } //End class TcpBase
} //End namespace Briderix.Sockets
