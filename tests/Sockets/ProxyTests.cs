/*
 * Checks the bytes a Tcp client sends when it connects through a SOCKS4, SOCKS5 or HTTP proxy.
 * Each handshake lambda plays the proxy over Loopback: it records the client's request and writes
 * a reply. Tunnel then has the proxy echo four bytes, so getting "data" back proves the tunnel
 * carries traffic. Refusing replies must surface as exceptions whose messages name the refusal.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Briderix.Sockets;
using Xunit;

namespace Briderix.Tests.Sockets
{
    public class ProxyTests
    {
        private static byte[] Read(NetworkStream s, int count)
        {
            byte[] b = new byte[count];
            for (int n = 0; n < count; n += s.Read(b, n, count - n)) { }
            return b;
        }

        /// <summary>Connects through the fake proxy to far.example:7000, then exchanges a line through the tunnel.</summary>
        private static string Tunnel(ProxyType type, string user, Action<NetworkStream> handshake)
        {
            using (Loopback proxy = new Loopback(s => { handshake(s); Loopback.Send(s, Loopback.Receive(s, 4)); }))
            using (Tcp tcp = new Tcp())
            {
                TcpSession session = new TcpSession(new Briderix.Sockets.IPEndPoint("10.1.2.3", "10.1.2.3", 7000, 0));
                session.Proxy.Type = type;
                session.Proxy.RemoteEndPoint = proxy.EndPoint;
                session.Proxy.Username = user;
                session.Proxy.Password = "secret";
                tcp.Connect(session);
                tcp.Write("data");
                return tcp.ReadToCount(new byte[4], 0, 4).ToString();
            }
        }

        [Fact]
        public void Socks4()
        {
            byte[] request = null;
            Assert.Equal("data", Tunnel(ProxyType.Socks4, "bob", s =>
            {
                request = Read(s, 12);
                // The eight-byte SOCKS4 reply grants the request with 90 in its second byte.
                s.Write(new byte[] { 0, 90, 0, 0, 0, 0, 0, 0 }, 0, 8);
            }));
            // The request is version 4, command 1 (connect), port 7000 as 0x1B 0x58 in network
            // order, the four address bytes, then the user id "bob" ended by a NUL: 12 bytes in
            // all.
            Assert.Equal(new byte[] { 4, 1, 0x1B, 0x58, 10, 1, 2, 3, (byte)'b', (byte)'o', (byte)'b', 0 }, request);
        }

        [Fact]
        public void Socks5WithoutAndWithSignIn()
        {
            byte[] greeting = null, connect = null;
            Assert.Equal("data", Tunnel(ProxyType.Socks5, "", s =>
            {
                greeting = Read(s, 3);
                s.Write(new byte[] { 5, 0 }, 0, 2);
                connect = Read(s, 10);
                s.Write(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 }, 0, 10);
            }));
            Assert.Equal(new byte[] { 5, 1, 0 }, greeting);
            Assert.Equal(new byte[] { 5, 1, 0, 1, 10, 1, 2, 3, 0x1B, 0x58 }, connect);

            byte[] signIn = null;
            Assert.Equal("data", Tunnel(ProxyType.Socks5, "bob", s =>
            {
                greeting = Read(s, 4);
                // With a user name the greeting offers methods 0 and 2, and the proxy picks 2,
                // user name and password.
                s.Write(new byte[] { 5, 2 }, 0, 2);
                signIn = Read(s, 12);
                s.Write(new byte[] { 1, 0 }, 0, 2);
                Read(s, 10);
                s.Write(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 }, 0, 10);
            }));
            Assert.Equal(new byte[] { 5, 2, 0, 2 }, greeting);
            // The sign-in is version 1, length 3, "bob", length 6, "secret": 12 bytes, the count
            // the proxy read.
            Assert.Equal("\u0001\u0003bob\u0006secret", Encoding.ASCII.GetString(signIn));
        }

        [Fact]
        public void TlsThroughProxyNamesTheDestination()
        {
            string hello = null;
            using (Loopback proxy = new Loopback(s =>
            {
                Read(s, 3);
                s.Write(new byte[] { 5, 0 }, 0, 2);
                Read(s, 10);
                s.Write(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 }, 0, 10);
                byte[] record = new byte[1024];
                // A single Read takes what the client sends first after the tunnel opens, the
                // start of its TLS hello. Decoding it as ASCII is enough to find the host name
                // inside.
                hello = Encoding.ASCII.GetString(record, 0, s.Read(record, 0, record.Length));
            }))
            using (Tcp tcp = new Tcp())
            {
                TcpSession session = new TcpSession(new Briderix.Sockets.IPEndPoint("far.example", "127.0.0.1", 7000, 0));
                session.Proxy.Type = ProxyType.Socks5;
                session.Proxy.RemoteEndPoint = new Briderix.Sockets.IPEndPoint("proxy.example", "127.0.0.1", proxy.Port, 0);
                tcp.Connect(session);
                // The fake proxy returns after reading the hello, which closes the connection, so
                // the TLS handshake is expected to fail. Only the hello that was sent matters
                // here.
                Assert.ThrowsAny<Exception>(() => tcp.AuthenticateAsClient(session));
            }
            // With no TargetHost the TLS hello names the destination, not the proxy.
            Assert.Contains("far.example", hello);
        }

        [Fact]
        public void HttpConnectWithBasic()
        {
            string request = null;
            Assert.Equal("data", Tunnel(ProxyType.Http, "bob", s =>
            {
                StringBuilder text = new StringBuilder();
                while (!text.ToString().EndsWith("\r\n\r\n"))
                    text.Append((char)s.ReadByte());
                request = text.ToString();
                Loopback.Send(s, "HTTP/1.1 200 Connection established\r\n\r\n");
            }));
            Assert.Equal("CONNECT 10.1.2.3:7000 HTTP/1.1\r\nHost: 10.1.2.3:7000\r\nProxy-Authorization: Basic " +
                Convert.ToBase64String(Encoding.ASCII.GetBytes("bob:secret")) + "\r\n\r\n", request);
        }

        [Fact]
        public void RefusingProxiesGiveResourceText()
        {
            Exception e = Assert.ThrowsAny<Exception>(() => Tunnel(ProxyType.Socks5, "bob", s =>
            {
                Read(s, 4);
                s.Write(new byte[] { 5, 2 }, 0, 2);
                Read(s, 12);
                // Status 1 in the sign-in reply refuses the user name and password.
                s.Write(new byte[] { 1, 1 }, 0, 2);
                s.Close();
            }));
            Assert.Equal("The SOCKS5 proxy rejected the user name and password.", e.Message);
            e = Assert.ThrowsAny<Exception>(() => Tunnel(ProxyType.Socks4, "", s =>
            {
                // With an empty user id the SOCKS4 request is 9 bytes, the 8-byte header plus the
                // closing NUL, and status 91 in the reply rejects it.
                Read(s, 9);
                s.Write(new byte[] { 0, 91, 0, 0, 0, 0, 0, 0 }, 0, 8);
                s.Close();
            }));
            Assert.Equal("The SOCKS4 request was rejected or failed.", e.Message);
            // A proxy that closes without any reply must give the same message as an explicit
            // rejection.
            e = Assert.ThrowsAny<Exception>(() => Tunnel(ProxyType.Socks4, "", s => { Read(s, 9); s.Close(); }));
            Assert.Equal("The SOCKS4 request was rejected or failed.", e.Message);
            e = Assert.ThrowsAny<Exception>(() => Tunnel(ProxyType.Http, "", s =>
            {
                // Stops after a line feed followed by a carriage return, a pair only the closing
                // blank line contains. The next read takes its final line feed, so the whole
                // request is consumed before the 407 answer.
                while (s.ReadByte() != '\n' || s.ReadByte() != '\r') { }
                s.ReadByte();
                Loopback.Send(s, "HTTP/1.1 407 Proxy Authentication Required\r\n\r\n");
                s.Close();
            }));
            Assert.StartsWith("The HTTP proxy did not answer 200", e.Message);
        }
    }
}
