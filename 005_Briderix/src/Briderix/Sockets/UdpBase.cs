/*
 * Wraps a UDP datagram socket: Open creates and configures the socket, then callers send and
 * receive in blocking form, through a callback, or as a Task, each result packed into a Datagram
 * that uses the component's Encoding. The socket lives in the inherited Socket property, which
 * Close and Open clear and which each operation checks first. The callback paths carry the
 * callback and state in the SocketAsyncEventArgs UserToken, and the Task methods are built on them
 * with TaskCompletionSource. Options set before Open are cached in the option object and pushed
 * onto each new socket.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Security.Permissions;
using System.Security;
using System.Threading.Tasks;

namespace Briderix.Sockets
{
	public class UdpBase : SocketBase
	{
		private readonly UdpSocketOption _socketOption;

		public UdpBase()
		{
			_socketOption = new UdpSocketOption(this);
		}

		public void Open(int port)
		{
			Open(new IPEndPoint(IPAddress.Any, port));
		}

		[SecuritySafeCritical]
		public void Open(System.Net.IPEndPoint localEP)
		{
			// Any earlier socket is closed first, so a second Open replaces the socket. The
			// endpoint is stored before creation because the new socket's address family is read
			// from it.
			Close();
			_socketOption.LocalEndPoint = localEP;

			Socket = new Socket(_socketOption.LocalEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			// Must run after the socket exists, since the option setters only write to a non-null
			// socket.
			_socketOption.ApplyOptions2();
		}

		[Description("Specifies fine control over socket operation.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public UdpSocketOption SocketOption { get { return _socketOption; } }

		public void Close()
		{
			if (Socket != null)
			{
				Socket socket = Socket;
				// The property is cleared before the close, so later checks treat the component as
				// closed even if Close throws.
				this.Socket = null;
				socket.Close();
			}
		}

		[SecuritySafeCritical]
		public void JoinMulticastGroup(IPAddress groupAddress)
		{
			// Joining with no socket throws a SocketException, while LeaveMulticastGroup just does
			// nothing in that case.
			if (Socket == null)
				throw new SocketException(10057);
			// An IPv6 group needs the IPv6 option level and IPv6MulticastOption; any other family
			// uses the IPv4 form.
			if (groupAddress.AddressFamily == AddressFamily.InterNetworkV6)
				Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, new IPv6MulticastOption(groupAddress));
			else
				Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(groupAddress));
		}

		public void LeaveMulticastGroup(IPAddress groupAddress)
		{
			if (Socket != null)
			{
				if (groupAddress.AddressFamily == AddressFamily.InterNetworkV6)
					Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.DropMembership, new IPv6MulticastOption(groupAddress));
				else
					Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, new MulticastOption(groupAddress));
			}
		}

		public Datagram Receive(byte[] buffer)
		{
			return Receive(buffer, 0, buffer.Length, SocketFlags.None);
		}

		[SecuritySafeCritical]
		public Datagram Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			EndPoint endpoint = null;
			try
			{
				// Not open gives null, the same result as error code 10004, so callers see null as
				// no datagram.
				if (Socket == null)
					return null;

				// The placeholder sender endpoint must match the socket's family; ReceiveFrom
				// replaces it with the real sender, which becomes the Datagram's endpoint.
				if (Socket.AddressFamily == AddressFamily.InterNetwork)
					endpoint = new IPEndPoint(IPAddress.Any, 0);
				else
					endpoint = new IPEndPoint(IPAddress.IPv6Any, 0);

				var length = Socket.ReceiveFrom(buffer, offset, size, socketFlags, ref endpoint);
				// Built from the caller's buffer, offset and received length; for example, a
				// 1024-byte buffer at offset 0 that gets a 20-byte packet yields length 20.
				return new Datagram(buffer, offset, length, Encoding, endpoint as System.Net.IPEndPoint);
			}
			catch (SocketException e)
			{
				if (e.ErrorCode == 10004) // Operation canceled, remote hanged-up
					return null;
				else
					throw;
			}
		}

		[SecuritySafeCritical]
		public void ReceiveAsync(byte[] buffer, int offset, int size, SocketFlags socketFlags, UdpAsyncCallback callback, object state)
		{
			try
			{
				if (Socket == null)
					throw new SocketException(10057);

				var args = new SocketAsyncEventArgs
				{
					AcceptSocket = this.Socket
				};
				args.SetBuffer(buffer, offset, size);
				// The callback sits at index 0 and the state at index 1; ReceiveAsyncCompleted
				// reads them back by these positions.
				args.UserToken = new[] { callback, state };

				if (Socket.AddressFamily == AddressFamily.InterNetwork)
					args.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
				else
					args.RemoteEndPoint = new IPEndPoint(IPAddress.IPv6Any, 0);

				args.Completed += ReceiveAsyncCompleted;

				// False means the receive finished synchronously, in which case Completed is not
				// raised, so the handler is called directly.
				bool async = args.AcceptSocket.ReceiveFromAsync(args);
				if (!async)
					ReceiveAsyncCompleted(this, args);
			}
			catch (Exception e)
			{
				// Failures while starting, including the not-open check, reach the caller through
				// the callback with a null datagram instead of being thrown.
				callback(this, null, e, state);
			}
		}

		private void ReceiveAsyncCompleted(Object sender, SocketAsyncEventArgs e)
		{
			UdpAsyncCallback callback = ((object[])e.UserToken)[0] as UdpAsyncCallback;
			object asyncState = ((object[])e.UserToken)[1];

			// Success passes the datagram, OperationAborted makes no callback at all, and any
			// other error is passed on as a SocketException.
			if (e.SocketError == SocketError.Success)
			{
				var datagram = new Datagram(e.Buffer, e.Offset, e.BytesTransferred, Encoding, e.RemoteEndPoint as System.Net.IPEndPoint);
				callback(this, datagram, null, asyncState);
			}
			else if (e.SocketError != SocketError.OperationAborted)
				callback(this, null, new SocketException((int)e.SocketError), asyncState);

			// Each call builds its own event args, which are disposed once the result is handed
			// over.
			e.Dispose();
		}

		public Datagram Send(string buffer, string hostNameOrAddress, int port)
		{
			return Send(Encoding.GetBytes(buffer), hostNameOrAddress, port);
		}

		public Datagram Send(byte[] buffer, string hostNameOrAddress, int port)
		{
			return Send(buffer, 0, buffer.Length, SocketFlags.None, new IPEndPoint(hostNameOrAddress, port));
		}

		public Datagram Send(string buffer, System.Net.IPEndPoint destination)
		{
			return Send(Encoding.GetBytes(buffer), destination);
		}

		public Datagram Send(byte[] buffer, System.Net.IPEndPoint destination)
		{
			return Send(buffer, 0, buffer.Length, SocketFlags.None, destination);
		}

		[SecuritySafeCritical]
		public void SendAsync(byte[] buffer, int offset, int count, SocketFlags socketFlags, System.Net.IPEndPoint destination, UdpAsyncCallback callback, object state)
		{
			try
			{
				if (Socket == null)
					throw new SocketException(10057);

				var args = new SocketAsyncEventArgs
				{
					AcceptSocket = this.Socket
				};
				args.SetBuffer(buffer, offset, count);
				args.UserToken = new[] { callback, state };
				// For sends the RemoteEndPoint is the destination, so SendAsyncCompleted reports a
				// Datagram carrying the destination, whereas the blocking Send reports the local
				// endpoint.
				args.RemoteEndPoint = destination;
				args.Completed += SendAsyncCompleted;

				bool async = args.AcceptSocket.SendToAsync(args);
				if (!async)
					SendAsyncCompleted(this, args);
			}
			catch (Exception e)
			{
				callback(this, null, e, state);
			}
		}

		private void SendAsyncCompleted(Object sender, SocketAsyncEventArgs e)
		{
			UdpAsyncCallback callback = ((object[])e.UserToken)[0] as UdpAsyncCallback;
			object asyncState = ((object[])e.UserToken)[1];

			if (e.SocketError == SocketError.Success)
			{
				var datagram = new Datagram(e.Buffer, e.Offset, e.BytesTransferred, Encoding, e.RemoteEndPoint as System.Net.IPEndPoint);
				callback(this, datagram, null, asyncState);
			}
			else if (e.SocketError != SocketError.OperationAborted)
				callback(this, null, new SocketException((int)e.SocketError), asyncState);

			e.Dispose();
		}

		[SecuritySafeCritical]
		public Datagram Send(byte[] buffer, int offset, int count, SocketFlags socketFlags, System.Net.IPEndPoint destination)
		{
			if (Socket == null)
				throw new SocketException(10057);

			int size = Socket.SendTo(buffer, offset, count, socketFlags, destination);
			// The size is the byte count SendTo reports, and the endpoint is the socket's local
			// one.
			return new Datagram(buffer, offset, size, Encoding, Socket.LocalEndPoint as System.Net.IPEndPoint);
		}

		private void TaskCallback(UdpBase owner, Datagram datagram, Exception e, object state)
		{
			// The state is the TaskCompletionSource passed in by the Task methods; the Try forms
			// make any later completion a no-op instead of an exception.
			var tcs = state as TaskCompletionSource<Datagram>;
			{
				if (e != null)
					tcs.TrySetException(e);
				else
					tcs.TrySetResult(datagram);
			}
		}

		/// <summary>
		/// The TaskCompletionSource travels as the callback state, and TaskCallback completes its
		/// Task with the datagram or the exception.
		/// </summary>
		public Task<Datagram> ReceiveTaskAsync(byte[] buffer, int offset, int size, SocketFlags socketFlags)
		{
			var tcs = new TaskCompletionSource<Datagram>();
			ReceiveAsync(buffer, offset, size, socketFlags, TaskCallback, tcs);
			return tcs.Task;
		}

		public Task<Datagram> SendTaskAsync(byte[] buffer, int offset, int count, SocketFlags socketFlags, System.Net.IPEndPoint destination)
		{
			var tcs = new TaskCompletionSource<Datagram>();
			SendAsync(buffer, offset, count, socketFlags, destination, TaskCallback, tcs);
			return tcs.Task;
		}
	}
}
