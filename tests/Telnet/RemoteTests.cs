/*
 * Checks Rexec, Rsh and Rlogin against one-connection Loopback servers that decode the
 * NUL-separated request with Answer. Rsh and Rlogin connect through Session, so they keep the
 * local endpoint the client already holds. The tests then check that the source port the server
 * saw lies in 512 to 1023.
 */
using System.Net.Sockets;
using Briderix.Sockets;
using Briderix.Telnet;
using Xunit;
using static Briderix.Tests.Telnet.Loopback;

namespace Briderix.Tests.Telnet
{
    /// <summary>Rexec, Rsh and Rlogin against loopback servers; Rsh and Rlogin bind 512-1023 (root).</summary>
    public class RemoteTests
    {
        /// <summary>Reads the request up to its last NUL, answers 0 and the output, and returns the request and the client's port.</summary>
        static string Answer(TcpClient c, int fields, string output)
        {
            NetworkStream s = c.GetStream();
            string request = "";
            while (fields > 0)
            {
                int b = s.ReadByte();
                // Each NUL shows as | and ends a field, and reading stops once fields NULs have
                // arrived.
                request += b == 0 ? "|" : ((char)b).ToString();
                fields -= b == 0 ? 1 : 0;
            }
            // A leading 0 byte tells the client the request succeeded, and the output follows it.
            Send(s, 0);
            Send(s, Ascii(output));
            return request + ((System.Net.IPEndPoint)c.Client.RemoteEndPoint).Port;
        }

        static TcpSession Session(TcpBase client, int port)
        {
            TcpSession session = new TcpSession(new Briderix.Sockets.IPEndPoint("127.0.0.1", port));
            if (client.SocketOption.LocalEndPoint is Briderix.Sockets.IPEndPoint)
                session.LocalEndPoint = (Briderix.Sockets.IPEndPoint)client.SocketOption.LocalEndPoint;
            return session;
        }

        static int Port(string request)
        {
            // Reads the source port that Answer appended after the last |.
            return int.Parse(request.Substring(request.LastIndexOf('|') + 1));
        }

        [Fact]
        public void RexecExecutes()
        {
            int port;
            var server = Serve(out port, 1, c => Answer(c, 4, "total 0\n"));
            using (Rexec rexec = new Rexec())
            {
                rexec.Connect(new TcpSession(new Briderix.Sockets.IPEndPoint("127.0.0.1", port)));
                rexec.Execute("user", "secret", "ls");
                Assert.Equal("total 0\n", rexec.ReadToEnd().ToString());
            }
            // The first field is empty, followed by user, password and command.
            Assert.StartsWith("|user|secret|ls|", server.Result[0]);
        }

        [Fact]
        public void RshExecutesFromReservedPort()
        {
            int port;
            var server = Serve(out port, 1, c => Answer(c, 4, "hello\n"));
            using (Rsh rsh = new Rsh())
            {
                rsh.Connect(Session(rsh, port));
                rsh.Encoding = System.Text.Encoding.UTF8;
                // Execute takes remote user, command and local user in that order. The request
                // lists local user, remote user and command after the empty first field.
                rsh.Execute("user", "echo h\u00e9llo", "local");
                Assert.Equal("hello\n", rsh.ReadToEnd().ToString());
            }
            // The server reads bytes: é goes out as its two UTF-8 bytes.
            Assert.StartsWith("|local|user|echo h\u00c3\u00a9llo|", server.Result[0]);
            Assert.InRange(Port(server.Result[0]), 512, 1023);
        }

        [Fact]
        public void RloginLogsInFromReservedPort()
        {
            int port;
            // After the sign-in the host asks for the window size with the urgent byte 0x80.
            var server = Serve(out port, 1, c => { string request = Answer(c, 4, "Last login\r\n"); c.Client.Send(new byte[] { 0x80 }, SocketFlags.OutOfBand); return System.BitConverter.ToString(new System.IO.BinaryReader(c.GetStream()).ReadBytes(12)) + request; });
            using (Rlogin rlogin = new Rlogin())
            {
                rlogin.Connect(Session(rlogin, port));
                rlogin.Login("user");
                Assert.Equal("Last login\r\n", rlogin.ReadToDelimiter("\r\n").ToString());
                Assert.True(server.Wait(5000));
            }
            // The 12-byte reply is FF FF 73 73, then 24 rows, 72 columns and 640 by 480 pixels as
            // 16-bit big-endian numbers. It is followed by the request: empty, user, user, then
            // the terminal type and speed vt320/19200.
            Assert.StartsWith("FF-FF-73-73-00-18-00-48-02-80-01-E0|user|user|vt320/19200|", server.Result[0]);
            Assert.InRange(Port(server.Result[0]), 512, 1023);
        }
    }
}
