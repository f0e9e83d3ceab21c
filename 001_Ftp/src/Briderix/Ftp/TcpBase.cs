using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;

namespace Briderix.Ftp
{
	/// <summary>
	/// <para>Provides a TCP Socket Session and Mutual Authentication.</para>
	/// </summary>
	public class TcpBase : SocketBase
	{
		
		private InteropStream m_interopStream;
		private ThreadStream m_threadStream;
		
		private EventHandler<DataEventArgs> m_dataRead;
		private EventHandler m_stateChanged;
		private EventHandler<DataEventArgs> m_log;

		private DateTime m_connectTime = DateTime.MinValue;
		private DateTime m_closeTime = DateTime.MinValue;
		private NetworkStream m_networkStream;
		private System.Net.IPEndPoint m_remoteEndPoint;
		private TcpSocketOption m_tcpSocketOption;
		private SslStream m_sslStream;
		private bool m_connectPending;
		private object[] m_connectState;
		private Timer m_timeout;
		private byte[] m_buffer;
		private bool m_isDisposing;

		internal TcpBase()
		{
			this.SocketOption = new TcpSocketOption(this);
		}
		
		/// <summary>
		/// <para>Initializes this Object.</para>
		/// </summary>
		/// <param name="socket">A System.Net.Sockets.Socket object that acts as the session.</param>
		internal TcpBase(Socket socket) : this()
		{
			// Wraps an already connected socket. No session is given, so no proxy negotiation
			// takes place.
			Socket = socket;
			InitializeClient(null);
		}
		
		/// <summary>
		/// <para>Fires the StateChanged event.</para>
		/// </summary>
		/// <param name="state">Value of the State Changed event.</param>
		internal void OnStateChanged(ConnectionState state)
		{
			OnStateChanged(new EventArgs());
		}
        
		/// <summary>
		/// <para>Raises the Data event with the marshaled data.</para>
		/// </summary>
		/// <param name="data">Value of the Marshaled Data.</param>
		/// <param name="message">Value of the Failure Message.</param>
		/// <param name="state">Value of the UserState.</param>
		public void Marshal(Data data, string message, object state)
		{
			OnDataRead(new DataEventArgs(data, message, state));
		}

		/// <summary>
		/// <para>Raises the Data event.</para>
		/// </summary>
		/// <param name="e">EventArgs to use.</param>
		protected virtual void OnDataRead(DataEventArgs e)
		{
			this.InvokeEventHandler(m_dataRead, e, true);
		}
		
		/// <summary>
		/// <para>Raised when the Marshal(Data data, string message, object state) is used.</para>
		/// </summary>
		[Description("Raised when Marshal(Data, string, object) is used.")]
		[Category("Marshaled Data")]
		public event EventHandler<DataEventArgs> Data
		{
			add
			{
				m_dataRead += value;
			}
			
			remove
			{
				m_dataRead -= value;
			}
		}

		/// <summary>
		/// <para>Raises the StateChanged event.</para>
		/// </summary>
		/// <param name="e">EventArgs to use.</param>
		protected virtual void OnStateChanged(EventArgs e)
		{
			this.InvokeEventHandler(m_stateChanged, e, false);
		}

		/// <summary>
		/// <para>Raised when the State property value changes.</para>
		/// </summary>
		[Description("Raised when the value of the State property changes.")]
		[Category("Property Changed")]
		public event EventHandler StateChanged
		{
			add
			{
				m_stateChanged += value;
			}
			
			remove
			{
				m_stateChanged -= value;
			}
		}

		/// <summary>
		/// <para>Raises the Log event with a copy of the data.</para>
		/// </summary>
		/// <param name="e">EventArgs to use.</param>
		protected virtual void OnLog(DataEventArgs e)
		{
			EventHandler<DataEventArgs> handler = this.m_log;
			
			if (handler == null)
			{
				return;
			}
			
			if (e.Data.Count <= 0)
			{
				return;
			}
			
			// Copied so handlers keep the bytes after the caller reuses its buffer. Empty data is
			// not logged.
			byte[] buffer = new byte[e.Data.Count];
			Array.Copy(e.Data.Buffer, e.Data.Offset, buffer, 0, e.Data.Count);
			
			this.InvokeEventHandler(m_log, new DataEventArgs(new Data(buffer, 0, e.Data.Count, e.Data.Encoding, e.Data.Delimiter, e.Data.Direction), null, null), false);
		}
		
		/// <summary>
		/// <para>Raised when there is a Data Read or Data Write.</para>
		/// </summary>
		[Description("Raised when data is read or written.")]
		[Category("Marshaled Data")]
		public event EventHandler<DataEventArgs> Log
		{
			add
			{
				m_log += value;
			}
			
			remove
			{
				m_log -= value;
			}
		}
		
		/// <summary>
		/// <para>Gets the current state of the connection.</para>
		/// </summary>
		[Browsable(false)]
		public ConnectionState State
		{
			get
			{
				SslStream sslStream = this.SslStream;
				
				// A created but not yet authenticated SslStream still reports Connected.
				if (sslStream != null && this.SslStream.IsAuthenticated)
				{
					return ConnectionState.ConnectedAndSecure;
				}
				
				if (this.NetworkStream != null)
				{
					return ConnectionState.Connected;
				}
				
				return ConnectionState.Closed;
			}
		}
		
		/// <summary>
		/// <para>Valides and authenticates the active connection.</para>
		/// </summary>
		/// <param name="security">Security object used to authenticate the host.</param>
		[SecuritySafeCritical]
		[Obsolete("Use AuthenticateAsClient(TcpSession) instead.", false)]
		public void AuthenticateAsClient(ClientSecurity security)
		{
			this.SslStream = new InteropSslStream(this.m_interopStream, true, security.ValidationCallback, security.SelectionCallback);
			this.SslStream.AuthenticateAsClient(security.TargetHost, security.Certificates, security.Protocols, security.CheckCertificateRevocation);
			this.m_threadStream.m_stream = this.SslStream;
			this.OnStateChanged(this.State);
		}

		/// <summary>
		/// <para>Valides and authenticates the active connection.</para>
		/// </summary>
		/// <param name="session">TcpSession object used to represent the
		/// Proxy Server and Host.</param>
		[SecuritySafeCritical]
		public void AuthenticateAsClient(TcpSession session)
		{
			this.SslStream = new InteropSslStream(this.m_interopStream, true, session.Security.ValidationCallback, session.Security.SelectionCallback);
			string targetHost;
			
			// With no TargetHost set, the name checked against the certificate is the destination
			// host, also when a proxy relays the connection.
			if (string.IsNullOrEmpty(session.Security.TargetHost))
			{
				targetHost = session.RemoteEndPoint.HostNameOrAddress;
			}
			else
			{
				targetHost = session.Security.TargetHost;
			}
			
			if (string.IsNullOrEmpty(targetHost))
			{
				throw new ArgumentNullException("Session.Security.TargetHost", "SslStream.AuthenticateAsClient() requires a targetHost be specified for certificate name matching and  SSL session caching.");
			}
			
			this.SslStream.AuthenticateAsClient(targetHost, session.Security.Certificates, session.Security.Protocols, session.Security.CheckCertificateRevocation);
			// The shared stream switches to TLS only after the handshake succeeds. A failed
			// handshake leaves traffic on the plain stream.
			this.m_threadStream.m_stream = this.SslStream;
			this.OnStateChanged(this.State);
		}

		/// <summary>
		/// <para>Gets the ticks since 12:00:00 midnight, January 1, 0001 that
		/// represents the date and time of the object's initialization.</para>
		/// </summary>
		[Browsable(false)]
		public DateTime ConnectTime
		{
			get
			{
				return m_connectTime;
			}
			
			private set
			{
				m_connectTime = value;
			}
		}

		/// <summary>
		/// <para>Gets the ticks since 12:00:00 midnight, January 1, 0001 that
		/// represents the date and time of the object's uninitialize.</para>
		/// </summary>
		[Browsable(false)]
		public DateTime CloseTime
		{
			get
			{
				return m_closeTime;
			}
			
			private set
			{
				m_closeTime = value;
			}
		}

		/// <summary>
		/// <para>Gets the underlying System.Net.Sockets.NetworkStream object.</para>
		/// </summary>
		[Browsable(false)]
		public NetworkStream NetworkStream
		{
			get
			{
				return m_networkStream;
			}
			
			private set
			{
				m_networkStream = value;
			}
		}

		/// <summary>
		/// <para>Gets the destination System.Net.IPEndPoint object.</para>
		/// </summary>
		[Browsable(false)]
		public System.Net.IPEndPoint RemoteEndPoint
		{
			get
			{
				return m_remoteEndPoint;
			}
			
			private set
			{
				m_remoteEndPoint = value;
			}
		}

		/// <summary>
		/// <para>Gets or sets the TcpSocketOption object.</para>
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Description("Exerts fine control over socket operation.")]
		public TcpSocketOption SocketOption
		{
			get
			{
				return m_tcpSocketOption;
			}
			
			set
			{
				m_tcpSocketOption = value;
			}
		}

		/// <summary>
		/// <para>Gets the System.Net.Security.SslStream object.</para>
		/// </summary>
		[Browsable(false)]
		public SslStream SslStream
		{
			get
			{
				return m_sslStream;
			}
			
			private set
			{
				m_sslStream = value;
			}
		}
		
		/// <summary>
		/// <para>Shuts down and reverts the active connection to
		/// its former, open, state.</para>
		/// </summary>
		public void ShutdownSsl()
		{
			SslStream sslStream = this.SslStream;
			sslStream.Flush();
			sslStream.Close();
			this.SslStream = null;
			// Later traffic goes in plain text over the same socket.
			this.m_threadStream.m_stream = this.m_interopStream;
			this.OnStateChanged(this.State);
		}

		/// <summary>
		/// <para>Blocks this execution thread until a connection is made.</para>
		/// </summary>
		/// <param name="session">TcpSession object used to represent the
		/// Proxy Server and Host.</param>
		public void Connect(TcpSession session)
		{
			this.Connect2(session, null, null);
		}
		
		/// <summary>
		/// <para>Asynchonous task that attempts to connect to the destination
		/// endpoint.</para>
		/// </summary>
		/// <param name="session">TcpSession object used to represent the
		/// Proxy Server and Host.</param>
		/// <param name="callback">A cancellable EventHandler object.</param>
		/// <param name="state">UserState object.</param>
		public void ConnectAsync(TcpSession session, TcpAsyncCallback callback, object state)
		{
			if (callback == null)
			{
				throw new ArgumentNullException("callback");
			}
			
			this.Connect2(session, callback, state);
		}
		
		[SecuritySafeCritical]
		private void Connect2(TcpSession session, TcpAsyncCallback callback, object state)
		{
			bool synchronous = callback == null;
			
			// Only one connect may be in flight per object. The flag is cleared in EndConnect or
			// TimedOut, or at the catch below if setup throws.
			if (this.m_connectPending)
			{
				throw new InvalidOperationException("A connect is currently pending on this Socket. Create a new Socket if parallel tasks are desired.");
			}
			
			this.m_connectPending = true;
			
			try
			{
				// With a proxy, TCP connects to the proxy. The real destination is only passed
				// later to Negotiate.
				IPEndPoint remoteEndPoint = session.Proxy.Type == ProxyType.None ? session.RemoteEndPoint : session.Proxy.RemoteEndPoint;
				
				// An IPv6 local endpoint forces an IPv6 socket. Clearing IPv6Only lets it reach
				// IPv4 destinations too. Platforms that reject the option are ignored, and the
				// socket stays IPv6-only.
				if (session.LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
				{
					this.Socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
					
					try
					{
						this.Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
					}
					catch
					{
					}
				}
				else
				{
					this.Socket = new Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					
					if (remoteEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
					{
						// This replaces the caller's session.LocalEndPoint with an IPv6 endpoint
						// so the bind below matches the socket's family.
						session.LocalEndPoint = new IPEndPoint(AddressFamily.InterNetworkV6);
						
						try
						{
							this.Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
						}
						catch
						{
						}
					}
				}
				
				this.SocketOption.LocalEndPoint = session.LocalEndPoint;
				this.SocketOption.Optimize();
				
				object[] connectState = new object[]
				{
					session, 
					callback, 
					state
				};
				this.m_connectState = connectState;
				
				// The timer is used only on the callback path with a positive timeout. Its period
				// equals its due time, so it keeps firing until EndConnect or TimedOut disposes it.
				if (session.ConnectTimeout > 0 && !synchronous)
				{
					this.m_timeout = new Timer(new TimerCallback(this.TimedOut), connectState, session.ConnectTimeout, session.ConnectTimeout);
				}
				
				// With no callback, no AsyncCallback is registered, and the synchronous branch
				// calls EndConnect itself.
				IAsyncResult asyncResult = this.Socket.BeginConnect(remoteEndPoint, callback == null ? null : new AsyncCallback(this.ConnectCallback), connectState);
				
				if (synchronous)
				{
					// ConnectTimeout is in milliseconds. A value of 0 does not wait, so unless the
					// connect has already finished it fails at once. A value of -1 waits without
					// limit.
					asyncResult.AsyncWaitHandle.WaitOne(session.ConnectTimeout);
					this.EndConnect(asyncResult);
				}
				else if (asyncResult.CompletedSynchronously)
				{
					this.EndConnect(asyncResult);
				}
			}
			
			catch
			{
				lock (this.SyncRoot)
				{
					this.m_connectState = null;
					
					this.DisposeTimeout();
				}
				
				try
				{
					this.Abort();
				}
				catch
				{
				}
				
				this.m_connectPending = false;
				throw;
			}
			
		}

		private void EndConnect(IAsyncResult ar)
		{
			lock (this.SyncRoot)
			{
				// A connect already reported as timed out is not reported again.
				if (ar.AsyncState != this.m_connectState)
				{
					return;
				}
				
				this.m_connectState = null;
				// Cleared first, so a new connect can be started even after this one fails.
				this.m_connectPending = false;
				
				// Disposed before anything else so the timer cannot report a timeout for a connect
				// that has already finished.
				this.DisposeTimeout();
			}
			
			TcpSession session = ((object[])ar.AsyncState)[0] as TcpSession;
			TcpAsyncCallback callback = ((object[])ar.AsyncState)[1] as TcpAsyncCallback;
			
			try
			{
				// IsCompleted is false only when the synchronous wait ran out. That becomes the
				// same error code the timer reports.
				if (ar.IsCompleted)
				{
					this.Socket.EndConnect(ar);
					this.InitializeClient(session);
					
					if (callback != null)
					{
						callback.Invoke(this, null, null, ((object[])ar.AsyncState)[2]);
					}
				}
				else
				{
					throw new SocketException(10060);
				}
			}
			catch (Exception ex)
			{
				// Failure aborts the socket, so State reads Closed. A blocking caller gets the
				// exception; a callback caller gets it as the third argument.
				this.Abort();
				
				if (callback == null)
				{
					throw;
				}
				
				callback.Invoke(this, null, ex, ((object[])ar.AsyncState)[2]);
			}
			
		}

		private void DisposeTimeout()
		{
			if (this.m_timeout != null)
			{
				this.m_timeout.Dispose();
				this.m_timeout = null;
			}
		}
		
		private void ConnectCallback(IAsyncResult ar)
		{
			// A connect that completed synchronously is ended by Connect2 itself.
			if (ar.CompletedSynchronously)
			{
				return;
			}
			
			this.EndConnect(ar);
		}
		
		private void TimedOut(object s)
		{
			TcpAsyncCallback tcpAsyncCallback = ((object[])s)[1] as TcpAsyncCallback;
			
			// Acts only if the connect has not finished. Abort may throw on a half-built socket,
			// and the callback is told of the timeout either way.
			lock (this.SyncRoot)
			{
				Socket socket = this.Socket;
				
				if (s != this.m_connectState || (socket != null && socket.Connected))
				{
					return;
				}
				
				this.m_connectState = null;
				this.m_connectPending = false;
				
				this.DisposeTimeout();
			}
			
			try
			{
				this.Abort();
			}
			catch
			{
			}
			
			tcpAsyncCallback.Invoke(this, null, new SocketException(10060), ((object[])s)[2]);
		}
		
		/// <summary>
		/// <para>Inializes a new TCP Session.</para>
		/// </summary>
		/// <param name="session">TcpSession object used to represent the
		/// Proxy Server and Host.</param>
		internal void InitializeClient(TcpSession session)
		{
			DateTime connectTime = DateTime.Now;
			this.ConnectTime = connectTime;
			
			this.RemoteEndPoint = this.Socket.RemoteEndPoint as System.Net.IPEndPoint;
			
			this.NetworkStream = new NetworkStream(this.Socket);
			this.m_interopStream = new InteropStream(this.NetworkStream);
			
			// Assigning the property to itself runs its setter again now that the socket exists.
			this.SocketOption.ReceiveTimeout = this.SocketOption.ReceiveTimeout;
			
			// All reads and writes go through this wrapper. TLS start and shutdown only swap its
			// inner stream.
			this.m_threadStream = new ThreadStream(this, this.m_interopStream);
			
			// Proxy negotiation runs over the plain stream before any TLS, and names
			// session.RemoteEndPoint as the destination.
			if (session != null && session.Proxy.Type != ProxyType.None)
			{
				ProxyBase proxy = null;
				
				switch (session.Proxy.Type)
				{
					
					case ProxyType.Http:
					
					proxy = new HttpProxy(session.Proxy);
					break;
					
					case ProxyType.Socks4:
					
					proxy = new Socks4Proxy(session.Proxy);
					break;
					
					case ProxyType.Socks5:
					
					proxy = new Socks5Proxy(session.Proxy);
					break;
					
					case ProxyType.Open:
					
					proxy = new OpenProxy(session.Proxy);
					break;
					
					case ProxyType.Site:
					
					proxy = new Site(session.Proxy);
					break;
					
					case ProxyType.User:
					
					proxy = new UserProxy(session.Proxy);
					break;
				}
				
				proxy.Negotiate(this.GetStream(), session.RemoteEndPoint, this.Encoding);
			}
			
			this.OnStateChanged(this.State);
		}
		
		/// <summary>
		/// <para>Closes all open connections on this socket.</para>
		/// </summary>
		public virtual void Close()
		{
			this.CloseInternal(false);
		}

		/// <summary>
		/// <para>Aborts all closable connections on this socket.</para>
		/// </summary>
		public void Abort()
		{
			this.CloseInternal(true);
		}

		private void CloseInternal(bool abortive)
		{
			// A second Close or Abort finds Socket null and does nothing.
			lock (this.SyncRoot)
			{
				if (this.Socket == null)
				{
					return;
				}
				
				this.CloseTime = DateTime.Now;
				
				// TLS is closed while the socket can still carry its final bytes. ShutdownSsl
				// raises StateChanged (Connected) before the final one (Closed).
				if (this.SslStream != null)
				{
					this.ShutdownSsl();
				}
				
				Socket sck = this.Socket;
				// Cleared before shutdown so Write and ReadAsync see no socket and throw instead
				// of using one that is closing.
				this.Socket = null;
				
				try
				{
					// The peer may already be gone, so shutdown errors are ignored.
					sck.Shutdown(SocketShutdown.Both);
				}
				catch (Exception)
				{
				}
				
				try
				{
					if (abortive)
					{
						// Linger on with a zero timeout makes Close reset the connection and drop
						// unsent data.
						LingerOption lingerOption = new LingerOption(true, 0);
						sck.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOption);
						sck.Close();
					}
					else
					{
						// Linger off lets Close return at once while the system finishes sending
						// in the background.
						LingerOption lingerOption = new LingerOption(false, 0);
						sck.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOption);
						sck.Close();
					}
				}
				catch
				{
				}
				finally
				{
					// Runs even if closing threw, so the streams are dropped and State reports
					// Closed.
					this.NetworkStream = null;
					this.m_interopStream = null;
					this.m_threadStream = null;
					this.OnStateChanged(this.State);
				}
			}
		}
		
		/// <summary>
		/// <para>Returns the stream used for reading and writing on this connection.</para>
		/// </summary>
		public virtual Stream GetStream()
		{
			// Null before a connect completes and after close.
			return this.m_threadStream;
		}
		
		private int Read2(byte[] buffer, int offset, int count)
		{
			Stream stream = this.GetStream();
			
			// Once closed there is no stream, so reads return 0 and look like end of data instead
			// of throwing.
			if (stream == null)
			{
				return 0;
			}
			
			return stream.Read(buffer, offset, count);
		}
		
		/// <summary>
		/// <para>Blocks this execution thread until 1 or more bytes is read.</para>
		/// </summary>
		/// <param name="buffer">An array of System.Byte bytes that is the storage
		/// location for the received data.</param>
		/// <param name="offset">A 32-bit value that specifies the starting location
		/// in buffer for receiving the bytes.</param>
		/// <param name="count">A 32-bit value that specifies the number
		/// of bytes to receive in buffer.</param>
		public Data Read(byte[] buffer, int offset, int count)
		{
			count = this.Read2(buffer, offset, count);
			
			// Null means no bytes: end of data, or no stream.
			if (count <= 0)
			{
				return null;
			}
			
			Data result = new Data(buffer, offset, count, this.Encoding);
			this.OnLog(new DataEventArgs(result, null, null));
			
			return result;
		}
		
		/// <summary>
		/// <para>Blocks this execution thread until 1 or more bytes is read.</para>
		/// </summary>
		/// <param name="buffer">An array of System.Byte bytes that is the storage
		/// location for the received data.</param>
		public Data Read(byte[] buffer)
		{
			return this.Read(buffer, 0, buffer.Length);
		}
		
		/// <summary>
		/// <para>Blocks this execution thread until specific string is read.</para>
		/// </summary>
		/// <param name="delimiter">String value to use as the delimiter.</param>
		public Data ReadToDelimiter(string delimiter)
		{
			return this.ReadToDelimiter(this.Encoding.GetBytes(delimiter));
		}
		
		/// <summary>
		/// <para>Blocks this execution thread until specific string byte is read.</para>
		/// </summary>
		/// <param name="delimiter">Array object of bytes that defines the delimiter.</param>
		public Data ReadToDelimiter(byte[] delimiter)
		{
			List<byte[]> list = new List<byte[]>();
			list.Add(delimiter);
			return this.ReadToDelimiter(list);
		}
		
		/// <summary>
		/// <para>Blocks this execution thread until specific string is read.</para>
		/// </summary>
		/// <param name="delimiters">String array to use as a delimiter.</param>
		public Data ReadToDelimiter(string[] delimiters)
		{
			List<byte[]> list = new List<byte[]>();
			
			foreach (string delimiter in delimiters)
			{
				list.Add(this.Encoding.GetBytes(delimiter));
			}
			
			return this.ReadToDelimiter(list);
		}

		/// <summary>
		/// <para>Blocks this execution thread until specific string is read.</para>
		/// </summary>
		/// <param name="delimiters">List object to use as the delimiter.</param>
		public Data ReadToDelimiter(List<byte[]> delimiters)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				try
				{
					// Reads one byte at a time so nothing past the delimiter is taken from the
					// stream; the next read starts right after it.
					byte[] buffer = new byte[1];
					int read = this.Read2(buffer, 0, 1);
					
					while (read != 0)
					{
						memoryStream.Write(buffer, 0, 1);
						// Fetched again after each Write because the MemoryStream may have
						// reallocated. Only indices below Length are valid.
						byte[] streamBuffer = memoryStream.GetBuffer();
						
						foreach (byte[] delimiter in delimiters)
						{
							if (memoryStream.Length >= delimiter.Length)
							{
								// The delimiter is compared against the tail. For example, with
								// "220 ok\r\n" (8 bytes) and a 2-byte delimiter, the comparison
								// starts at 6. An empty delimiter never matches. The first
								// delimiter in list order that matches wins, and the returned Data
								// includes it.
								long start = memoryStream.Length - delimiter.Length;
								
								for (int index = 0; index < delimiter.Length; index++)
								{
									if (streamBuffer[start + index] != delimiter[index])
									{
										break;
									}
									
									if (index == delimiter.Length - 1)
									{
										Data data = new Data(memoryStream.ToArray(), 0, (int)memoryStream.Length, this.Encoding, delimiter, DataDirection.In);
										this.OnLog(new DataEventArgs(data, null, null));
										return data;
									}
								}
							}
						}
						
						read = this.Read2(buffer, 0, 1);
					}
					
					// End of data before any delimiter. The bytes read so far travel with the
					// exception.
					throw new DataException(new Data(memoryStream.ToArray(), 0, (int)memoryStream.Length, this.Encoding, null, DataDirection.In), strings.ERR_DNF, null);
				}
				
				catch (Exception innerException)
				{
					throw new DataException(new Data(memoryStream.ToArray(), 0, (int)memoryStream.Length, this.Encoding, null, DataDirection.In), strings.ERR_NDT, innerException);
				}
			}
		}
		
		private bool IsSecurePending
		{
			get
			{
				int count;
				// Reads private SslStream fields by reflection, matching the names exactly as
				// written. The first layout checks the decrypted count, then the internal buffer
				// count. The fallback reaches InternalBufferCount through the SslState object. Any
				// nonzero count means bytes can be read without touching the socket.
				FieldInfo decryptedField = this.SslStream.GetType().GetField("_decryptedBytesCount", BindingFlags.Instance | BindingFlags.NonPublic);
				FieldInfo internalBufferField = this.SslStream.GetType().GetField("_internalBufferCount", BindingFlags.Instance | BindingFlags.NonPublic);
				
				if (decryptedField != null)
				{
					count = (int)decryptedField.GetValue(this.SslStream);
					
					if (internalBufferField != null && count == 0)
					{
						count = (int)internalBufferField.GetValue(this.SslStream);
					}
					
					return count != 0;
				}
				
				FieldInfo fieldInfo = typeof(InteropSslStream).GetField("_SslState", BindingFlags.Instance | BindingFlags.NonPublic);
				
				if (fieldInfo == null)
				{
					fieldInfo = typeof(InteropSslStream).GetField("_sslState", BindingFlags.Instance | BindingFlags.NonPublic);
				}
				
				object value = fieldInfo.GetValue(this.SslStream);
				object secureStream = value.GetType().GetProperty("SecureStream", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(value, null);
				count = (int)secureStream.GetType().GetProperty("InternalBufferCount", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(secureStream, null);
				return count != 0;
			}
		}

		/// <summary>
		/// <para>Begins an asynchonous read from the connected socket.</para>
		/// </summary>
		/// <param name="buffer">An array of System.Byte bytes that is the storage
		/// location for the received data.</param>
		/// <param name="offset">A 32-bit value that specifies the starting location
		/// in buffer for receiving the bytes.</param>
		/// <param name="count">A 32-bit value that specifies the number
		/// of bytes to receive in buffer.</param>
		/// <param name="callback">TcpAsyncCallback object that references the
		/// method to invoke when the read operation is complete.</param>
		/// <param name="state">A user-defined object that contains information
		/// about the read operation.</param>
		public void ReadAsync(byte[] buffer, int offset, int count, TcpAsyncCallback callback, object state)
		{
			Socket socket = this.Socket;
			
			if (socket == null)
			{
				throw new SocketException(10057);
			}
			
			SocketAsyncEventArgs socketAsyncEventArgs = new SocketAsyncEventArgs();
			socketAsyncEventArgs.AcceptSocket = this.Socket;
			socketAsyncEventArgs.UserToken = new object[]
			{
				callback,
				state,
				buffer,
				offset,
				count
			};
			socketAsyncEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(this.ReadComplete);
			
			// Without TLS the socket receives straight into the caller's buffer. With TLS the raw
			// bytes land in m_buffer, and ReadComplete reads them back through the SslStream.
			if (this.SslStream == null)
			{
				socketAsyncEventArgs.SetBuffer(buffer, offset, count);
				
				if (!socketAsyncEventArgs.AcceptSocket.ReceiveAsync(socketAsyncEventArgs))
				{
					this.ReadComplete(this, socketAsyncEventArgs);
				}
				
				return;
			}
			
			// If the interop stream already holds queued bytes, or the SslStream holds decrypted
			// or buffered bytes, the read is served at once and synchronously. A socket receive
			// here could wait for data that has already arrived.
			if ((this.m_interopStream != null && this.m_interopStream.AsyncDataAvailable) || this.IsSecurePending)
			{
				Data data = this.Read(buffer, offset, count);
				callback(this, data, null, state);
				return;
			}
			
			if (this.m_buffer == null)
			{
				// Allocated once and shared by every TLS receive on this object, so at most one
				// such receive can be outstanding at a time.
				this.m_buffer = new byte[16416];
			}
			
			socketAsyncEventArgs.SetBuffer(this.m_buffer, 0, this.m_buffer.Length);
			
			if (!socketAsyncEventArgs.AcceptSocket.ReceiveAsync(socketAsyncEventArgs))
			{
				this.ReadComplete(this, socketAsyncEventArgs);
			}
		}
		
		private void ReadComplete(object sender, SocketAsyncEventArgs e)
		{
			TcpAsyncCallback tcpAsyncCallback = (e.UserToken as object[])[0] as TcpAsyncCallback;
			object userState = (e.UserToken as object[])[1];
			byte[] buffer = (e.UserToken as object[])[2] as byte[];
			int offset = (int)(e.UserToken as object[])[3];
			int count = (int)(e.UserToken as object[])[4];
			
			try
			{
				// Once the connection is closed, a completed receive invokes no callback at all.
				if (this.Socket != null)
				{
					if (e.SocketError == SocketError.Success)
					{
						// Received bytes are queued into the interop stream and read back through
						// GetStream(). With TLS, the callback therefore gets decrypted bytes.
						this.m_interopStream.Queue(e.Buffer, e.Offset, e.BytesTransferred);
						Data data = this.Read(buffer, offset, count);
						tcpAsyncCallback(this, data, null, userState);
					}
					else
					{
						this.Close();
						
						// Pending operations finish with OperationAborted when this object closes
						// the socket. The callback is skipped so the closer does not also see an
						// error.
						if (e.SocketError != SocketError.OperationAborted)
						{
							tcpAsyncCallback(this, null, new SocketException((int)e.SocketError), userState);
						}
					}
				}
			}
			
			catch (Exception ex)
			{
				tcpAsyncCallback(this, null, ex, userState);
			}
			
			finally
			{
				// A task whose read ended with the connection got no callback, so it is cancelled.
				(userState as TaskCompletionSource<Data>)?.TrySetCanceled();

				// Each operation owns its own SocketAsyncEventArgs, so it is disposed here
				// whatever the outcome.
				e.Dispose();
			}
		}

		/// <summary>
		/// <para>Blocks this execution thread until the requested number of bytes is read.</para>
		/// </summary>
		/// <param name="buffer">An array of System.Byte bytes that is the storage
		/// location for the received data.</param>
		/// <param name="offset">A 32-bit value that specifies the starting location
		/// in buffer for receiving the bytes.</param>
		/// <param name="count">A 32-bit value that specifies the number
		/// of bytes to receive in buffer.</param>
		public Data ReadToCount(byte[] buffer, int offset, int count)
		{
			int remaining = count;
			
			try
			{
				int position = offset;
				// Keeps reading until count bytes have arrived or a read returns 0. For example,
				// count 10 might be filled by reads of 4 and then 6.
				int read = this.Read2(buffer, position, remaining);
				remaining -= read;
				position += read;
				
				while (read != 0 && remaining > 0)
				{
					read = this.Read2(buffer, position, remaining);
					remaining -= read;
					position += read;
				}
				
				if (remaining > 0)
				{
					throw new DataException(new Data(buffer, offset, count - remaining), strings.ERR_INC, null);
				}
				
				Data data = new Data(buffer, offset, count);
				this.OnLog(new DataEventArgs(data, null, null));
				return data;
			}
			
			catch (SystemException innerException)
			{
				throw new DataException(new Data(buffer, offset, count - remaining), strings.ERR_UTR, innerException);
			}
		}

		/// <summary>
		/// <para>Blocks this execution thread until the remote eof is read.</para>
		/// </summary>
		public Data ReadToEnd()
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				try
				{
					byte[] buffer = new byte[1024];
					int read = this.Read2(buffer, 0, buffer.Length);
					
					// Null means nothing arrived before the end of data, as distinct from a
					// non-empty result. Otherwise this blocks until the peer closes.
					if (read == 0)
					{
						return null;
					}
					
					while (read != 0)
					{
						memoryStream.Write(buffer, 0, read);
						read = this.Read2(buffer, 0, buffer.Length);
					}
					
					Data data = new Data(memoryStream.ToArray(), 0, (int)memoryStream.Length, this.Encoding);
					this.OnLog(new DataEventArgs(data, null, null));
					return data;
				}
				
				catch (Exception innerException)
				{
					throw new DataException(new Data(memoryStream.ToArray(), 0, (int)memoryStream.Length, this.Encoding), strings.ERR_UST, innerException);
				}
			}
		}
		
		/// <summary>
		/// <para>Blocks this execution thread until 1 or more bytes are written.</para>
		/// </summary>
		/// <param name="buffer">An array of System.Byte bytes that is the storage
		/// location for data to send.</param>
		public Data Write(byte[] buffer)
		{
			return this.Write(buffer, 0, buffer.Length);
		}
		
		/// <summary>
		/// <para>Blocks this execution thread until the string is written.</para>
		/// </summary>
		/// <param name="data">String data to send.</param>
		public Data Write(string data)
		{
			return this.Write(this.Encoding.GetBytes(data));
		}
		
		/// <summary>
		/// <para>Blocks this execution thread until 1 or more bytes are written.</para>
		/// </summary>
		/// <param name="buffer">An array of System.Byte bytes that is the storage
		/// location for data to send.</param>
		/// <param name="offset">A 32-bit value that specifies the starting location
		/// in buffer for data to send.</param>
		/// <param name="count">A 32-bit value that specifies the number
		/// of bytes to send in buffer.</param>
		public Data Write(byte[] buffer, int offset, int count)
		{
			if (this.Socket == null)
			{
				throw new SocketException(10057);
			}
			
			try
			{
				Stream stream = this.GetStream();
				
				if (stream == null)
				{
					return null;
				}
				
				stream.Write(buffer, offset, count);
				Data data = new Data(buffer, offset, count, this.Encoding, null, DataDirection.Out);
				this.OnLog(new DataEventArgs(data, null, null));
				return data;
			}
			
			catch (Exception)
			{
				// Any write failure closes the connection before rethrowing, so State then reads
				// Closed.
				this.Close();
				throw;
			}
		}
		
		/// <summary>
		/// <para>Begins an asynchonous write to the connected socket.</para>
		/// </summary>
		/// <param name="buffer">An array of System.Byte bytes that is the storage
		/// location for data to send.</param>
		/// <param name="offset">A 32-bit value that specifies the starting location
		/// in buffer for data to send.</param>
		/// <param name="count">A 32-bit value that specifies the number of bytes
		/// of data to be sent.</param>
		/// <param name="callback">TcpAsyncCallback object that references
		/// the method to invoke when the send operation is complete.</param>
		/// <param name="state">A user-defined object that contains information
		/// about the write operation.</param>
		public void WriteAsync(byte[] buffer, int offset, int count, TcpAsyncCallback callback, object state)
		{
			Socket socket = this.Socket;
			
			if (socket == null)
			{
				throw new SocketException(10057);
			}
			
			Data data = new Data(buffer, offset, count, null, null, DataDirection.Out);
			// The send below takes its bytes from m_interopStream.Buffer, so the stream write must
			// run while IsProcessing is set. With TLS active, that write goes through the
			// SslStream first. The Data reported to the callback is always the caller's plaintext
			// range, not the bytes put on the wire.
			this.m_interopStream.IsProcessing = true;
			
			Stream stream = this.GetStream();
			stream.Write(buffer, offset, count);
			
			this.m_interopStream.IsProcessing = false;
			SocketAsyncEventArgs socketAsyncEventArgs = new SocketAsyncEventArgs();
			socketAsyncEventArgs.AcceptSocket = this.Socket;
			// The whole interop buffer, from 0 to its Length, is sent in one SendAsync.
			socketAsyncEventArgs.SetBuffer(this.m_interopStream.Buffer, 0, this.m_interopStream.Buffer.Length);
			socketAsyncEventArgs.UserToken = new object[]
			{
				callback,
				state,
				data
			};
			socketAsyncEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(this.WriteComplete);
			
			if (!socketAsyncEventArgs.AcceptSocket.SendAsync(socketAsyncEventArgs))
			{
				this.WriteComplete(this, socketAsyncEventArgs);
			}
		}
		
		private void WriteComplete(object sender, SocketAsyncEventArgs e)
		{
			TcpAsyncCallback tcpAsyncCallback = (e.UserToken as object[])[0] as TcpAsyncCallback;
			object userState = (e.UserToken as object[])[1];
			Data data = (e.UserToken as object[])[2] as Data;
			
			if (e.SocketError == SocketError.Success)
			{
				this.OnLog(new DataEventArgs(data, null, null));
				tcpAsyncCallback(this, data, null, userState);
			}
			else
			{
				this.Close();
				
				if (e.SocketError != SocketError.OperationAborted)
				{
					tcpAsyncCallback(this, null, new SocketException((int)e.SocketError), userState);
				}
			}
			
			e.Dispose();
		}

		private void CompletionSource(TcpBase socket, Data result, Exception e, object state)
		{
			TaskCompletionSource<Data> taskCompletionSource = state as TaskCompletionSource<Data>;
			
			if (e != null)
			{
				// TrySet is used so that a second report for the same operation is ignored instead
				// of throwing.
				taskCompletionSource.TrySetException(e);
				return;
			}
			
			taskCompletionSource.TrySetResult(result);
		}
		
		/// <summary>
		/// <para>Async connect method using the Task Pattern.</para>
		/// </summary>
		/// <param name="session">TcpSession object used to represent the
		/// Proxy Server and Host.</param>
		public Task ConnectTaskAsync(TcpSession session)
		{
			TaskCompletionSource<Data> taskCompletionSource = new TaskCompletionSource<Data>();
			this.ConnectAsync(session, new TcpAsyncCallback(this.CompletionSource), taskCompletionSource);
			// The task completes with null Data on success.
			return taskCompletionSource.Task;
		}
		
		/// <summary>
		/// <para>Async authenticate method using the Task Pattern.</para>
		/// </summary>
		/// <param name="security">Security object used to authenticate the host.</param>
		[SecuritySafeCritical]
		[Obsolete("Use AuthenticateAsClientTaskAsync(TcpSession) instead.", false)]
		public Task AuthenticateAsClientTaskAsync(ClientSecurity security)
		{
			try
			{
				// If the assert fails, that is ignored and the handshake proceeds anyway.
				new SecurityPermission(SecurityPermissionFlag.ControlPrincipal | SecurityPermissionFlag.UnmanagedCode).Assert();
			}
			
			catch
			{
			}
			
			this.SslStream = new InteropSslStream(this.m_interopStream, true, security.ValidationCallback, security.SelectionCallback);
			Task task = this.SslStream.AuthenticateAsClientAsync(security.TargetHost, security.Certificates, security.Protocols, security.CheckCertificateRevocation);
			this.m_threadStream.m_stream = this.SslStream;
			return task;
		}

		/// <summary>
		/// <para>Async authenticate method using the Task Pattern.</para>
		/// </summary>
		/// <param name="session">TcpSession object used to represent the
		/// Proxy Server and Host.</param>
		[SecuritySafeCritical]
		public Task AuthenticateAsClientTaskAsync(TcpSession session)
		{
			try
			{
				new SecurityPermission(SecurityPermissionFlag.ControlPrincipal | SecurityPermissionFlag.UnmanagedCode).Assert();
			}
			
			catch
			{
			}
			
			this.SslStream = new InteropSslStream(this.m_interopStream, true, session.Security.ValidationCallback, session.Security.SelectionCallback);
			string targetHost = session.Security.TargetHost;
			
			if (string.IsNullOrEmpty(targetHost))
			{
				targetHost = session.RemoteEndPoint.HostNameOrAddress;
			}
			
			Task task = this.SslStream.AuthenticateAsClientAsync(targetHost, session.Security.Certificates, session.Security.Protocols, session.Security.CheckCertificateRevocation);
			// The shared stream switches to the SslStream before the handshake task completes, and
			// no StateChanged is raised. An empty TargetHost falls back as in the blocking overload.
			this.m_threadStream.m_stream = this.SslStream;
			return task;
		}

		/// <summary>
		/// <para>Async read method using the Task Pattern.</para>
		/// </summary>
		/// <param name="buffer">An array of System.Byte bytes that is the storage
		/// location for the received data.</param>
		/// <param name="offset">A 32-bit value that specifies the starting location
		/// in buffer for receiving the bytes.</param>
		/// <param name="count">A 32-bit value that specifies the number
		/// of bytes to receive in buffer.</param>
		public Task<Data> ReadTaskAsync(byte[] buffer, int offset, int count)
		{
			TaskCompletionSource<Data> taskCompletionSource = new TaskCompletionSource<Data>();
			this.ReadAsync(buffer, offset, count, new TcpAsyncCallback(this.CompletionSource), taskCompletionSource);
			return taskCompletionSource.Task;
		}
		
		/// <summary>
		/// <para>Async write method using the Task Pattern.</para>
		/// </summary>
		/// <param name="buffer">An array of System.Byte bytes that is the storage
		/// location for data to send.</param>
		/// <param name="offset">A 32-bit value that specifies the starting location
		/// in buffer for data to send.</param>
		/// <param name="count">A 32-bit value that specifies the number
		/// of bytes to send in buffer.</param>
		public Task<Data> WriteTaskAsync(byte[] buffer, int offset, int count)
		{
			TaskCompletionSource<Data> taskCompletionSource = new TaskCompletionSource<Data>();
			this.WriteAsync(buffer, offset, count, new TcpAsyncCallback(this.CompletionSource), taskCompletionSource);
			return taskCompletionSource.Task;
		}
		
		/// <summary>
		/// <para>Releases all resources used by this TcpBase.</para>
		/// </summary>
		/// <param name="disposing"><para>Should always be set to true.</para></param>
		protected override void Dispose(bool disposing)
		{
			// The flag is set only after base.Dispose, so repeated calls return early.
			if (this.m_isDisposing)
			{
				return;
			}
			
			if (disposing)
			{
				if (this.m_interopStream != null)
				{
					this.m_interopStream.Dispose();
				}
				
				this.m_interopStream = null;
				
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
				
				if (this.m_threadStream != null)
				{
					this.m_threadStream.Dispose();
				}
				
				this.m_threadStream = null;
			}
			
			base.Dispose(disposing);
			this.m_isDisposing = true;
		}
	}
}
