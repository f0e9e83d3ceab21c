// Stand-in for a BouncyCastle DTLS whose calls take the peer's address (DatagramTransport, DtlsTransport,
// DtlsClientProtocol, DtlsServerProtocol), as the DTLS files of 003_QuateTec call it. It hands on to the
// stock classes of Portable.BouncyCastle 1.9.0, binding each peer's address to a transport of its own.
using System.Net;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.Security;

internal interface DatagramTransport
{
	int GetReceiveLimit();
	int GetSendLimit();
	int Receive(byte[] buf, int off, int len, int waitMillis, IPEndPoint peer);
	void Send(byte[] buf, int off, int len, IPEndPoint peer);
	void Close(IPEndPoint peer);
}

/// <summary>The stock transport of one peer of a shared transport.</summary>
internal class PeerDatagramTransport : Org.BouncyCastle.Crypto.Tls.DatagramTransport
{
	private readonly DatagramTransport transport;
	private readonly IPEndPoint peer;
	internal PeerDatagramTransport(DatagramTransport transport, IPEndPoint peer) { this.transport = transport; this.peer = peer; }
	public int GetReceiveLimit() { return transport.GetReceiveLimit(); }
	public int GetSendLimit() { return transport.GetSendLimit(); }
	/// <summary>A receive that times out gives -1, as the stock record layer expects.</summary>
	public int Receive(byte[] buf, int off, int len, int waitMillis)
	{
		try { return transport.Receive(buf, off, len, waitMillis, peer); }
		catch (System.TimeoutException) { return -1; }
	}
	public void Send(byte[] buf, int off, int len) { transport.Send(buf, off, len, peer); }
	public void Close() { transport.Close(peer); }
}

internal class DtlsTransport
{
	private readonly Org.BouncyCastle.Crypto.Tls.DtlsTransport transport;
	internal DtlsTransport(Org.BouncyCastle.Crypto.Tls.DtlsTransport transport) { this.transport = transport; }
	public int Receive(byte[] buf, int off, int len, int waitMillis, IPEndPoint peer) { return transport.Receive(buf, off, len, waitMillis); }
	public void Send(byte[] buf, int off, int len, IPEndPoint peer) { transport.Send(buf, off, len); }
	public void Close(IPEndPoint peer) { transport.Close(); }
}

internal class DtlsClientProtocol
{
	private readonly Org.BouncyCastle.Crypto.Tls.DtlsClientProtocol protocol;
	internal DtlsClientProtocol(SecureRandom random) { protocol = new Org.BouncyCastle.Crypto.Tls.DtlsClientProtocol(random); }
	public DtlsTransport Connect(TlsClient client, DatagramTransport transport, IPEndPoint server) { return new DtlsTransport(protocol.Connect(client, new PeerDatagramTransport(transport, server))); }
}

internal class DtlsServerProtocol
{
	private readonly Org.BouncyCastle.Crypto.Tls.DtlsServerProtocol protocol;
	internal DtlsServerProtocol(SecureRandom random) { protocol = new Org.BouncyCastle.Crypto.Tls.DtlsServerProtocol(random); }
	public DtlsTransport Accept(TlsServer server, DatagramTransport transport, IPEndPoint client) { return new DtlsTransport(protocol.Accept(server, new PeerDatagramTransport(transport, client))); }
}
