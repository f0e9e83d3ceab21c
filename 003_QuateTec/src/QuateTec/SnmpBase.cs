using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Text;
using System.Net.Security;
using System.ComponentModel;
using System.Security;
using System.Security.Permissions;

namespace QuateTec
{
	using Briderix.Sockets;

	/// <summary>
	/// Provides a base (non-visual) component for an SNMP agent or network management station.
	/// </summary>
	public class SnmpBase : SocketBase
	{
		private bool isAddressMapping;
		private RemoteCertificateValidationCallback validationCallback;
		private Transport transport;
		private int dtlsReceiveTimeout;
		private X509Certificate2Collection clientCertificateChain;
		private X509Certificate2Collection serverCertificateChain;
		private bool fipsMode;
		internal DtlsListener dtlsSocket;

		/// <summary>
		/// View-based Access Control Model (VACM) settings that must be shared by all agents and network management stations.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public SessionSecurity Security = new SessionSecurity(Encoding.ASCII.GetBytes("Briderix.PowerSNMP"));

		/// <summary>
		/// MIB nodes manageable via SNMP.
		/// </summary>
		public readonly MibNodes Mib = new MibNodes();
		internal SnmpBase()
		{
			this.DTLSReceiveTimeout = 1000;
			this.Transport = Transport.UDP;
			this.ValidationCallback = null;
		}
		/// <summary>
		/// Callback that defines validation of remote X509 certificates encountered by DTLS transport.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public RemoteCertificateValidationCallback ValidationCallback { get => validationCallback; set => validationCallback = value; }
		/// <summary>
		/// network transport to use for SNMPv3 messages
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Transport Transport { get => transport; set => transport = value; }
		/// <summary>
		/// timeout period in milliseconds used by DTLS transport's receive function
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int DTLSReceiveTimeout { get => dtlsReceiveTimeout; set => dtlsReceiveTimeout = value; }
		/// <summary>
		/// client certificate chain used when sending notifications over DTLS transport
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public X509Certificate2Collection ClientCertificateChain { get => clientCertificateChain; set => clientCertificateChain = value; }
		/// <summary>
		/// server certificate chain used by DTLS transport when receiving messages
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public X509Certificate2Collection ServerCertificateChain { get => serverCertificateChain; set => serverCertificateChain = value; }
		/// <summary>
		/// Uses FIPS-140 compliant implementations when encoding and exchanging messages.
		/// </summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool FipsMode { get => fipsMode; set => fipsMode = value; }
		/// <summary>
		/// Asserts unmanaged-code permission so callers running with partial trust can still set
		/// socket options; failure to assert is ignored and the call proceeds under the caller's
		/// own permissions.
		/// </summary>
		[SecuritySafeCritical]
		internal void SetSocketOptionInt(SocketOptionLevel level, SocketOptionName name, int value)
		{
			try {
				new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
			} catch { }
			Socket.SetSocketOption(level, name, value);
		}

		[SecuritySafeCritical]
		internal void SetSocketOptionObject(SocketOptionLevel level, SocketOptionName name, object value)
		{
			try {
				new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
			} catch { }
			Socket.SetSocketOption(level, name, value);
		}

		[SecuritySafeCritical]
		internal void SetSocketOptionBool(SocketOptionLevel level, SocketOptionName name, bool value)
		{
			try {
				new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
			} catch { }
			Socket.SetSocketOption(level, name, value);
		}

		[SecuritySafeCritical]
		internal void SetSocketOptionBytes(SocketOptionLevel level, SocketOptionName name, byte[] value)
		{
			try {
				new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Assert();
			} catch { }
			Socket.SetSocketOption(level, name, value);
		}
		/// <summary>
		/// Shared by every instance because it is static: the cached IPv4 agent address for SNMPv1
		/// traps, reset to empty whenever any instance opens or closes so it is recomputed for the
		/// new binding.
		/// </summary>
		private static string ipAddress = string.Empty;

		/// <summary>
		/// Opens a socket and binds it to the local endpoint.
		/// </summary>
		/// <param name="localEP">local endpoint</param>
		/// <param name="acceptBroadcast">whether to accept 0.0.0.0 datagrams</param>
		[SecuritySafeCritical]
		public void Open(System.Net.IPEndPoint localEP, bool acceptBroadcast)
		{
			Open(localEP, acceptBroadcast, false);
		}
		/// <summary>
		/// Opens a socket, binds it to the local endpoint and activates IPv4 over IPv6.
		/// </summary>
		/// <param name="localEP">local endpoint</param>
		/// <param name="acceptBroadcast">whether to accept 0.0.0.0 datagrams</param>
		/// <param name="dualMode">whether to allow both an IPv4 and IPv6 transports</param>
		[SecuritySafeCritical]
		public void Open(System.Net.IPEndPoint localEP, bool acceptBroadcast, bool dualMode)
		{
			try {
				// Windows versions with major version below 6 cannot clear IPv6Only, so dual mode
				// is refused before any socket is created.
				if (dualMode && Environment.OSVersion.Platform == PlatformID.Win32NT &&
					Environment.OSVersion.Version.Major < 6)
					throw new PlatformNotSupportedException("Dual mode sockets are not supported by this version of Windows.");
				if (localEP.Address.ToString().StartsWith("::ffff") && acceptBroadcast)
					throw new ArgumentException("acceptBroadcast must be false when using an IPv4-mapped IPv6 address.", "acceptBroadcast");
				// Dual mode works only on an IPv6 socket, since IPv6Only is an IPv6-level option.
				if (localEP.AddressFamily == AddressFamily.InterNetwork && dualMode)
					throw new ArgumentException("Dual mode requires an IPv6 local endpoint.", "dualMode");

				try {
					new SocketPermission(PermissionState.Unrestricted).Assert();
				} catch { }
				// Any previous socket and DTLS listener are released first so reopening never
				// leaks the old binding.
				Close();
				Socket = new Socket(localEP.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
				if (dualMode) {
					// Clearing IPv6Only lets one socket accept IPv4 peers as mapped addresses;
					// isAddressMapping then lets Send skip the family check for IPv4 destinations.
					Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
					isAddressMapping = true;
					try {
						// Packet information is optional here; platforms that reject it on a
						// dual-mode socket still open.
						Socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
					} catch { }
				}
				// Broadcast and multicast options are set after Bind, on the bound socket.
				Socket.Bind(localEP);
				if (acceptBroadcast) {
					Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
					if (localEP.AddressFamily == AddressFamily.InterNetworkV6)
						Socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, new IPv6MulticastOption(IPAddress.Parse("FF02::1")));
				}
				ipAddress = String.Empty;
			}
			catch {
				// On any failure the partly built socket is closed before rethrowing, leaving
				// IsActive false.
				Close();
				throw;
			}
		}
		/// <summary>
		/// Creates a report message in response to a request message.
		/// </summary>
		/// <param name="request">request that prompted the report message</param>
		/// <returns>report message</returns>
		public ResponseMessage CreateResponse(RequestMessage request)
		{
			if (request.Version == SnmpVersion.Three) {
				// A report is produced only for UDP; over DTLS an ordinary response is always
				// built, and a null report also falls back to it.
				if (this.Transport == Transport.UDP) {
					ReportMessage report = Security.AuthoritativeEngine.CreateReport(request);
					if (report != null)
						return report;
				}
			}
			return new ResponseMessage(request, this);
		}
		/// <summary>
		/// Receives a datagram from the socket.
		/// </summary>
		/// <returns>received message</returns>
		[SecuritySafeCritical]
		public MessageBase Receive()
		{
			try {
				new SocketPermission(PermissionState.Unrestricted).Assert();
			} catch { }
			MessageBase response = null;
			// 64000 bytes covers the largest UDP payload this receive expects; a larger datagram
			// raises a SocketException from ReceiveFrom.
			byte[] buffer = new byte[64000];
			byte[] data = buffer;
			EndPoint remoteEP = new System.Net.IPEndPoint(0, 0);
			int size;
			if (Transport == Transport.DTLS) {
				// The DTLS listener is created lazily on the first receive and wraps the current
				// socket, so Open must come before Receive.
				if (dtlsSocket == null)
					dtlsSocket = new DtlsListener(Socket, ServerCertificateChain, ValidationCallback, null, new ErrorCallback(Marshal), dtlsReceiveTimeout, fipsMode, new object[2]);
				while ((size = dtlsSocket.ReceiveFrom(data, 0, data.Length, ref remoteEP)) <= 0) ;
			}
			else
				size = Socket.ReceiveFrom(data, ref remoteEP);

			response = MessageBase.Create(new Segment(data, 0, size), (System.Net.IPEndPoint)remoteEP, null, this);
			response.Origin = (System.Net.IPEndPoint)remoteEP;
			response.Destination = Socket.LocalEndPoint as System.Net.IPEndPoint;
			response.DeliveryStatus = DeliveryStatus.Received;
			RaiseLog(response);
			return response;
		}
		/// <summary>
		/// Initiates an asynchronous operation to receive a datagram from the socket.
		/// </summary>
		/// <param name="args">contains values for the buffer, remote end point, status, etc.</param>
		[SecuritySafeCritical]
		internal void ReceiveAsync(SocketAsyncEventArgs args)
		{
			try {
				new SocketPermission(PermissionState.Unrestricted).Assert();
			} catch { }
			// Each receive gets a fresh buffer because the previous one is still being parsed
			// after the next receive is posted.
			byte[] buffer = new byte[65536];
			byte[] data = buffer;
			args.SetBuffer(data, 0, data.Length);
			args.RemoteEndPoint = new System.Net.IPEndPoint((Socket.LocalEndPoint as System.Net.IPEndPoint).Address, 0);
			// A false return means the receive completed synchronously and Completed will not
			// fire, so the handler is called directly.
			if (!args.AcceptSocket.ReceiveFromAsync(args))
				OnReceiveCompleted(this, args);
		}
		/// <summary>
		/// Callback invoked when an asynchronous operation to receive a datagram is completed.
		/// </summary>
		/// <param name="sender">socket</param>
		/// <param name="args">contains values for the buffer, remote end point, status, etc.</param>
		protected void OnReceiveCompleted(object sender, SocketAsyncEventArgs args)
		{
			try {
				// Buffer, byte count and sender are captured before ReceiveAsync reuses args and
				// overwrites them.
				var data = args.Buffer; var received = args.BytesTransferred; var remoteEP = args.RemoteEndPoint as System.Net.IPEndPoint;
				var error = args.SocketError;
				// ConnectionReset is treated as recoverable: on Windows a UDP socket reports it
				// after an ICMP port-unreachable, and without re-posting, reception would stop.
				if (args.SocketError == SocketError.Success || args.SocketError == SocketError.ConnectionReset)
					ReceiveAsync(args);
				else
					args.Dispose();

				if (error == SocketError.Success) {
					var response = MessageBase.Create(new Segment(data, 0, received), remoteEP, null, this);
					response.Destination = Socket.LocalEndPoint as System.Net.IPEndPoint;
					response.DeliveryStatus = DeliveryStatus.Received;
					RaiseLog(response);
					// UserToken holds two items: the handler delegate, which decides whether this
					// is a manager or an agent, and the user state passed to it.
					if ((args.UserToken as object[])[0] is NotificationReceived) {
						((args.UserToken as object[])[0] as NotificationReceived).Invoke(this as Manager, response, (args.UserToken as object[])[1]);
					}
					else if ((args.UserToken as object[])[0] is RequestReceived) {
						if (response is RequestMessage)
							((args.UserToken as object[])[0] as RequestReceived).Invoke(this as Agent, response as RequestMessage, (args.UserToken as object[])[1]);
					}
				}
				else if (error != SocketError.OperationAborted)
					Marshal(new SocketException((int)error));
			}
			catch (Exception ex) { Marshal(ex); }
		}
		internal void ReceiveDtlsLoop(object[] args)
		{
			try {
				byte[] data = new byte[64000];
				EndPoint remoteEP = new System.Net.IPEndPoint(0, 0);
				int size = dtlsSocket.ReceiveFrom(data, 0, 64000, ref remoteEP);
				MessageBase response = null;
				// A negative size means nothing was received, and the call returns without raising
				// any callback.
				if (size > -1)
				{
					var temp = data;
					response = MessageBase.Create(new Segment(temp, 0, size), remoteEP as System.Net.IPEndPoint, null, this);
					response.Destination = Socket.LocalEndPoint as System.Net.IPEndPoint;
					response.DeliveryStatus = DeliveryStatus.Received;
					RaiseLog(response);
					if (args[0] is NotificationReceived) {
						(args[0] as NotificationReceived).Invoke(this as Manager, response, args[1]);
					}
					else if (args[0] is RequestReceived) {
						if (response is RequestMessage)
							(args[0] as RequestReceived).Invoke(this as Agent, response as RequestMessage, args[1]);
					}
				}
			}
			catch (Exception ex) {
				Marshal(ex);
			}
		}

		/// <summary>
		/// Gets whether the instance is open.
		/// </summary>
		[Browsable(false)]
		public bool IsActive { get { return Socket != null; } }
		/// <summary>
		/// Sends a datagram to a host.
		/// </summary>
		/// <param name="message">message to send</param>
		/// <param name="remoteEP">remote endpoint</param>
		/// <returns>number of bytes sent</returns>
		[SecuritySafeCritical]
		public int Send(MessageBase message, System.Net.IPEndPoint remoteEP)
		{
			if (message == null) return 0;
			try {
				new SocketPermission(PermissionState.Unrestricted).Assert();
			} catch { }
			// An unopened instance opens automatically on the wildcard address of the
			// destination's family, with broadcast enabled.
			if (Socket == null)
				Open(new IPEndPoint(remoteEP.AddressFamily), true);
			else if (Socket.LocalEndPoint.AddressFamily != remoteEP.AddressFamily)
				if (!isAddressMapping)
					throw new ArgumentException("Address family of destination does not match address family of socket.", "remoteEP",
						new SocketException((int)SocketError.Fault));
			message.Origin = Socket.LocalEndPoint as System.Net.IPEndPoint;
			message.Destination = remoteEP;
			message.DeliveryStatus = DeliveryStatus.Sent;
			if (message is Trap1Message) {
				var trap1 = (Trap1Message)message;
				if (trap1.AgentAddress == "0.0.0.0") {
					if (ipAddress == string.Empty) {
						var ep = Socket.LocalEndPoint as System.Net.IPEndPoint;
						if (ep.AddressFamily != AddressFamily.InterNetwork)
							ipAddress = "0.0.0.0";
						else if (ep.Address.ToString() != "0.0.0.0")
							ipAddress = ep.Address.ToString();
						else {
							var entry = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
							ipAddress = "0.0.0.0";
							foreach (IPAddress ip in entry.AddressList)
								if (ip.AddressFamily == AddressFamily.InterNetwork) {
									ipAddress = ip.ToString();
									break;
								}
						}
					}
					trap1.AgentAddress = ipAddress;
				}
			}
			else if (message.Version == SnmpVersion.Three) {
				// Only responses and v2 traps are sent by this engine as authoritative, so they
				// are stamped with the local engine's ID, time and boots.
				if (message.GetType() == typeof(ResponseMessage) || message is Trap2Message) {
					var standard = (StandardMessage)message;
					if (Transport == Transport.UDP)
						standard.Security.Model = SecurityModel.USM;
					else
						standard.Security.Model = SecurityModel.TSM;
					standard.Security.EngineId = this.Security.AuthoritativeEngine.Id;
					standard.Security.EngineTime = this.Security.AuthoritativeEngine.Time;
					standard.Security.EngineBoots = this.Security.AuthoritativeEngine.Boots;
				}
			}
			// StandardMessage encoding honors FipsMode; other messages use their own encoding.
			var encoding = new byte[0];
			if (message is StandardMessage)
				encoding = (message as StandardMessage).Encode(FipsMode);
			else
				encoding = message.Encode();
			switch (Transport) {
				case Transport.UDP:
					var args = new SocketAsyncEventArgs();
					args.SetBuffer(encoding, 0, encoding.Length);
					args.RemoteEndPoint = remoteEP;
					args.Completed += SendAsyncCompleted;
					// A false return means the send finished synchronously and SendAsyncCompleted
					// will not run, so args is disposed here and any error goes unreported.
					if (!Socket.SendToAsync(args)) {
						args.Dispose();
					}
					break;
				case Transport.DTLS:
					if (message is Trap2Message || message is Trap1Message) {
						// Over DTLS, traps go from a new ephemeral socket in a one-off client
						// session signed with ClientCertificateChain, and Origin is updated to
						// that socket.
						var sender = new Socket(remoteEP.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
						sender.Bind(new System.Net.IPEndPoint(remoteEP.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
						message.Origin = sender.LocalEndPoint as System.Net.IPEndPoint;
						if (message is Trap2Message)
							encoding = (message as Trap2Message).Encode();
						else if (message is Trap1Message)
							encoding = (message as Trap1Message).Encode();
						var dispatch = new DtlsClientSession(ClientCertificateChain, ValidationCallback, FipsMode);
						dispatch.Send(sender, remoteEP, encoding, 0, encoding.Length);
						dispatch.Close();
						sender.Close();
					}
					else
						dtlsSocket.SendTo(encoding, 0, encoding.Length, remoteEP);
					break;
			}
			RaiseLog(message);
			return encoding.Length;
		}
		private void SendAsyncCompleted(object sender, SocketAsyncEventArgs args)
		{
			if (args.SocketError != SocketError.Success)
				Marshal(new SocketException((int)args.SocketError));
			args.Dispose();
		}
		internal void RaiseLog(MessageBase message)
		{
			OnLog(new LogEventArgs(message));
		}
		/// <summary>
		/// Creates a thread that supports marshaling.
		/// </summary>
		/// <param name="worker">permanent execution on the thread</param>
		/// <param name="state">user-supplied argument that is passed to the method invoked by worker</param>
		public void Start(ThreadStart worker, object state)
		{
			Start(worker, new IPEndPoint(IPAddress.Any, 0), state);
		}
		/// <summary>
		/// Creates a thread that supports marshaling.
		/// </summary>
		/// <param name="worker">permanent execution on the thread</param>
		/// <param name="localEP">local endpoint to bind to the SnmpSocket instance</param>
		/// <param name="state">user-supplied argument that is passed to the method invoked by worker</param>
		public void Start(ThreadStart worker, System.Net.IPEndPoint localEP, object state)
		{
			Start(worker, localEP, false, state);
		}
		/// <summary>
		/// Creates a thread that supports marshaling.
		/// </summary>
		/// <param name="worker">permanent execution on the thread</param>
		/// <param name="localEP">local endpoint to bind to the SnmpSocket instance</param>
		/// <param name="state">user-supplied argument that is passed to the method invoked by worker</param>
		/// <param name="dualMode">whether to allow both an IPv4 and IPv6 transports</param>
		public void Start(ThreadStart worker, System.Net.IPEndPoint localEP, bool dualMode, object state)
		{
			// Arguments are packed in the order localEP, dualMode, state; Work unpacks them by
			// position.
			ThreadPool.QueueUserWorkItem(new WaitCallback(Work), new ComponentBase.PendingInvocation(worker, new object[] { localEP, dualMode, state }));
		}

		/// <summary>
		/// Raised when messages are sent or received.
		/// </summary>
		[Description("Raised when messages are sent or received.")]
		[Category("Marshaled Data")]
		public event EventHandler<LogEventArgs> Log;

		/// <summary>
		/// Raises the Log event.
		/// </summary>
		/// <param name="e">event arguments for the event</param>
		protected virtual void OnLog(LogEventArgs e)
		{
			RaiseEvent(Log, e, false);
		}

		private void Work(object state)
		{
			var trial = (state as ComponentBase.PendingInvocation);
			SnmpSocket socket = null;
			try {
				// Each worker gets its own SnmpSocket, which is closed in the finally block even
				// if the worker throws; exceptions are marshaled rather than lost on the pool
				// thread.
				socket = new SnmpSocket(this, trial.Arguments[0] as System.Net.IPEndPoint, (bool)trial.Arguments[1]);
				(trial.Target as ThreadStart).Invoke(socket, trial.Arguments[2]);
			}
			catch (Exception ex)
			{
				Marshal(ex);
			}
			finally
			{
				if (socket != null) socket.Close();
			}
		}
		/// <summary>
		/// Closes the Socket connection and releases all associated resources.
		/// </summary>
		public void Close()
		{
			if (dtlsSocket != null)
				dtlsSocket.Close();
			dtlsSocket = null;
			// Socket is cleared before shutdown so IsActive turns false right away, and Shutdown
			// errors, common on unconnected UDP sockets, are ignored while Close still runs.
			var socket = Socket;
			Socket = null;
			try {
				if (socket != null)
					socket.Shutdown(SocketShutdown.Both);
			} catch (Exception) {
			} finally {
				socket?.Close();
			}
			ipAddress = String.Empty;
		}
		/// <summary>
		/// Marshals messages to listeners.
		/// </summary>
		/// <param name="messages">gathered messages</param>
		/// <param name="message">gathered string</param>
		/// <param name="state">user-supplied object to be gathered</param>
		public void Marshal(MessageBase[] messages, string message, object state)
		{
			OnMessage(new MessageEventArgs(messages, message, state));
		}
		/// <summary>
		/// Raises the Message event.
		/// </summary>
		/// <param name="e">event arguments for the event</param>
		protected virtual void OnMessage(MessageEventArgs e)
		{
			RaiseEvent(Message, e, false);
		}

		/// <summary>
		/// Raised when Marshal(MessageBase[], string, object) is used.
		/// </summary>
		[Description("Raised when Marshal(MessageBase[], string, object) is used.")]
		[Category("Marshaled Data")]
		public event EventHandler<MessageEventArgs> Message;
	}
	
	/// <summary>
	/// Contains data from the Marshal(MessageBase[], string, object) method.
	/// </summary>
	public class MessageEventArgs : UserStateEventArgs
	{
		/// <summary>
		/// All messages gathered by Marshal(MessageBase[], string, object).
		/// </summary>
		public readonly MessageBase[] Messages;
		internal MessageEventArgs(MessageBase[] messages, string message, object state)
			: base(message, state)
		{
			Messages = messages;
		}
	}
	/// <summary>
	/// Contains data from the log event.
	/// </summary>
	public class LogEventArgs : EventArgs
	{
		/// <summary>
		/// Message sent or received.
		/// </summary>
		public readonly MessageBase Message;
		internal LogEventArgs(MessageBase message)
		{
			Message = message;
		}
	}
}
