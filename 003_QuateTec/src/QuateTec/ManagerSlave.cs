using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;

namespace QuateTec
{
	/// <summary>
	/// Handles the networking (UDP transport)
	/// layer of sending and receiving SNMP messages.
	/// </summary>
	public class ManagerSlave
	{
		/// <summary>
		/// Windows SIO_UDP_CONNRESET control code.
		/// </summary>
		private const int UdpConnectionResetCode = unchecked((int)0x9800000C);
		/// <summary>
		/// Holds a reference to the Manager.
		/// </summary>
		public readonly Manager Manager;
		/// <summary>
		/// Holds a Socket (for network communication).
		/// </summary>
		public readonly UdpSocket Socket;
		/// <summary>
		/// Initialises a new worker instance.
		/// </summary>
		/// <param name="manager">Manager to use.</param>
		/// <param name="localEP">IPEndpoint to use to send and receive on.</param>
		public ManagerSlave(Manager manager, System.Net.IPEndPoint localEP)
		{
			// The receive timeout of 1000 ms is what ends broadcast collection and walk retries: a
			// timed-out receive raises a SocketException with code 10060.
			this.Manager = manager;
			this.Socket = new UdpSocket(localEP.AddressFamily);
			this.Socket.ReceiveTimeout = 1000;
			// Binding to port 0 lets the system choose a free local port; replies come back to
			// this socket.
			this.Socket.Bind(localEP);
			// to sent broadcast messages
			this.Socket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.Broadcast,-1);

			// Fix for forcibly closed UdpClients (.NET 2 issue)
			this.Socket.IOControl(UdpConnectionResetCode,BitConverter.GetBytes(false),null);
		}
		/// <summary>
		/// Initialises a new worker instance.
		/// </summary>
		/// <param name="manager">Manager to use.</param>
		public ManagerSlave(Manager manager) : this(manager, new System.Net.IPEndPoint(IPAddress.Any, 0))
		{
		}
		/// <summary>
		/// Requests a response from the specified agent.
		/// </summary>
		/// <param name="request">RequestMessage to send (TTL initialised).</param>
		/// <param name="hostNameOrAddress">Destination agent hostname/ip-address.</param>
		/// <returns>ResponseMessage.</returns>
		public ResponseMessage GetResponse(RequestMessage request, string hostNameOrAddress)
		{
			return this.GetResponse(request, hostNameOrAddress, 161);
		}
		/// <summary>
		/// Requests a response from the specified agent.
		/// </summary>
		/// <param name="request">RequestMessage (TTL initialised).</param>
		/// <param name="hostNameOrAddress">Destination agent hostname/ip-address.</param>
		/// <param name="port">Port to use when sending messages.</param>
		/// <returns>ResponseMessage.</returns>
		public ResponseMessage GetResponse(RequestMessage request, string hostNameOrAddress, int port)
		{
			// The host name is resolved within this socket's address family, so an IPv4 socket
			// cannot reach an IPv6-only host.
			return this.GetResponse(request, new IPEndPoint(hostNameOrAddress, this.Socket.AddressFamily, port));
		}
		/// <summary>
		/// Requests a response from the specified agent.
		/// </summary>
		/// <param name="request">RequestMessage (TTL initialised).</param>
		/// <param name="remoteEP">Destination Endpoint.</param>
		/// <returns>ResponseMessage.</returns>
		public ResponseMessage GetResponse(RequestMessage request, System.Net.IPEndPoint remoteEP)
		{
			// Send runs before Receive so the version 3 engine and key data is applied to the
			// request before it goes out.
			this.Send(request, remoteEP);
			return this.Receive(request);
		}
		/// <summary>
		/// Requests a broadcast response from all nodes listening
		/// on the specified port. Net timeout set in <i>Manager</i>.<i>Timeout</i>
		/// </summary>
		/// <param name="request">RequestMessage (TTL initialised).</param>
		/// <returns>ResponseMessages.</returns>
		public ResponseMessage[] GetResponses(RequestMessage request)
		{
			IPAddress addr = IPAddress.Broadcast;
			// IPv6 has no broadcast address, so the all-nodes link-local multicast group is used
			// instead.
			if (this.Socket.LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
			{
				// sent to All SNMP V2 Agents
				// http://en.wikipedia.org/wiki/Ping6
				// http://tools.ietf.org/search/draft-ietf-ipv6-scoping-arch-01#section-4
				addr = IPAddress.Parse("FF02::1");
			}

			// we need remote port 162 for inform, 161 for other messages
			int remotePort = 161;
			// Informs go to the notification port 162; every other request goes to the agent port
			// 161.
			if (request is QuateTec.InformMessage)
			{
				remotePort = 162;
			}
			return this.GetResponses(request, new System.Net.IPEndPoint(addr, remotePort));
		}
		/// <summary>
		/// Requests a broadcast response from all nodes listening
		/// on the specified port. Net timeout set in <i>Manager</i>.<i>Timeout</i>
		/// </summary>
		/// <param name="request">RequestMessage (TTL initialised).</param>
		/// <param name="broadcastEP">Destination Endpoint.</param>
		/// <returns>ResponseMessages.</returns>
		public ResponseMessage[] GetResponses(RequestMessage request, System.Net.IPEndPoint broadcastEP)
		{
			List<ResponseMessage> list = new List<ResponseMessage>();
			try
			{
				this.Send(request, broadcastEP);
				// The loop ends only by exception: a receive timeout (10060) closes the
				// collection, and any other socket error is rethrown.
				while (true)
				{
					try
					{
						list.Add(this.Receive(request));
					}
					catch (DecodingException ex)
					{
						this.Manager.Marshal(ex);
					}
				}
			}
			catch (SocketException sex)
			{
				// 10060 is the Winsock timeout code, which here means no more replies arrived
				// within ReceiveTimeout.
				if (sex.ErrorCode != 10060)
				{
					throw sex;
				}
			}
			return list.ToArray();
		}
		/// <summary>
		/// Receives a message.
		/// </summary>
		/// <param name="request">Send request being communicated with.</param>
		/// <returns>Received message or <see langword="null"/>.</returns>
		public ResponseMessage Receive(RequestMessage request)
		{
			// 65536 bytes holds any UDP datagram, so a reply is never truncated.
			byte[] buffer = new byte[65536];
			EndPoint rep = new System.Net.IPEndPoint((this.Socket.LocalEndPoint as System.Net.IPEndPoint).Address, 0);
			int received = this.Socket.ReceiveFrom(buffer, ref rep);

			AuthoritativeEngine aen = null;

			if (request != null)
			{
				if (request.Version == SnmpVersion.Three)
				{
					// Engine state is kept per responding endpoint, so the first reply from an
					// agent creates its entry using the request's engine id.
					if (this.Manager.AgentEngines.TryGetValue((rep as System.Net.IPEndPoint), out aen) == false)
					{
						aen = new AuthoritativeEngine(request.Security.EngineId);
						this.Manager.AgentEngines.Add((rep as System.Net.IPEndPoint), aen);
					}
					if (aen.Users.ContainsKey(request.Security.Username) == false)
					{
						aen.Users.Add(request.Security.Username, new Passwords());
					}
					// A user's stored Passwords is replaced only when the credentials differ,
					// which keeps its cached keys while the passwords stay the same.
					if (this.PasswordsChanged(aen.Users[request.Security.Username], request.Security))
					{
						// update user
						aen.Users[request.Security.Username] = new Passwords(request.Security.AuthenticationPassword,
							request.Security.AuthenticationProtocol,
							request.Security.PrivacyPassword,
							request.Security.PrivacyProtocol);
					}
				}
			}

			ResponseMessage message =
				MessageBase.Create(new Segment(buffer, 0, received),
				rep as System.Net.IPEndPoint,
				aen == null ? null : aen.Users,
				this.Manager.Mib) as ResponseMessage;
			// A null message from a failed cast is still passed to ik; only a ReportMessage takes
			// the report path.
			this.Manager.ik(message);

			// Check message for Report
			if (message is ReportMessage)
			{
				// Reports can trigger an automatic resend, so the caller may get the response to
				// the retried request instead of the report.
				return this.HandleReport(message as ReportMessage, request, rep as System.Net.IPEndPoint);
			}
			return message;
		}
		private bool PasswordsChanged(Passwords passwords, Security security)
		{
			if (passwords == null)
			{
				return true;
			}

			if (passwords.AuthenticationPassword != security.AuthenticationPassword ||
				passwords.PrivacyPassword != security.PrivacyPassword ||
				passwords.AuthenticationProtocol != security.AuthenticationProtocol ||
				passwords.PrivacyProtocol != security.PrivacyProtocol)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sends the specified message.
		/// </summary>
		/// <param name="request">RequestMessage to send (TTL initialised).</param>
		/// <param name="remoteEP">Destination endpoint.</param>
		public void Send(RequestMessage request, System.Net.IPEndPoint remoteEP)
		{
			// Version 3 messages may have updated aen info.
			AuthoritativeEngine aen = null;
			if (request.Version == SnmpVersion.Three && this.Manager.AgentEngines.TryGetValue(remoteEP, out aen))
			{
				// Update the message
				request.Security.EngineId = aen.Id;
				request.Security.EngineTime = aen.Time;
				request.Security.EngineBoots = aen.Boots;
				// Update the kv if it exists!
				Passwords pw = null;
				// kv is cleared first so a request never reuses keys cached for different
				// credentials; it is set again only when every password and protocol matches.
				request.Security.kv = null;
				if (aen.Users.TryGetValue(request.Security.Username, out pw) &&
					pw.AuthenticationPassword == request.Security.AuthenticationPassword &&
					pw.AuthenticationProtocol == request.Security.AuthenticationProtocol &&
					pw.PrivacyPassword == request.Security.PrivacyPassword &&
					pw.PrivacyProtocol == request.Security.PrivacyProtocol)
				{
					request.Security.kv = pw;
				}
			}

			// The request is encoded after its engine fields are updated, so the packet carries
			// the latest engine id, time and boots.
			this.Socket.SendTo(request.Encode(), remoteEP);
			this.Manager.ik(request);
		}
		/// <summary>
		/// Walks the subtree which has the OID supplied as the root.
		/// Note: 0 Walk retries by default.
		/// </summary>
		/// <param name="rootOid">OID of the tree root.</param>
		/// <param name="agentNameOrAddress">Name or address of the agent to send message to.</param>
		/// <returns>VariableCollecton of returned Variables.</returns>
		public VariableList Walk(string rootOid, string agentNameOrAddress)
		{
			// This overload always walks with version 1, community "public", port 161 and no
			// retries.
			return Walk(rootOid,SnmpVersion.One, "public", null, new IPEndPoint(agentNameOrAddress, this.Socket.AddressFamily, 161), 0);
		}
		/// <summary>
		/// Walks the subtree which has the OID supplied as the root.
		/// Note: 0 Walk retries by default.
		/// </summary>
		/// <param name="version">SNMP version.</param>
		/// <param name="rootOid">OID of the tree root.</param>
		/// <param name="community">Community to send the request to.</param>
		/// <param name="agentEP">Endpoint of the agent to send message to.</param>
		/// <param name="security">Holds the user credentials for the agent.</param>
		/// <param name="retries">Number of retries for the Walk.</param>
		/// <returns>VariableCollection of returned Variables.</returns>
		public VariableList Walk(string rootOid, SnmpVersion version, string community, Security security, System.Net.IPEndPoint agentEP, int retries)
		{
			VariableList vl = new VariableList();
			GetNextMessage request = new GetNextMessage();
			if (version == SnmpVersion.One || version == SnmpVersion.Two)
			{
				if (security != null)
				{
					throw new ArgumentException("Security cannot be set for version 1 or version 2 requests.",
						"security");
				}
				// A null or empty community falls back to "public".
				if (community == null || community.Length == 0)
				{
					community = "public";
				}
				request.Community = community;
			}
			else if (version == SnmpVersion.Three && security == null)
			{
				throw new ArgumentException("Security must be set for version 3 requests.", "security");
			}

			request.Security = security;
			request.Version = version;
			request.Variables.Add(new Variable(rootOid));
			ResponseMessage response = GetResponse(request, agentEP);
			// The walk stops on any error status, on the first oid outside the root subtree, or at
			// endOfMibView.
			while (response.ErrorStatus == 0 &&
				response.Variables[0].Id.StartsWith(rootOid + ".") &&
				!(response.Variables[0].Value is QuateTec.SimpleType.EndOfMibView))
			{
				// With retries, a retried request can return an oid already seen, so duplicates
				// are skipped instead of being added twice.
				if (retries == 0 || (retries > 0 && !vl.ContainsKey(response.Variables[0].Id)))
				{
					vl.Add(response.Variables[0].Id, response.Variables[0]);
				}
				// As we want to support ToT walks, we need to add retries here for cetainty
				request = new GetNextMessage();
				request.Community = response.Community;
				request.Version = response.Version;
				request.Security = response.Security;
				request.Variables.Add(new Variable(response.Variables[0].Id));
				// Only timeouts are retried; retries of 2 allow 3 attempts in all before the
				// timeout is rethrown.
				int rty = retries + 1;
				while (rty > 0)
				{
					try
					{
						response = GetResponse(request, agentEP);
						rty = 0;
					}
					catch (System.Net.Sockets.SocketException sex)
					{
						rty--;
						if (sex.ErrorCode != 10060 || rty == 0)
						{
							throw sex;
						}
					}
				}
			}
			return vl;
		}

		/// <summary>
		/// Walks the subtree which has the OID supplied as the root.
		/// Note: 0 Walk retries by default.
		/// </summary>
		/// <param name="version">SNMP version.</param>
		/// <param name="rootOid">OID of the tree root.</param>
		/// <param name="community">Community to send the request to.</param>
		/// <param name="agentEP">Endpoint of the agent to send message to.</param>
		/// <param name="security">Holds the user credentials for the agent.</param>
		/// <param name="retries">Number of retries for the Walk.</param>
		/// <param name="maxRepetitions">Number of allowable responses on each GETBULK Request.</param>
		/// <returns>VariableCollection of returned Variables.</returns>
		public VariableList Walk(string rootOid, SnmpVersion version, string community, Security security, System.Net.IPEndPoint agentEP, int retries, int maxRepetitions)
		{
			VariableList vl = new VariableList();
			GetBulkMessage request = new GetBulkMessage();
			if (version == SnmpVersion.One)
			{
				throw new ArgumentException("This method uses GetBulk requests which require version 2 or higher.", "version");
			}
			else if (version == SnmpVersion.Two)
			{
				if (security != null)
				{
					throw new ArgumentException("Security cannot be set for version 2 requests.",
						"security");
				}
				if (community == null || community.Length == 0)
				{
					community = "public";
				}
				request.Community = community;
			}
			else if (version == SnmpVersion.Three && security == null)
			{
				throw new ArgumentException("Security must be set for version 3 requests.", "security");
			}

			bool end = false;
			string lastOid = rootOid;
			ResponseMessage response = new ResponseMessage();
			do
			{
				int rty = retries + 1;
				while (rty > 0)
				{
					try
					{
						response = this.SendGetBulk(agentEP, lastOid, community, maxRepetitions, version, security);
						rty = 0;
					}
					catch (System.Net.Sockets.SocketException sex)
					{
						rty--;
						if (sex.ErrorCode != 10060 || rty == 0)
						{
							throw sex;
						}
					}
				}
				Variable var = null;
				// Any variable outside the subtree or at endOfMibView marks the end, but the rest
				// of the batch is still scanned and in-tree values are kept.
				for (int i = 0; i < response.Variables.Count; i++)
				{
					var = response.Variables[i];
					if (response.ErrorStatus == 0 &&
						var.Id.StartsWith(rootOid + ".") &&
						!(var.Value is QuateTec.SimpleType.EndOfMibView))
					{
						vl.Add(var.Id, var);
					}
					else
					{
						end = true;
					}
				}
				// The next bulk request continues from the last variable in the batch; an empty
				// response would leave var null here.
				lastOid = var.Id;
			} while (end == false);
			return vl;
		}

		/// <summary>
		/// Retrieves a table starting from the supplied oid
		/// </summary>
		/// <param name="tableOid">Oid of the table</param>
		/// <param name="agentNameOrAddress">Agent's host name or address</param>
		/// <returns>
		/// 2D array of Variables where rows are the index of the column and the index of the row
		/// matches the index of the columns
		/// </returns>
		public Variable[,] GetTable(string tableOid, string agentNameOrAddress)
		{
			return this.GetTable(tableOid, SnmpVersion.One, "public", null, new IPEndPoint(agentNameOrAddress, this.Socket.AddressFamily, 161), 0);
		}

		/// <summary>
		/// Retrieves a table starting from the supplied oid
		/// </summary>
		/// <param name="tableOid">Oid of the table</param>
		/// <param name="version">SNMP version.</param>
		/// <param name="community">Community to send the request to.</param>
		/// <param name="agentEP">Endpoint of the agent to send message to.</param>
		/// <param name="security">Holds the user credentials for the agent.</param>
		/// <param name="retries">Number of retries for the Walk.</param>
		/// <returns>
		/// 2D array of Variables where rows are the index of the column and the index of the row
		/// matches the index of the columns
		/// </returns>
		public Variable[,] GetTable(string tableOid, SnmpVersion version, string community, Security security, System.Net.IPEndPoint agentEP, int retries)
		{
			return this.BuildTable(this.Walk(tableOid, version, community, security, agentEP, retries), tableOid);
		}

		/// <summary>
		/// Retrieves a table starting from the supplied oid
		/// </summary>
		/// <param name="tableOid">Oid of the table</param>
		/// <param name="version">SNMP version.</param>
		/// <param name="community">Community to send the request to.</param>
		/// <param name="agentEP">Endpoint of the agent to send message to.</param>
		/// <param name="security">Holds the user credentials for the agent.</param>
		/// <param name="retries">Number of retries for the Walk.</param>
		/// <param name="maxRepetitions">Number of allowable responses on each GETBULK Request.</param>
		/// <returns>
		/// 2D array of Variables where rows are the index of the column and the index of the row
		/// matches the index of the columns
		/// </returns>
		public Variable[,] GetTable(string tableOid, SnmpVersion version, string community, Security security, System.Net.IPEndPoint agentEP, int retries, int maxRepetitions)
		{
			return this.BuildTable(this.Walk(tableOid, version, community, security, agentEP, retries, maxRepetitions), tableOid);
		}

		/// <summary>
		/// Creates and sends a GetBulkMessage to the specified host.
		/// </summary>
		/// <param name="host">Host IPEnpoint.</param>
		/// <param name="OID">OID to continue the walk from.</param>
		/// <param name="community">Community to send the request to.</param>
		/// <param name="maxRepetitions">Number of allowable responses on each GETBULK Request.</param>
		/// <param name="version">SNMP version.</param>
		/// <param name="security">Holds the user credentials for the agent.</param>
		/// <returns>Response message.</returns>
		private ResponseMessage SendGetBulk(System.Net.IPEndPoint host, string OID, string community, int maxRepetitions, SnmpVersion version, Security security)
		{
			GetBulkMessage req = new GetBulkMessage();
			// With zero non-repeaters, every requested variable is repeated up to maxRepetitions
			// times.
			req.NonRepeaters = 0;
			req.Repetitions = maxRepetitions;
			req.Community = community;
			req.Version = version;
			req.Security = security;
			req.Variables.Add(new Variable(OID));
			ResponseMessage response = GetResponse(req, host);
			return response;
		}

		/// <summary>
		/// Takes a VariableCollection of resulting table from a walk and creates it into a usable table
		/// starting at the root
		/// </summary>
		/// <param name="vl">Table resulting from a walk</param>
		/// <param name="rootOID">OID of the table</param>
		/// <returns>
		/// 2D array of Variables where rows are the index of the column and the index of the row
		/// matches the index of the columns
		/// </returns>
		private Variable[,] BuildTable(VariableList vl, string rootOID)
		{
			// Get the number of columns
			var colWalk = "0";
			int maxColCount = 0;
			var colIds = new System.Collections.ArrayList();
			// Table columns lie under rootOid.1.<column>.<index>, so this prefix is removed to
			// reach the column and row parts.
			var rootedPath = rootOID + ".1.";
			foreach (var item in vl.Values)
			{
				string itemId = item.Id.Substring(rootedPath.Length);
				// The key kept here is the row index with its leading dot; for rootOid.1.3.7 the
				// key is ".7".
				itemId = itemId.Substring(itemId.IndexOf("."));
				if (!colIds.Contains(itemId))
				{
					colIds.Add(itemId);
				}
				// A new column starts whenever the column number changes; the walk returns oids in
				// column order, so a counter is enough.
				if (!item.Id.StartsWith(rootedPath + colWalk))
				{
					maxColCount++;
					string id = item.Id.Substring(rootedPath.Length);
					colWalk = id.Substring(0, id.IndexOf('.'));
				}
			}

			// Initialise the table
			Variable[,] table = new Variable[colIds.Count, maxColCount];
			colWalk = "0";
			// Starting at -1 makes the first column change select column 0.
			maxColCount = -1;

			// Store column data
			foreach (var item in vl.Values)
			{
				string itemId = item.Id.Substring(rootedPath.Length);
				itemId = itemId.Substring(itemId.IndexOf("."));
				int colIndex = colIds.IndexOf(itemId);
				if (!item.Id.StartsWith(rootedPath + colWalk))
				{
					maxColCount++;
					string id = item.Id.Substring(rootedPath.Length);
					colWalk = id.Substring(0, id.IndexOf('.'));
				}
				// A cell stays null when a column has no value for that row index.
				table[colIndex, maxColCount] = item;
			}

			return table;
		}
		/// <summary>
		/// Handles a received report.
		/// </summary>
		/// <param name="report">Report outcome.</param>
		/// <param name="request">Send request being communicated with.</param>
		/// <param name="remoteEP">Endpoint of the ReportMessage host.</param>
		/// <returns>Received message or <see langword="null"/>.</returns>
		private ResponseMessage HandleReport(ReportMessage report, RequestMessage request, System.Net.IPEndPoint remoteEP)
		{
			byte[] oldId;
			switch (report.Type)
			{
				case ReportType.UnknownEngineId:
					// Store the old Engine Id
					oldId = this.Manager.AgentEngines[remoteEP].Id;
					// The agent's reported engine id replaces the stored one for both the engine
					// record and this request, so the resend is keyed correctly.
					this.Manager.AgentEngines[remoteEP].Id = request.Security.EngineId = report.Security.EngineId;
					if (report.Security.EngineTime > 0)
					{
						request.Security.EngineTime = report.Security.EngineTime;
						request.Security.EngineBoots = report.Security.EngineBoots;
						this.Manager.AgentEngines[remoteEP].kq(request.Security.EngineTime, request.Security.EngineBoots);
					}
					// An unchanged engine id means a resend could not succeed, so the report is
					// returned instead of looping.
					if (this.BytesEqual(this.Manager.AgentEngines[remoteEP].Id, oldId) == true)
					{
						return report;
					}
					else
					{
						Send(request, remoteEP);
						return Receive(request);
					}
				// When outside the time window, the request takes the agent's time and boots and
				// is sent once more.
				case ReportType.NotInTimeWindow:
					request.Security.EngineTime = report.Security.EngineTime;
					request.Security.EngineBoots = report.Security.EngineBoots;
					this.Manager.AgentEngines[remoteEP].kq(request.Security.EngineTime, request.Security.EngineBoots);
					Send(request, remoteEP);
					return Receive(request);
				default:
					break;
			}
			return report;
		}
		private bool BytesEqual(byte[] b0, byte[] b1)
		{
			bool flag = false;
			// A null b0 gives false; b1 is assumed to be non-null.
			if (b0 != null && b0.Length == b1.Length)
			{
				int i;
				int count = b0.Length;
				for (i = 0; i < count; i++)
				{
					if (b0[i] != b1[i])
					{
						break;
					}
				}
				if (i == count)
				{
					flag = true;
				}
			}
			return flag;
		}
	}
}
