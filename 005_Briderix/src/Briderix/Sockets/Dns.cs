/*
 * Lists the DNS servers of every network adapter that is up, as endpoints on port 53, and runs
 * caller work on the thread pool with a DnsSlave tied to this component and a local endpoint. The
 * server list is held in a static field that is filled on the first read of Servers and shared by
 * all instances. Start queues a PendingInvocation through ExecuteInvocation, which leads back to
 * OnInvocation on a pool thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Net;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Permissions;
using System.Security;

namespace Briderix.Sockets
{
	/// <summary>
	/// <para>
	/// Provides simple domain name resolution functionality.
	/// </para>
	/// </summary>
	[Description("The Dns Component provides name resolution for email addresses, hostnames, and IP addresses.")]
	[LicenseProvider(typeof(LicenseProvider))]
	[ToolboxItem(true)]
	public class Dns : ComponentBase
	{
		public const int DefaultPort = 53;

		/// <summary>
		/// Shared by all instances; null until the first Servers read, after which nothing here
		/// rebuilds it.
		/// </summary>
		private static List<IPEndPoint> servers = null;

		public Dns()
			: this(null) { }

		/// <summary>
		/// <para>
		/// Initializes a new instance of the <see cref="Dns"/> class with a specified System.ComponentModel.IContainer.
		/// </para>
		/// </summary>
		/// <param name="container"><para>A System.ComponentModel.IContainer for holding the component.</para></param>
		public Dns(IContainer container)
		{
			if (container != null)
				container.Add(this);
		}

		[SecuritySafeCritical]
		private void GetServers()
		{
			servers = new List<IPEndPoint>();
			NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
			foreach (var adapter in adapters)
			{
				// Adapters that are not Up contribute no servers.
				if (adapter.OperationalStatus != OperationalStatus.Up)
					continue;
				foreach (var server in adapter.GetIPProperties().DnsAddresses)
				{
					var ep = new IPEndPoint(server, DefaultPort);
					// An address listed by several adapters is added once, so two adapters that
					// both list the same server give one entry.
					if (servers.Contains(ep))
						continue;
					servers.Add(new IPEndPoint(server, DefaultPort));
				}
			}
		}

		public List<IPEndPoint> Servers
		{
			get { var servers = Dns.servers; if (servers == null) GetServers(); return Dns.servers; }
		}

		public void Start(DnsThreadStart worker, object state)
		{
			this.Start(worker, new IPEndPoint(), state);
		}

		public void Start(DnsThreadStart worker, IPEndPoint localEndPoint, object state)
		{
			// Arguments are packed in a fixed order, with index 0 the local endpoint and index 1
			// the state; OnInvocation reads them back by these positions.
			ThreadPool.QueueUserWorkItem(ExecuteInvocation, new PendingInvocation(worker,
				new object[] { localEndPoint, state }));
		}

		internal override void OnInvocation(PendingInvocation parameters)
		{
			(parameters.Target as DnsThreadStart).Invoke(new DnsSlave(this, parameters.Arguments[0] as IPEndPoint), parameters.Arguments[1]);
		}
	}

}
