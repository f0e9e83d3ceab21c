/*
 * Implements an SNMP manager that listens for messages and issues requests through slaves. One
 * Start overload binds the manager socket and queues a loop that parses each datagram, answers
 * SNMPv3 requests that fail security with a report, and hands the rest to a callback; the other
 * gives a callback a new ManagerSlave. Each slave owns a lazily created UDP socket, runs SNMPv3
 * discovery before sending, caches engines in the manager's shared DiscoveredEngines under a lock,
 * and walks tables with GetNext or GetBulk.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;

namespace QuateTec
{
	/// <summary>
	/// SNMP Manager component (see RFC 3411)
	/// </summary>
	public class Manager : SnmpBase
	{
		/// <summary>
		/// Shared by all slaves of this manager and keyed by remote endpoint; ManagerSlave locks
		/// the dictionary itself around each access because slaves can run on separate pool
		/// threads.
		/// </summary>
		public readonly System.Collections.Generic.Dictionary<IPEndPoint, DiscoveredEngine> DiscoveredEngines = new System.Collections.Generic.Dictionary<IPEndPoint, DiscoveredEngine>();

		public Manager(IContainer container)
		{
			if(container != null)
				container.Add(this);
			// Defaults to every local address on UDP port 162.
			this.LocalEndPoint = new IPEndPoint(IPAddress.Any, 162);
		}

		public Manager() : this(null) {}

		/// <summary>
		/// Returns at once; the worker runs on a pool thread with a new ManagerSlave and the given
		/// state.
		/// </summary>
		public void Start(SlaveThreadStart worker, object state)
		{
			System.Threading.ThreadPool.QueueUserWorkItem(
				this.do_StartThreadStart, 
				new Briderix.Common.ComponentBase.ThreadStartState(worker, new object[]{state}));
		}

		/// <summary>
		/// Bind runs on the calling thread before the loop is queued; the loop ends at once if no
		/// socket is set when it starts.
		/// </summary>
		public void Start(ManagerMessageReceived worker, object state)
		{
			this.Bind();
			System.Threading.ThreadPool.QueueUserWorkItem(
				this.do_BeginManagerMessageReceived, 
				new Briderix.Common.ComponentBase.ThreadStartState(worker, new object[]{state}));
		}

		/// <summary>
		/// Raises Table on the SynchronizingObject's thread when one is set and needs invoking,
		/// otherwise on the current thread; either way the handlers have run when this returns.
		/// </summary>
		public void Marshal(string oid, Variable[,] table, object state)
		{
			if(this.SynchronizingObject != null && this.SynchronizingObject.InvokeRequired)
				this.SynchronizingObject.Invoke(
					(System.Threading.WaitCallback) this.OnTableHandler, 
					new object[]{new TableEventArgs(oid, table, state)});
			else
				this.OnTableHandler(
					new TableEventArgs(oid, table, state));
		}

		private  void OnTableHandler(object data)
		{
			this.OnTable(data as TableEventArgs);
		}

		protected virtual void OnTable(TableEventArgs e)
		{
			if (this.Table != null)
				this.Table(this, e);
		}

		public event TableEventHandler Table;

		void do_StartThreadStart(object state)
		{
			// Created before the try so the finally block can still reach its socket after a
			// worker exception.
			ManagerSlave slave = new ManagerSlave(this);
			try
			{
				Briderix.Common.ComponentBase.ThreadStartState tss = state as Briderix.Common.ComponentBase.ThreadStartState;
				(tss.Worker as SlaveThreadStart)(
					slave,
					tss.State[0]);

				slave.Socket.Close();
			}
			catch(Exception e)
			{
				// Worker exceptions are not rethrown on the pool thread; they go to
				// Marshal(Exception).
				this.Marshal(e);
			}
			finally
			{
				if(slave.Socket != null)
					slave.Socket.Close();
			}
		}

		void do_BeginManagerMessageReceived(object state)
		{
			try
			{
				Briderix.Common.ComponentBase.ThreadStartState ias = state as Briderix.Common.ComponentBase.ThreadStartState;

				byte[] read = new byte[65536];
				// A placeholder of the right address family; ReceiveFrom overwrites it with each
				// sender's endpoint.
				EndPoint remoteEP = new IPEndPoint(this.LocalEndPoint.Address, 0);
				while(this.Socket != null)
				{
					int len = this.Socket.ReceiveFrom(read, ref remoteEP);
					try
					{
						MessageBase message = MessageBase.Create(
							new Briderix.Common.Segment(read, 0, len), 
							remoteEP as IPEndPoint, 
							this.AuthoritativeEngine.Users,
							this.Mib);
						// A non-null report from security processing goes back to the sender, and
						// that request never reaches the worker.
						if(message.Version == SnmpVersion.Three && message is RequestMessage)
						{
							ReportMessage rm = this.AuthoritativeEngine.ProcessSecurity(message as RequestMessage);
							if(rm != null)
							{
								this.Send(rm, remoteEP as IPEndPoint);
								continue;
							}
						}

						(ias.Worker as ManagerMessageReceived)(
							this, 
							message, 
							ias.State[0]);
					}
					catch(Exception e)
					{
						// A failure on one message, a worker exception included, is reported and
						// the loop moves on to the next datagram.
						this.Marshal(e);
					}
				}
			}
			catch(SocketException se)
			{
				// Closing the socket while ReceiveFrom blocks raises this code, which ends the
				// loop silently; any other socket error is reported.
				if (se.ErrorCode != 10004)	// WSACancelBlockingCall
					this.Marshal(se);
			}
			catch(Exception e)
			{
				this.Marshal(e);
			}
		}
	}

	/// <summary>
	/// SnmpManagerEventArgs contains the arguments needed to send the Table Event
	/// </summary>
	public class TableEventArgs : Briderix.Common.UserStateEventArgs
	{
		public readonly Variable[,] Table;
		public readonly string Oid;

		internal TableEventArgs(string oid, Variable[,] table, object state) : 
			base(state)
		{
			this.Table = table;
			this.Oid = oid;
		}
	}

	/// <summary>
	/// This class is an SNMP slave that works with the <see cref="Manager">Manager</see> Class.
	/// </summary>
	public class ManagerSlave
	{
		/// <summary>
		/// Supplies host resolution, the user table and Mib used to parse replies, and the shared
		/// discovery cache.
		/// </summary>
		public readonly Manager Manager;

		// Each slave has its own socket so that calls can execute in parallel
		Common.UdpSocket socket;

		/// <summary>
		/// Port 0 lets the system pick a free port; the address family decides which socket family
		/// Socket creates, and Send replaces this when a target uses the other family.
		/// </summary>
		public IPEndPoint LocalEndPoint = new IPEndPoint(IPAddress.Any, 0);
		const int MaximumTransmissionUnit = 65536;

		public ManagerSlave(Manager manager)
		{
			this.Manager = manager;
		}

		/// <summary>
		/// Gets the Manager Socket
		/// </summary>
		public Common.UdpSocket Socket
		{
			get
			{
				// Created on first use with a 1000 ms receive timeout and broadcast enabled, so
				// GetResponses can broadcast and every receive gives up after one second of
				// silence.
				if(this.socket == null)
				{
					this.socket = new Briderix.Common.UdpSocket(this.LocalEndPoint.AddressFamily);
					this.socket.ReceiveTimeout = 1000;
					this.socket.Bind(this.LocalEndPoint);
					this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, -1);
				}
				return this.socket;
			}
		}

		/// <summary>
		/// Closes the ManagerSlave
		/// </summary>
		public void Close()
		{
			// Clearing the field makes the next Socket access bind a fresh socket, and stops a
			// GetResponses loop running on another thread.
			if(this.socket != null)
				this.socket.Close();

			this.socket = null;
		}

		/// <summary>
		/// Get a response from the agent
		/// </summary>
		/// <param name="request"></param>
		/// <param name="hostNameOrAddress"></param>
		/// <returns></returns>
		public ResponseMessage GetResponse(RequestMessage request, string hostNameOrAddress)
		{
			return this.GetResponse(request, hostNameOrAddress, 161);
		}

		public ResponseMessage GetResponse(RequestMessage request, string hostNameOrAddress, int port)
		{
			return this.GetResponse(request, this.Manager.Resolve(hostNameOrAddress, port, this.LocalEndPoint.AddressFamily));
		}

		/// <summary>
		/// Send may first run SNMPv3 discovery; Receive then takes the next datagram that arrives
		/// on this slave's socket.
		/// </summary>
		public ResponseMessage GetResponse(RequestMessage request, IPEndPoint remoteEP)
		{
			this.Send(
				request,
				remoteEP);
			return this.Receive(request);
		}

		/// <summary>
		/// Fills request.Security with the remote engine's id, boots and time. The username must be
		/// set and the passwords must form a valid Passwords object. With no cached entry it
		/// registers those passwords in the manager's user table, which reply parsing receives,
		/// then discovers and, if authenticated, synchronises time. An entry cached with time zero
		/// is resynchronised on the next authenticated request; otherwise cached values are copied.
		/// </summary>
		void Discover(RequestMessage request, IPEndPoint remoteEP)
		{
			if(request.Security.Username.Length == 0)
				throw new System.ArgumentException("request.Security.Username must be set to a string that will be recognized by the remote SNMPv3 Agent or Manager", "request");

			// This will throw exception if security is invalid
			try
			{
				// Constructed only to validate the settings; the object is discarded.
				new Passwords(
					request.Security.AuthenticationPassword,
					request.Security.AuthenticationProtocol,
					request.Security.PrivacyPassword,
					request.Security.PrivacyProtocol);
			}
			catch(System.ArgumentException ae)
			{
				throw new System.ArgumentException("request.Security contains inconsistent password and protocol definitions. See inner exception for more details.", ae);
			}

			DiscoveredEngine de;
			lock(this.Manager.DiscoveredEngines)
				this.Manager.DiscoveredEngines.TryGetValue(
					remoteEP, 
					out de);
			if(de != null && de.Discovered && request.Security.AuthenticationProtocol != AuthenticationProtocol.None)
			{
				// Everything is already set up because authentication is sent in 2 steps

				request.Security.EngineId = de.Id;

				// Authenticate
				this.Authenticate(
					request, 
					remoteEP);

				// Built from the values Authenticate copied into request.Security; a nonzero
				// engine time leaves Discovered false, so later calls take the plain copy branch.
				de = new DiscoveredEngine(
					request.Security.EngineId,
					request.Security.EngineTime,
					request.Security.EngineBoots);
				lock(this.Manager.DiscoveredEngines)
					this.Manager.DiscoveredEngines[remoteEP] = de;
				return;
			}
			else if(de == null)
			{
				// Put a dummy user in the Agents security so that they return a REPORT 
				// which will give us the EngineID
				this.Manager.AuthoritativeEngine.Users[request.Security.Username] = 
					new Passwords(
					request.Security.AuthenticationPassword, 
					request.Security.AuthenticationProtocol,
					request.Security.PrivacyPassword,
					request.Security.PrivacyProtocol);

				// The cast selects the EndPoint overload, which does the raw discovery exchange
				// rather than recursing.
				this.Discover(request, (EndPoint) remoteEP);

				// Authenticate
				if(request.Security.AuthenticationProtocol != AuthenticationProtocol.None && request.Security.EngineTime == 0 && request.Security.EngineBoots == 0)
					this.Authenticate(request, remoteEP);

				// An engine still reporting time zero is cached with Discovered true, so the next
				// authenticated request repeats the time exchange.
				de = new DiscoveredEngine(
					request.Security.EngineId,
					request.Security.EngineTime,
					request.Security.EngineBoots);
				lock(this.Manager.DiscoveredEngines)
					this.Manager.DiscoveredEngines[remoteEP] = de;
				return;
			}
			else
			{
				// We've already discovered this
				request.Security.EngineId = de.Id;
				// An engine cached at time 1000 and read 60 seconds later gives 1060.
				request.Security.EngineTime = de.Time;
				request.Security.EngineBoots = de.Boots;
			}
		}

		/// <summary>
		/// Sends an empty SNMPv3 Get and copies the engine id, time and boots from the reply into
		/// request.Security, waiting at most the socket's one-second timeout.
		/// </summary>
		void Discover(RequestMessage request, EndPoint remoteEP)
		{
			GetMessage getMessage = new GetMessage();
			getMessage.Version = SnmpVersion.Three;
			this.Socket.SendTo(getMessage.Encode(), remoteEP as IPEndPoint);

			byte[] read = new byte[MaximumTransmissionUnit];
			int len = this.Socket.ReceiveFrom(read, ref remoteEP);
			ReportMessage rm = MessageBase.Create(
				new Briderix.Common.Segment(read, 0, len), 
				remoteEP as IPEndPoint, 
				this.Manager.AuthoritativeEngine.Users,
				this.Manager.Mib) as ReportMessage;

			// Set Discovered info
			request.Security.EngineId = rm.Security.EngineId;
			request.Security.EngineTime = rm.Security.EngineTime;
			request.Security.EngineBoots = rm.Security.EngineBoots;
		}

		/// <summary>
		/// Sends a Get carrying the request's security and engine id; the expected reply is a
		/// report on the not-in-time-window counter, whose security, holding current time and
		/// boots, replaces request.Security.
		/// </summary>
		void Authenticate(RequestMessage request, EndPoint remoteEP)
		{
			GetMessage getMessage = new GetMessage();
			getMessage.Version = SnmpVersion.Three;
			getMessage.Security = request.Security;
			this.Socket.SendTo(getMessage.Encode(), remoteEP as IPEndPoint);

			byte[] read = new byte[MaximumTransmissionUnit];
			int len = this.Socket.ReceiveFrom(read, ref remoteEP);
			ReportMessage rm = MessageBase.Create(
				new Briderix.Common.Segment(read, 0, len), 
				remoteEP as IPEndPoint, 
				this.Manager.AuthoritativeEngine.Users,
				this.Manager.Mib) as ReportMessage;

			// Any other reply, or one with no variables, means the time exchange failed.
			if(rm.Variables.Count == 0 || rm.Variables[0].Id != "1.3.6.1.6.3.15.1.1.2.0")
				throw new SecurityException(SecurityErrorCode.DiscoveryFailed, getMessage, rm);

			// Save new info
			request.Security = rm.Security;
		}

		public ResponseMessage[] GetResponses(RequestMessage request)
		{
			return this.GetResponses(request, new IPEndPoint(IPAddress.Broadcast, 161));
		}

		public ResponseMessage[] GetResponses(RequestMessage request, string broadcastAddress, int agentPort)
		{
			return this.GetResponses(request, this.Manager.Resolve(broadcastAddress, agentPort, this.LocalEndPoint.AddressFamily));
		}

		/// <summary>
		/// Sends once, then gathers replies until a receive times out; because Receive closes the
		/// socket on error, the next call binds a new one.
		/// </summary>
		public ResponseMessage[] GetResponses(RequestMessage request, IPEndPoint broadcastEP)
		{
			ArrayList responses = new ArrayList();
			try
			{
				this.Send(
					request,
					broadcastEP);

				// Checks the field, not the property, so a Close from another thread ends the loop
				// instead of creating a new socket.
				while(this.socket != null) // Socket was closed from another thread
				{
					responses.Add(
						this.Receive(request));
				}
			}
			catch(System.Net.Sockets.SocketException se)
			{
				// 10060 is the Winsock timeout code, raised after one second without a reply; it
				// ends the gathering normally.
				if(se.ErrorCode == 10060) // ReceiveTimeout
					return responses.ToArray(typeof (ResponseMessage)) as ResponseMessage[];
				else
					throw se;
			}

			return responses.ToArray(typeof (ResponseMessage)) as ResponseMessage[];
		}

		/// <summary>
		/// Parses one datagram against the manager's users and Mib and turns a report into a
		/// SecurityException. On any failure the socket is closed before rethrowing, so the next
		/// use starts on a new socket and port.
		/// </summary>
		public ResponseMessage Receive(RequestMessage request)
		{
			try
			{
				byte[] read = new byte[MaximumTransmissionUnit];
				EndPoint remoteEP = new IPEndPoint(this.LocalEndPoint.Address, 0);
				int len = this.Socket.ReceiveFrom(read, ref remoteEP);
				ResponseMessage rm = MessageBase.Create(
					new Briderix.Common.Segment(read, 0, len), 
					remoteEP as IPEndPoint, 
					this.Manager.AuthoritativeEngine.Users,
					this.Manager.Mib) as ResponseMessage; 

				if(rm is ReportMessage)
					this.ThrowReportError(rm as ReportMessage, request, remoteEP as IPEndPoint);

				return rm;
			}
			catch(Exception an)
			{
				this.Close();
				throw an;
			}
		}

		public void Send(RequestMessage request, IPEndPoint remoteEP)
		{
			// A socket bound for one address family cannot send to the other, so a mismatch
			// switches LocalEndPoint to the matching wildcard address and drops the socket.
			if(this.LocalEndPoint.AddressFamily != remoteEP.AddressFamily)
			{
				// We have to rebind
				if(remoteEP.AddressFamily == AddressFamily.InterNetwork)
					this.LocalEndPoint = new IPEndPoint(IPAddress.Any, 0);
				else
					this.LocalEndPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
				if(this.socket != null)
					this.socket.Close();
				this.socket = null;
			}

			// Discovery runs before encoding so the engine id, boots and time it sets are encoded
			// into the message.
			if(request.Version == SnmpVersion.Three)
				this.Discover(request, remoteEP);

			this.Socket.SendTo(
				request.Encode(),
				remoteEP);
		}

		/// <summary>
		/// Gets a Table of Variables
		/// </summary>
		/// <example>
		///  ManagerSlave sms = new ManagerSlave(manager);
		///  // 1.3.6.1.2.1.4.21.1.2 - The interface index to use to forward packets
		///  Variable[,] routingTable = sms.GetTable("1.3.6.1.2.1.4.21.1.2", "10.0.0.1");
		///  // Note: routingTable is indexed by dotted quad route destination entry
		///</example>
		///  
		/// <param name="tableOid"></param>
		/// <param name="agentNameOrAddress"></param>
		/// <returns></returns>
		public Variable[,] GetTable(string tableOid, string agentNameOrAddress)
		{
			return this.GetTable(
				tableOid,
				SnmpVersion.One,
				"public",
				null,
				this.Manager.Resolve(agentNameOrAddress, 161, this.LocalEndPoint.AddressFamily));
		}

		public Variable[,] GetTable(string tableOid, SnmpVersion version, string community, Security security, string agentNameOrAddress, int port)
		{
			return this.GetTable(
				tableOid,
				version,
				community,
				security,
				this.Manager.Resolve(agentNameOrAddress, port, this.LocalEndPoint.AddressFamily));
		}

		/// <summary>
		/// Walks the table with one GetNext per value. Versions 1 and 2 forbid security and default
		/// an empty community to "public", and version 3 requires security. The walk stops at an
		/// error status, an id outside tableOid or EndOfMibView, and each next request reuses the
		/// last response's community, version and security.
		/// </summary>
		public Variable[,] GetTable(string tableOid, SnmpVersion version, string community, Security security, IPEndPoint agentEP)
		{
			ArrayList varList = new ArrayList();

			// Create request for column listings
			GetNextMessage nextMessage = new GetNextMessage();
			if(version == SnmpVersion.One || version == SnmpVersion.Two)
			{
				if(security != null)
					throw new System.ArgumentException("Security cannot be set for version 1 or version 2 requests.", "security");
				if(community == null || community.Length == 0)
					community = "public";
				nextMessage.Community = community;
			}
			else if (version == SnmpVersion.Three)
			{
				if(security == null)
					throw new System.ArgumentException("Security must be set for version 3 requests.", "security");
			}

			nextMessage.Security = security;
			nextMessage.Version = version;
			nextMessage.Variables.Add(new Variable(tableOid));
	
			ResponseMessage response = this.GetResponse(nextMessage, agentEP);

			// Continue to request columns while our requests are in table
			while(response.ErrorStatus == ErrorStatus.NoError && 
				response.Variables[0].Id.StartsWith(tableOid) &&
				!(response.Variables[0].Value is QuateTec.SimpleType.EndOfMibView))
			{
				varList.Add(response.Variables[0]);
				
				nextMessage = new GetNextMessage();
				nextMessage.Community = response.Community;
				nextMessage.Version = response.Version;
				nextMessage.Security = response.Security;
				nextMessage.Variables.Add(new Variable(
					response.Variables[0].Id));

				response = this.GetResponse(nextMessage, agentEP);
			}

			return this.BuildTable(varList, tableOid);
		}

		public Variable[,] GetTable(string tableOid, SnmpVersion version, string community, Security security, string agentNameOrAddress, int port, int maxRepetitions)
		{
			return this.GetTable(
				tableOid,
				version,
				community,
				security,
				this.Manager.Resolve(agentNameOrAddress, port, this.LocalEndPoint.AddressFamily));
		}

		/// <summary>
		/// Walks the table with GetBulk requests of maxRepetitions values each; version 1 is
		/// rejected, and versions 2 and 3 follow the GetNext walk's community and security rules.
		/// </summary>
		public Variable[,] GetTable(string tableOid, SnmpVersion version, string community, Security security, IPEndPoint agentEP, int maxRepetitions)
		{
			ArrayList varList;
			varList = new ArrayList();

			// Create request for column listings
			GetBulkMessage bulkMessage = new GetBulkMessage();
			if(version == SnmpVersion.One)
				throw new System.ArgumentException("This method uses GetBulk requests which require version 2 or higher.", "version");
			else if(version == SnmpVersion.Two)
			{
				if(security != null)
					throw new System.ArgumentException("Security cannot be set for version 2 requests.", "security");
				if(community == null || community.Length == 0)
					community = "public";
				bulkMessage.Community = community;
			}
			else if (version == SnmpVersion.Three)
			{
				if(security == null)
					throw new System.ArgumentException("Security must be set for version 3 requests.", "security");
			}

			bool outOfTable = false;

			string oid = tableOid;

			// Continue to request columns while our requests are in table
			while(!outOfTable)
			{
				ResponseMessage response = this.GetResponse(agentEP, oid, community, maxRepetitions, version, security);
				Variable variable = null;
				// Values outside the table set outOfTable but do not stop the scan, so later
				// in-table values in the same response are still kept.
				for(int i = 0; i < response.Variables.Count; i++)
				{
					variable = response.Variables[i];
					if(response.ErrorStatus == ErrorStatus.NoError && 
						variable.Id.StartsWith(tableOid) &&
						!(variable.Value is QuateTec.SimpleType.EndOfMibView))
					{
						varList.Add(variable);
					}
					else
						outOfTable = true;
				}

				// The next batch continues from the last variable returned, whether or not it was
				// inside the table.
				oid = variable.Id;
			}

			return this.BuildTable(varList, tableOid);
		}

		/// <summary>
		/// Builds a GetBulk with no non-repeaters and one variable and sends it through
		/// GetResponse, so SNMPv3 discovery applies to each batch.
		/// </summary>
		ResponseMessage GetResponse(IPEndPoint agentEP, string oid, string comm, int maxRepetitions, SnmpVersion version, Security sec)
		{
			GetBulkMessage bulkMessage = new GetBulkMessage(); 
			bulkMessage.NonRepeaters = 0;
			bulkMessage.Repetitions = maxRepetitions;
			bulkMessage.Community = comm;
			bulkMessage.Version = version;
			bulkMessage.Security = sec;
		
			bulkMessage.Variables.Add(new Variable(oid));

			ResponseMessage response = this.GetResponse(bulkMessage, agentEP);
			return response;
		}

		/// <summary>
		/// Arranges walked values by row and column in two passes. Ids read as tableOid, ".1.", a
		/// column number, then the row index; pass one collects row indexes in order of first
		/// appearance and counts a column whenever the id leaves the current column prefix, and
		/// pass two places the values. With tableOid 1.3.6.1.2.1.2.2, id 1.3.6.1.2.1.2.2.1.2.7
		/// gives row "7" and prefix ".1.2". Unreached cells stay null.
		/// </summary>
		private Variable[,] BuildTable(ArrayList varList, string tableOid)
		{
			string idEx = ".1.0";
			int colCount = 0;
			ArrayList rowIndexes = new ArrayList();

			foreach(Variable variable in varList)
			{
				// tableOid.Length + 3 skips the ".1." after tableOid, so the dot found is the one
				// ending the column number.
				int lastIndex = variable.Id.IndexOf('.', tableOid.Length + 3);
				string rowIndex = variable.Id.Substring(lastIndex + 1);
				if(!rowIndexes.Contains(rowIndex))
					rowIndexes.Add(rowIndex);

				if(!variable.Id.StartsWith(tableOid + idEx))
				{
					colCount ++;
					string tCheck = variable.Id.Substring(tableOid.Length + 3);
					int charInd = tCheck.IndexOf('.');
					idEx = ".1." + tCheck.Substring(0, charInd);
				}
			}

			// Create table
			Variable[,] table = new Variable[rowIndexes.Count, colCount];

			idEx = ".1.0";
			// Starts at -1 so that the first column change moves it to index 0.
			colCount = -1;

			foreach(Variable variable in varList)
			{
				// Get the table row Index
				int lastIndex = variable.Id.IndexOf('.', tableOid.Length + 3);
				string rowIndex = variable.Id.Substring(lastIndex + 1);
				int rowInd = rowIndexes.IndexOf(rowIndex);

				if(!variable.Id.StartsWith(tableOid + idEx))
				{
					colCount ++;

					// Step through columns
					string tCheck = variable.Id.Substring(tableOid.Length + 3);
					int charInd = tCheck.IndexOf('.');
					idEx = ".1." + tCheck.Substring(0, charInd);
				}

				table[rowInd, colCount] = variable;
			}

			return table;
		}

		/// <summary>
		/// Maps the report's first variable id to a SecurityErrorCode and always throws; for the
		/// time-window and unknown-engine counters it also drops the cached engine so that the next
		/// Send rediscovers it.
		/// </summary>
		void ThrowReportError(ReportMessage report, RequestMessage request, IPEndPoint remoteEP)
		{
			SecurityErrorCode code;
			Variable variable = report.Variables[0];
			if(variable.Id == "1.3.6.1.6.3.15.1.1.1.0")
				code = SecurityErrorCode.Unsupported;
			else if(variable.Id == "1.3.6.1.6.3.15.1.1.2.0")
			{
				code = SecurityErrorCode.NotInTimeWindow;
				lock(this.Manager.DiscoveredEngines)
					this.Manager.DiscoveredEngines.Remove(remoteEP);
			}
			else if(variable.Id == "1.3.6.1.6.3.15.1.1.3.0")
				code = SecurityErrorCode.InvalidUsername;
			else if(variable.Id == "1.3.6.1.6.3.15.1.1.4.0")
			{
				code = SecurityErrorCode.UnknownEngineId;
				lock(this.Manager.DiscoveredEngines)
					this.Manager.DiscoveredEngines.Remove(remoteEP);
			}
			else if(variable.Id == "1.3.6.1.6.3.15.1.1.5.0")
				code = SecurityErrorCode.AuthorizationFailed;
			else if(variable.Id == "1.3.6.1.6.3.15.1.1.6.0")
				code = SecurityErrorCode.PrivacyFailure;
			else
				code = SecurityErrorCode.UnknownReportValue;

			throw new SecurityException(code, request, report);
		}
	}
}
