/*
 * Declares shared enums and delegate signatures: connection and security state, data direction,
 * proxy kinds, worker-thread entry points for Tcp, DnsSlave and PingSlave, and async callbacks
 * that carry data, an exception and caller state.
 */
namespace Briderix.Sockets
{
	using System;

	public delegate void ConnectThreadStart(Tcp tcp, object state);

	public enum ConnectionState
	{
		Closed = 0,
		Connected = 1,
		ConnectedAndSecure = 2
	}

	public enum DataDirection
	{
		In = 0,
		Out = 1
	}

	public delegate void DnsThreadStart(DnsSlave dns, object state);

	public delegate void PingThreadStart(PingSlave ping, object state);

	public enum ProxyType
	{
		None = 0,
		Http = 1,
		Socks4 = 2,
		Socks5 = 3,
		Open = 4,
		Site = 5,
		User = 6
	}

	public delegate void TcpAsyncCallback(TcpBase tcp, Data data, Exception exception, object state);

	public delegate void UdpAsyncCallback(UdpBase udp, Datagram datagram, Exception exception, object state);
}
