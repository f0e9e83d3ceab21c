namespace Briderix.Sockets {
	/// <summary>Async read delegate.</summary>
	public delegate void ReadAsyncCompleted(TcpBase tcp, Data data, object state);
	/// <summary>Async receive delegate.</summary>
	public delegate void ReceiveAsyncCompleted(UdpBase udp, Datagram datagram, object state);
}
