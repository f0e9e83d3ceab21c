/*
 * Tests drive the Telnet client against loopback hosts started by Serve, which run the given
 * handler for each expected connection and collect what each handler returns into server.Result.
 * Each test connects the client, reads, logs in or sends, and closes. It then checks both what the
 * client decoded and the raw bytes the host read. The constants are wire bytes, so expectations
 * are written exactly as they appear on the socket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Tasks;
using Briderix.Sockets;
using Briderix.Telnet;
using Xunit;
using static Briderix.Tests.Telnet.Loopback;

namespace Briderix.Tests.Telnet
{
    public class TelnetTests
    {
        /// <summary>
        /// Telnet command bytes from RFC 854, written out so assertions compare raw bytes rather
        /// than the library's own enums.
        /// </summary>
        const byte IAC = 255, DONT = 254, DO = 253, WILL = 251, SB = 250, SE = 240;
        /// <summary>
        /// Option codes: terminal type, window size (NAWS), echo and suppress-go-ahead.
        /// </summary>
        const byte TTYPE = 24, NAWS = 31, ECHO = 1, SGA = 3;

        /// <summary>
        /// The port is the one Serve picked for the listener, so every test reaches its own host.
        /// </summary>
        static TcpSession Session(int port)
        {
            return new TcpSession(new Briderix.Sockets.IPEndPoint("127.0.0.1", port));
        }

        [Fact]
        public void NegotiatesAndEscapes()
        {
            int port;
            var server = Serve(out port, 1, c =>
            {
                NetworkStream s = c.GetStream();
                // One write asks the client to enable terminal type and window size and offers
                // echo and suppress-go-ahead.
                Send(s, IAC, DO, TTYPE, IAC, DO, NAWS, IAC, WILL, ECHO, IAC, WILL, SGA);
                // Blocks until the client reports its window: 0,80,0,24 is two big-endian 16-bit
                // values, width 80 and height 24.
                byte[] got = ReadUntil(s, new byte[] { IAC, SB, NAWS, 0, 80, 0, 24, IAC, SE });
                Send(s, IAC, SB, TTYPE, 1, IAC, SE, (byte)'A', IAC, IAC, (byte)'B', 13, 0, (byte)'C', 10);
                return new[] { got, ReadUntil(s, null) };
            });
            using (Briderix.Telnet.Telnet telnet = new Briderix.Telnet.Telnet())
            {
                telnet.Connect(Session(port));
                Data data = telnet.ReadToDelimiter("\n");
                // Decoding drops the subnegotiation, collapses IAC IAC to 255 and turns CR NUL
                // into 13, so A,IAC,IAC,B,CR,NUL,C,LF yields 65,255,66,13,67,10.
                Assert.Equal(new byte[] { 65, 255, 66, 13, 67, 10 }, data.Buffer);
                Assert.Equal(OptionState.On, telnet.Echo);
                telnet.Write(new byte[] { 120, 255, 13, 65 });
                telnet.Close();
            }
            byte[][] received = server.Result[0];
            // The client's answers must arrive in this exact order and adjacent.
            Assert.True(Contains(received[0], new byte[] { IAC, WILL, SGA, IAC, WILL, NAWS, IAC, WILL, TTYPE, IAC, DO, SGA, IAC, DO, ECHO }));
            // Terminal type IS (0) followed by the ASCII letters "tty".
            Assert.True(Contains(received[1], new byte[] { IAC, SB, TTYPE, 0, 116, 116, 121, IAC, SE }));
            Assert.True(Contains(received[1], new byte[] { 120, IAC, IAC, 13, 0, 65 }));
        }

        [Fact]
        public void LoginAnswersPrompts()
        {
            int port;
            // Three connections, one for each using block below; the password read picks the
            // host's reply.
            var server = Serve(out port, 3, c =>
            {
                NetworkStream s = c.GetStream();
                Send(s, Ascii("login: "));
                ReadUntil(s, Ascii("user\r\n"));
                Send(s, Ascii("Password: "));
                string password = System.Text.Encoding.ASCII.GetString(ReadUntil(s, Ascii("\r\n")));
                Send(s, Ascii(password == "secret\r\n" ? "Welcome\r\n$ " : password == "wrong\r\n" ? "Login incorrect\r\n" : "Login incorrect\r\nlogin: "));
                // After the wrong password the handler returns without waiting for the client.
                if (password != "wrong\r\n")
                    ReadUntil(s, null);
                return 0;
            });
            using (Briderix.Telnet.Telnet telnet = new Briderix.Telnet.Telnet())
            {
                telnet.Connect(Session(port));
                Data data = telnet.Login(new Credentials("user", "secret", "$ "));
                // The result holds everything read across both prompts, up to and including the "$
                // " shell prompt.
                Assert.Equal("login: Password: Welcome\r\n$ ", data.ToString());
            }
            // A host that closes after a wrong password: the caller gets the DataException.
            using (Briderix.Telnet.Telnet telnet = new Briderix.Telnet.Telnet())
            {
                telnet.Connect(Session(port));
                // The expected text begins with the space after "Password:", so DataRead holds
                // only what followed that prompt.
                Assert.Equal(" Login incorrect\r\n", Assert.Throws<DataException>(() => telnet.Login(new Credentials("user", "wrong", "$ "))).DataRead.ToString());
            }
            // A host that prompts again: after PromptTimeout the exchange so far is returned.
            using (Briderix.Telnet.Telnet telnet = new Briderix.Telnet.Telnet())
            {
                telnet.Connect(Session(port));
                // No "$ " ever arrives, so Login stops after the 500 ms PromptTimeout instead of
                // failing.
                Assert.Equal("login: Password: Login incorrect\r\nlogin: ", telnet.Login(new Credentials("user", "again", "$ ") { PromptTimeout = 500 }).ToString());
            }
            // Waiting surfaces any exception thrown inside the host handlers.
            server.Wait();
        }

        [Fact]
        public void LoginEndsAfterPromptTimeout()
        {
            int port;
            var server = Serve(out port, 1, c =>
            {
                NetworkStream s = c.GetStream();
                Send(s, Ascii("Welcome\r\n"));
                ReadUntil(s, null);
                return 0;
            });
            using (Briderix.Telnet.Telnet telnet = new Briderix.Telnet.Telnet())
            {
                telnet.Connect(Session(port));
                // A long socket timeout shows that the wait is bounded by PromptTimeout and not by
                // this value.
                telnet.SocketOption.ReceiveTimeout = 9000;
                Stopwatch watch = Stopwatch.StartNew();
                // No "login:" prompt is ever sent, so the failure names the username prompt.
                ArgumentException e = Assert.Throws<ArgumentException>(() => telnet.Login(new Credentials("user", "secret", "$ ") { PromptTimeout = 500 }));
                // The lower bound sits near the 500 ms timeout and the upper bound is well under
                // the 9000 ms socket timeout.
                Assert.InRange(watch.ElapsedMilliseconds, 400, 4000);
                Assert.Equal("Credentials.UsernamePrompt", e.ParamName);
                Assert.Equal(9000, telnet.SocketOption.ReceiveTimeout);
            }
            server.Wait();
        }

        [Fact]
        public void ReconnectNegotiatesAgain()
        {
            int port;
            var server = Serve(out port, 2, c =>
            {
                NetworkStream s = c.GetStream();
                Send(s, IAC, DO, TTYPE, (byte)'o', (byte)'k', 10);
                return ReadUntil(s, null);
            });
            using (Briderix.Telnet.Telnet telnet = new Briderix.Telnet.Telnet())
            {
                for (int i = 0; i < 2; i++)
                {
                    telnet.Connect(Session(port));
                    Assert.Equal("ok\n", telnet.ReadToDelimiter("\n").ToString());
                    telnet.Close();
                }
            }
            foreach (byte[] received in server.Result)
                Assert.True(Contains(received, new byte[] { IAC, WILL, TTYPE }));
        }

        [Fact]
        public void ConnectsThroughSocks5()
        {
            int port;
            var proxy = Serve(out port, 1, c =>
            {
                NetworkStream s = c.GetStream();
                byte[] greeting = new byte[3];
                s.Read(greeting, 0, 3);
                Send(s, 5, 0);
                byte[] request = new byte[10];
                // Read may return fewer bytes than asked, so the loop runs until all 10 request
                // bytes have arrived.
                for (int n = 0; n < 10; n += s.Read(request, n, 10 - n)) { }
                // A success reply for CONNECT, after which this same socket acts as the telnet
                // host.
                Send(s, 5, 0, 0, 1, 127, 0, 0, 1, 0, 23);
                Send(s, IAC, DO, TTYPE, (byte)'h', (byte)'i', 10);
                return new[] { greeting, request, ReadUntil(s, null) };
            });
            using (Briderix.Telnet.Telnet telnet = new Briderix.Telnet.Telnet())
            {
                TcpSession session = new TcpSession(new Briderix.Sockets.IPEndPoint("127.0.0.1", 23));
                session.Proxy.Type = ProxyType.Socks5;
                session.Proxy.RemoteEndPoint = new Briderix.Sockets.IPEndPoint("127.0.0.1", port);
                telnet.Connect(session);
                Assert.Equal("hi\n", telnet.ReadToDelimiter("\n").ToString());
                telnet.Close();
            }
            byte[][] seen = proxy.Result[0];
            Assert.Equal(new byte[] { 5, 1, 0 }, seen[0]);
            Assert.Equal(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, 0, 23 }, seen[1]);
            Assert.True(Contains(seen[2], new byte[] { IAC, WILL, TTYPE }));
        }

        [Fact]
        public void SendsAndRaisesEvents()
        {
            int port;
            var server = Serve(out port, 1, c =>
            {
                NetworkStream s = c.GetStream();
                // IAC 241 is NOP, which carries no option and shows up as "Nop None" in the
                // events.
                Send(s, IAC, WILL, ECHO, IAC, DO, SGA, IAC, 241, (byte)'x', 10);
                return new[] { ReadUntil(s, null) };
            });
            List<string> events = new List<string>();
            using (Briderix.Telnet.Telnet telnet = new Briderix.Telnet.Telnet())
            {
                telnet.CommandReceived += (o, e) => events.Add(e.Command + " " + e.OptionCode);
                telnet.ClientOptionChanged += (o, e) => events.Add("client " + e.Option.Code + " " + e.Option.State);
                telnet.ServerOptionChanged += (o, e) => events.Add("server " + e.Option.Code + " " + e.Option.State);
                telnet.Connect(Session(port));
                telnet.ReadToDelimiter("\n");
                Assert.Equal(new byte[] { IAC, DONT, 0 }, telnet.SendOption(Command.Dont, OptionCode.TransmitBinary));
                Assert.Equal(new byte[] { IAC, SB, NAWS, 0, 100, 0, 40, IAC, SE }, telnet.SendSubOption(OptionCode.WindowSize, new byte[] { 0, 100, 0, 40 }));
                Assert.Equal(new byte[] { IAC, 246 }, telnet.SendCommand(Command.Ayt));
                telnet.Close();
            }
            // For each negotiation, CommandReceived fires before the matching option event. WILL
            // ECHO changes the server-side option and DO SGA changes the client-side one.
            Assert.Equal(new[] { "Will Echo", "server Echo On", "Do SuppressGoAheads", "client SuppressGoAheads On", "Nop None" }, events);
            // Each Send method returns the exact bytes it wrote, and the three writes reach the
            // host back to back.
            Assert.True(Contains(server.Result[0][0], new byte[] { IAC, DONT, 0, IAC, SB, NAWS, 0, 100, 0, 40, IAC, SE, IAC, 246 }));
        }

        [Fact]
        public void BinaryAndEchoTakeOn()
        {
            using (Briderix.Telnet.Telnet telnet = new Briderix.Telnet.Telnet())
            {
                // With no connection, setting On is only recorded as a request, so the property
                // reads RequestOn.
                telnet.Binary = OptionState.On;
                Assert.Equal(OptionState.RequestOn, telnet.Binary);
                telnet.Echo = OptionState.On;
                Assert.Equal(OptionState.RequestOn, telnet.Echo);
            }
        }
    }
}
