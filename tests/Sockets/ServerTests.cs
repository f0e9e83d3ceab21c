/*
 * Exercises Server in two tests. The echo test starts it on a free loopback port with a
 * per-connection handler and a state value, connects two Tcp clients, and checks that Abort drops
 * every connection. The TLS test secures one connection in both directions with a freshly made
 * self-signed certificate. Handlers run off the test thread, so their results come back through
 * captured variables and an event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Briderix.Sockets;
using Xunit;

namespace Briderix.Tests.Sockets
{
    public class ServerTests
    {
        /// <summary>
        /// The server is started on port 0, so the real port is read from its listening socket.
        /// </summary>
        private static int Port(Server server)
        {
            return ((System.Net.IPEndPoint)server.Socket.LocalEndPoint).Port;
        }

        [Fact]
        public void TwoClientsExchangeDataThenAbort()
        {
            using (Server server = new Server())
            {
                List<int> counts = new List<int>();
                server.ConnectionsChanged += (s, e) => { lock (counts) counts.Add(server.Connections.Count); };
                server.Start((tcp, state) =>
                {
                    Data line = tcp.ReadToDelimiter("\n");
                    // The state passed to Start, here "echo:", reaches every handler, so each
                    // reply is the prefix plus the received line.
                    tcp.Write(state + line.ToString());
                }, new IPEndPoint("127.0.0.1", 0), "echo:");
                using (Tcp first = new Tcp())
                using (Tcp second = new Tcp())
                {
                    first.Connect(new TcpSession(new IPEndPoint("127.0.0.1", Port(server))));
                    second.Connect(new TcpSession(new IPEndPoint("127.0.0.1", Port(server))));
                    // The second client writes first, so each client getting back its own line
                    // shows the two connections are served apart.
                    second.Write("two\n");
                    first.Write("one\n");
                    Assert.Equal("echo:one\n", first.ReadToDelimiter("\n").ToString());
                    Assert.Equal("echo:two\n", second.ReadToDelimiter("\n").ToString());
                    Assert.Equal(2, server.Connections.Count);
                    server.Abort();
                    Assert.Null(server.Socket);
                    Assert.Empty(server.Connections);
                    // After Abort the client's read yields null rather than data.
                    Assert.Null(first.ReadToEnd());
                }
                // Skipping the first recorded count, the next three must read 2, 1, 0: both
                // clients connected, then Abort removed them one at a time.
                lock (counts) Assert.Equal(new[] { 2, 1, 0 }, counts.GetRange(1, 3));
            }
        }

        private static X509Certificate2 MakeCertificate()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string pfx = Path.Combine(folder, "server.pfx");
            // Runs openssl through sh to make a one-day self-signed key and certificate for
            // CN=localhost. It then packs them into server.pfx with the password "test", and the
            // folder is deleted once the certificate is loaded.
            Process.Start(new ProcessStartInfo("sh", "-c \"openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost " +
                "-keyout key.pem -out cert.pem 2>/dev/null && openssl pkcs12 -export -inkey key.pem -in cert.pem -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out server.pfx -passout pass:test\"")
            { WorkingDirectory = folder, UseShellExecute = false }).WaitForExit();
            X509Certificate2 certificate = new X509Certificate2(pfx, "test");
            Directory.Delete(folder, true);
            return certificate;
        }

        [Fact]
        public void TlsBothWaysThenShutdown()
        {
            X509Certificate2 certificate = MakeCertificate();
            string serverRead = null;
            ConnectionState serverState = ConnectionState.Closed;
            ManualResetEvent done = new ManualResetEvent(false);
            using (Server server = new Server())
            {
                server.Start((tcp, state) =>
                {
                    ServerSecurity security = new ServerSecurity();
                    security.Certificate = certificate;
                    security.Protocols = SslProtocols.Tls12;
                    tcp.AuthenticateAsServer(security);
                    // The state is captured inside the handler right after the server side of the
                    // handshake, then checked on the test thread once done is set.
                    serverState = tcp.State;
                    serverRead = tcp.ReadToDelimiter("\n").ToString();
                    tcp.Write("secure reply\n");
                    done.Set();
                }, new IPEndPoint("127.0.0.1", 0), null);
                using (Tcp client = new Tcp())
                {
                    TcpSession session = new TcpSession(new IPEndPoint("127.0.0.1", Port(server)));
                    session.Security = new ClientSecurity();
                    session.Security.TargetHost = "localhost";
                    session.Security.Protocols = SslProtocols.Tls12;
                    // The certificate is self-signed, so validation accepts the peer only when its
                    // hash equals that of the generated certificate.
                    session.Security.ValidationCallback = (s, c, ch, errors) => c.GetCertHashString() == certificate.GetCertHashString();
                    client.Connect(session);
                    client.AuthenticateAsClient(session);
                    Assert.Equal(ConnectionState.ConnectedAndSecure, client.State);
                    client.Write("secure hello\n");
                    Assert.Equal("secure reply\n", client.ReadToDelimiter("\n").ToString());
                    Assert.True(done.WaitOne(5000));
                    Assert.Equal("secure hello\n", serverRead);
                    Assert.Equal(ConnectionState.ConnectedAndSecure, serverState);
                    // Ending TLS leaves the plain TCP connection open, so the state goes back to
                    // Connected.
                    client.ShutdownSsl();
                    Assert.Equal(ConnectionState.Connected, client.State);
                }
            }
        }
    }
}
