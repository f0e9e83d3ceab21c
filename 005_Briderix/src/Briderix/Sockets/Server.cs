/*
 * A TCP listener component that wraps each accepted socket in a Tcp connection and hands it to a
 * caller's callback. Start binds and listens, then begins a chain of asynchronous accepts in which
 * every completion issues the next accept before serving the one it got. Accepted connections join
 * Connections under a lock on that list and raise ConnectionsChanged. When a connection's state
 * turns to Closed it is removed and the event is raised again. Abort, which Dispose also calls,
 * closes the listener and then every open connection.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace Briderix.Sockets
{
	[Description("The Server component provides a framework for building high-performance server applications.")]
	[ToolboxItem(true)]
	[LicenseProvider(typeof(LicenseProvider))]
	public class Server : SocketBase
	{
		#region Declare public items

		/// <summary>
		/// Changed by accept completions and state-change handlers on other threads; those updates
		/// lock on the list itself, so outside readers should too.
		/// </summary>
		public List<Tcp> Connections = new List<Tcp>();

		/// <summary>
		/// Occurs when Connections list has changed.
		/// </summary>
		[Category("Marshaled Data")]
		[Description("Raised when the Connections list has changed.")]
		public event EventHandler<ConnectionsChangedEventArgs> ConnectionsChanged;

		#endregion

		#region Declare LOCAL options

		private int fBacklog = 5;

		#endregion

		public Server(IContainer container)
			: base()
		{
			if(container != null)
				container.Add(this);
		}

		public Server()
			: this(null)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing)
				Abort();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Closing the listener first stops new accepts. The loop then works on a copy, because
		/// closing a connection can raise StateChanged, which removes it from Connections.
		/// </summary>
		public void Abort()
		{
			this.Close();

			Tcp[] temp = this.Connections.ToArray();

			foreach(var item in temp)
			{
				// Errors are swallowed for each connection, so one failed close does not stop the
				// rest.
				try
				{
					Tcp connection = item as Tcp;

					if(connection != null)
					{
						if(connection.State != ConnectionState.Closed)
							item.Close();
					}
				}
				catch
				{
				}
			}
		}

		public void Close()
		{
			if(this.Socket != null)
				this.Socket.Close();

			this.Socket = null;
		}

		#region Declare PUBLIC options

		/// <summary>
		/// The maximum length of the pending connections queue.
		/// </summary>
		[Category("Configuration")]
		[Description("The maximum length of the pending connections queue.")]
		[DefaultValue(5)]
		public int Backlog
		{
			get
			{
				return fBacklog;
			}
			set
			{
				fBacklog = value;
			}
		}

		#endregion

		/// <summary>
		/// Start listening.
		/// </summary>
		public void Start(ConnectThreadStart callback, Int32 localPort, object state)
		{
			Start(callback, new IPEndPoint(System.Net.IPAddress.Any, localPort), state);
		}

		/// <summary>
		/// Start listening to localEP.
		/// </summary>
		public void Start(ConnectThreadStart callback, IPEndPoint localEP, object state)
		{
			this.Socket = new System.Net.Sockets.Socket(localEP.AddressFamily, System.Net.Sockets.SocketType.Stream,
				System.Net.Sockets.ProtocolType.IP);
			this.Socket.Bind(localEP);
			// Backlog is read here, so changing it later has no effect until the next Start.
			this.Socket.Listen(this.Backlog);
			// The PendingInvocation carries the callback and state to every accept in the chain as
			// the UserToken.
			this.ThCompleted(new PendingInvocation(callback, new object[] { state }));
		}

		#region Declare PRIVATE routines

		private void ThCompletedPooled(object boundobj)
		{
			// boundobj is { this, args }; the first element stands in for the event's sender.
			this.ThCompletedLocal((boundobj as object[])[0], (boundobj as object[])[1] as SocketAsyncEventArgs);
		}

		private void ThCompleted(object boundobj)
		{
			SocketAsyncEventArgs args = new SocketAsyncEventArgs();

			args.Completed += this.ThCompletedLocal;
			args.UserToken = boundobj;

			// AcceptAsync returns false when it finished synchronously and then does not raise
			// Completed, so the handler is queued on the thread pool.
			if(!this.Socket.AcceptAsync(args))
				ThreadPool.QueueUserWorkItem(this.ThCompletedPooled, new object[] { this, args });
		}

		private void ThCompletedLocal(object sender, SocketAsyncEventArgs e)
		{
			try
			{
				// On success, the next accept is started before this connection is handled, so the
				// listener keeps accepting while the callback runs. OperationAborted means the
				// listener was closed, which ends the chain. Any other error restarts the accept
				// and drops the socket it got.
				switch(e.SocketError)
				{
					case System.Net.Sockets.SocketError.Success:
						object o = e.UserToken;

						this.ThCompleted(o);
						break;
					case System.Net.Sockets.SocketError.OperationAborted:
						e.AcceptSocket.Close();
						e.Dispose();
						return;
					default:
						this.ThCompleted(e.UserToken);
						e.AcceptSocket.Close();
						e.Dispose();
						return;
				}

				Tcp newConnection = null;

				ConnectThreadStart callback = (e.UserToken as PendingInvocation).Target as ConnectThreadStart;
				object state = (e.UserToken as PendingInvocation).Arguments[0];

				newConnection = new Tcp(e.AcceptSocket);
				newConnection.StateChanged += this.ConnectionStateChanged;
				newConnection.Error += this.ThProcessingBgError;

				lock(this.Connections)
				{
					this.Connections.Add(newConnection);
				}

				this.OnConnectionsChanged(new ConnectionsChangedEventArgs(newConnection));

				// The callback runs on the accept completion thread; an exception from it reaches
				// the catch below.
				callback(newConnection, state);

				e.Dispose();
			}
			catch(Exception exc)
			{
				if(exc is SocketException)
				{
					// 10004 is the Winsock interrupted-call code and ends the handler quietly;
					// other exceptions go to the base class's Marshal.
					if((exc as SocketException).ErrorCode == 10004)
					{
						return;
					}
				}

				this.Marshal(exc);
			}
		}

		private void ThProcessingBgError(object sender, ErrorEventArgs e)
		{
			this.OnError(e);
		}

		/// <summary>
		/// Reacts only to Closed. Pulse wakes any thread waiting on the list through Monitor.Wait,
		/// and the event is raised after the lock is released.
		/// </summary>
		void ConnectionStateChanged(object sender, EventArgs e)
		{
			Tcp connection = sender as Tcp;
			if(connection != null)
			{
				if(connection.State == ConnectionState.Closed)
				{
					List<Tcp> connections = this.Connections;
					bool tookLock = false;

					try
					{
						System.Threading.Monitor.Enter(connections, ref tookLock);
						Connections.Remove(connection);
						System.Threading.Monitor.Pulse(this.Connections);
					}
					finally
					{
						if(tookLock)
							System.Threading.Monitor.Exit(connections);
					}

					this.OnConnectionsChanged(new ConnectionsChangedEventArgs(connection));
				}
			}
		}

		#endregion

		#region Declare protected methods.

		/// <summary>
		/// Raises the ConnectionsChanged event.
		/// </summary>
		protected virtual void OnConnectionsChanged(ConnectionsChangedEventArgs e)
		{
			this.RaiseEvent(ConnectionsChanged, e, false);
		}

		#endregion
	}

	#region EventArgs

	/// <summary>
	/// Carries the connection that was just added to or removed from Server.Connections.
	/// </summary>
	public class ConnectionsChangedEventArgs : EventArgs
	{
		private Tcp fConnection;

		internal ConnectionsChangedEventArgs(Tcp cn)
		{
			fConnection = cn;
		}

		public Tcp Connection
		{
			get
			{
				return fConnection;
			}
		}
	}

	#endregion
}
