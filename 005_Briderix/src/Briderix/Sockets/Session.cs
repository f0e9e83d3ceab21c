/*
 * Holds the local and remote endpoints of a connection. The parameterless constructor fills both
 * with empty endpoints; the other takes the remote endpoint and makes a local one of the same
 * address family.
 */
using System;
using System.ComponentModel;

namespace Briderix.Sockets
{
	[Serializable]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class Session
	{
		public Session()
		{
			LocalEndPoint = new IPEndPoint();
			RemoteEndPoint = new IPEndPoint();
		}

		public Session(IPEndPoint remoteEP)
		{
			RemoteEndPoint = remoteEP;
			LocalEndPoint = new IPEndPoint(RemoteEndPoint.AddressFamily);
		}

		[Description("IPEndPoint of the remote server to connect to.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IPEndPoint RemoteEndPoint { get; set; }

		[Description("Local IPEndPoint to bind to.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IPEndPoint LocalEndPoint { get; set; }
	}
}
