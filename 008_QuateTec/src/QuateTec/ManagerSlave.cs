/*
 * Bound to one Manager, it exposes a UdpSocket getter that returns null, plus Close and Send of a
 * request to an endpoint.
 */
using System.Net;
using System.Net.Sockets;
using Briderix.Common;

namespace QuateTec
{
	public class ManagerSlave
	{
		public ManagerSlave(Manager manager) { }

		public UdpSocket Socket { get { return null; } }

		public void Close() { }
		public void Send(RequestMessage request, IPEndPoint remoteEndPoint) { }
	}
}
