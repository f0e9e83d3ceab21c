/*
 * Runs an SNMP agent that listens on port 161 by default. Start launches a pool thread, which
 * receives requests and passes each decoded one, with the caller's state, to an
 * AgentMessageReceived worker. When decoding fails, the agent can send an engine report back to
 * the sender. CreateDefaultResponse builds replies from the shared Variables list, and Send
 * targets port 162 unless a port is given.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Briderix.Common;

namespace QuateTec
{
	public delegate void AgentMessageReceived(Agent agent, RequestMessage request, object state);

	public class Agent : SnmpBase
	{
		public VariableList Variables = new VariableList();

		public Agent(IContainer container)
		{
			if (container != null) container.Add(this);
			// Listens on every local address; this endpoint's address family is also what Send
			// uses when resolving host names.
			this.LocalEndPoint = new IPEndPoint(IPAddress.Any, 161);
		}

		public Agent() : this(null)
		{
		}

		public ResponseMessage CreateDefaultResponse(RequestMessage request)
		{
			// Only version-three requests consult the engine; a non-null result replaces the
			// normal response entirely.
			if (request.Version == SnmpVersion.Three)
			{
				var _report = this.AuthoritativeEngine.dq(request);
				if (_report != null) return _report;
			}
			return new ResponseMessage(request, Variables);
		}
		public int Send(MessageBase message, string hostNameOrAddress)
		{
			var addr = this.cb(hostNameOrAddress, 162, this.LocalEndPoint.AddressFamily);
			return base.Send(message, addr);
		}
		public int Send(MessageBase message, string hostNameOrAddress, int port)
		{
			var addr = this.cb(hostNameOrAddress, port, this.LocalEndPoint.AddressFamily);
			return base.Send(message, addr);
		}

		public void Start(AgentMessageReceived worker, object state)
		{
			this.ce();
			// QueueUserWorkItem passes a single argument, so the worker and state are packed into
			// one object, with the state at index 0 of the array.
			ThreadPool.QueueUserWorkItem(this.SlaveThreadMethodManager, new ComponentBase.l(worker, new object[] { state }));
		}

		#region non-public members
		//The method that is executed when the worker is started. Listens on the socket until interupted or disposed and passes messages to the owning delegates.
		private void SlaveThreadMethodManager(object info)
		{
			try
			{
				var _mcinfo = info as ComponentBase.l;
				// The buffer is reused across receives; each decode reads only the first _len
				// bytes.
				var _recbuf = new byte[65536];
				var _ep = new IPEndPoint(this.LocalEndPoint.Address, 0) as EndPoint;

				while (this.Socket != null)
				{
					// ReceiveFrom sits outside the inner try, so a failure here jumps to the outer
					// catches and ends the loop; it also overwrites _ep with the sender, which is
					// where a report is sent.
					var _len = this.Socket.ReceiveFrom(_recbuf, ref _ep);
					try
					{
						var _request = MessageBase.Create(new Segment(_recbuf, 0, _len), _ep as IPEndPoint, this.AuthoritativeEngine.Users, this.Mib) as RequestMessage;
						(_mcinfo.ba as AgentMessageReceived)(this, _request, _mcinfo.az[0]);
					}
					catch (DecodingException _ex)
					{
						var _report = this.AuthoritativeEngine.dq(_ex);
						if (_report != null)
							this.Send(_report, _ep as IPEndPoint);
						this.Marshal(_ex);
					}
					catch (Exception _ex)
					{
						this.Marshal(_ex.InnerException != null ? _ex.InnerException : _ex);
					}
				}
			}
			catch (SocketException _ex)
			{
				if (_ex.ErrorCode != 10004)
					this.Marshal(_ex); //Only Marshal exception if it is not thrown while closing the socket.
			}
			catch (Exception _ex)
			{
				this.Marshal(_ex);
			}
		}
		#endregion non-public members
	}
}
