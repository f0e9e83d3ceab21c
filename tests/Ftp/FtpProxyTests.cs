/*
 * Checks how a Tcp signs in through an FTP proxy of each ProxyType by running it against a
 * scripted proxy on loopback. Exchange pairs each command line the client sends with a canned
 * reply. Once the replies run out, it echoes the next line, so the client's own write of "data"
 * proves the connection went through to the far host. Each test compares either the recorded
 * command lines or the reply code carried by the FtpProtocolException that was thrown.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Briderix.Ftp;
using Briderix.Sockets;
using Xunit;

namespace Briderix.Tests.Ftp
{
    public class FtpProxyTests
    {
        // A fake FTP proxy on a free loopback port: it greets with 220, answers each command line
        // with the next reply (null: no answer), then echoes one line of data as the far side.
        // It returns the command lines it saw.
        static List<string> Exchange(ProxyType type, string password, string greeting, params string[] replies)
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint so
            // tests never fight over one.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            List<string> seen = new List<string>();
            Task server = Task.Run(() =>
            {
                using (TcpClient c = listener.AcceptTcpClient())
                {
                    c.ReceiveTimeout = 5000;
                    NetworkStream s = c.GetStream();
                    StreamReader reader = new StreamReader(s, Encoding.ASCII);
                    Send(s, greeting);
                    foreach (string reply in replies)
                    {
                        // Each reply goes out only after a full command line has been read, so the
                        // client must wait for an answer before sending its next command.
                        seen.Add(reader.ReadLine());
                        Send(s, reply);
                    }
                    // ReadLine strips the line end, so it is added back for the client's
                    // ReadToDelimiter("\r\n") to find.
                    Send(s, reader.ReadLine() + "\r\n");
                }
            });
            try
            {
                using (Tcp tcp = new Tcp())
                {
                    tcp.SocketOption.ReceiveTimeout = 5000;
                    // The session targets localhost:21 while the socket goes to the proxy
                    // endpoint; the host name only shows up in the OPEN or SITE line the proxy
                    // receives.
                    TcpSession session = new TcpSession(new Briderix.Sockets.IPEndPoint("localhost", 21));
                    session.Proxy.Type = type;
                    session.Proxy.RemoteEndPoint = new Briderix.Sockets.IPEndPoint("127.0.0.1", port);
                    session.Proxy.Username = "ann";
                    session.Proxy.Password = password;
                    tcp.Connect(session);
                    tcp.Write("data\r\n");
                    Assert.Equal("data\r\n", tcp.ReadToDelimiter("\r\n").ToString());
                }
                // Waiting on the server task makes sure it read every expected command before seen
                // is returned; a timeout fails the test instead of returning a partial list.
                Assert.True(server.Wait(5000));
                return seen;
            }
            finally
            {
                // Stopping in finally frees the listener even when the sign-in throws and the
                // assertions are never reached.
                listener.Stop();
            }
        }

        static void Send(Stream s, string reply)
        {
            // A null reply leaves the command unanswered, as the tests do for OPEN and SITE, which
            // the client follows straight away with its data.
            if (reply != null)
            {
                byte[] b = Encoding.ASCII.GetBytes(reply);
                s.Write(b, 0, b.Length);
            }
        }

        [Fact]
        public void OpenProxySignsInThenOpensHost()
        {
            Assert.Equal(new[] { "USER ann", "PASS secret", "OPEN localhost" },
                Exchange(ProxyType.Open, "secret", "220 proxy\r\n", "331 Password required\r\n", "230 Logged in\r\n", null));
        }

        [Fact]
        public void SiteAndUserProxiesSendTheirSignIn()
        {
            Assert.Equal(new[] { "USER ann", "PASS secret", "SITE localhost" },
                Exchange(ProxyType.Site, "secret", "220 proxy\r\n", "331 Password required\r\n", "230 Logged in\r\n", null));
            Assert.Equal(new[] { "USER ann", "PASS secret" },
                Exchange(ProxyType.User, "secret", "220 proxy\r\n", "331 Password required\r\n", "230 Logged in\r\n"));
        }

        [Fact]
        public void RefusedSignInThrowsWithReplyCode()
        {
            FtpProtocolException e = Assert.Throws<FtpProtocolException>(() =>
                Exchange(ProxyType.Open, "secret", "220 proxy\r\n", "331 Password required\r\n", "530 Login incorrect\r\n"));
            Assert.Equal(530, e.Response.Code);
            Assert.Equal(530, Assert.Throws<FtpProtocolException>(() =>
                Exchange(ProxyType.User, "secret", "220 proxy\r\n", "331 Password required\r\n", "530 Login incorrect\r\n")).Response.Code);
        }

        [Fact]
        public void SignInSkipsWhatTheProxyDoesNotAsk()
        {
            // 230 to USER: no PASS. No password: no sign-in at all.
            Assert.Equal(new[] { "USER ann", "OPEN localhost" },
                Exchange(ProxyType.Open, "secret", "220 proxy\r\n", "230 Logged in\r\n", null));
            // new string[] { null } is needed because a lone null argument would bind to the
            // params array itself, making replies null rather than one unanswered line.
            Assert.Equal(new[] { "OPEN localhost" },
                Exchange(ProxyType.Open, "", "220 proxy\r\n", new string[] { null }));
        }

        [Fact]
        public void UnexpectedRepliesThrow()
        {
            // A greeting other than 220; a USER proxy takes only 331 on USER.
            Assert.Equal(421, Assert.Throws<FtpProtocolException>(() =>
                Exchange(ProxyType.Site, "secret", "421 Busy\r\n")).Response.Code);
            // A 230 to USER is accepted by an Open proxy but not by a User proxy, which needs 331,
            // so the code in the exception is 230.
            Assert.Equal(230, Assert.Throws<FtpProtocolException>(() =>
                Exchange(ProxyType.User, "secret", "220 proxy\r\n", "230 Logged in\r\n")).Response.Code);
        }
    }
}
