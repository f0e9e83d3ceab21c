/*
 * Tests Tcp's blocking, callback and Task forms against small loopback servers. Each Loopback is
 * given a handler that works on the accepted socket, and it exposes the EndPoint to connect to and
 * a Done signal. The tests check reads that stop at a delimiter, at a count or at the end of the
 * stream, the DataException raised when the peer closes early, and that a receive timeout leaves
 * the connection usable. They also cover a connect timeout against a listener with no free slot,
 * and cancellation of a pending Task read on Close.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Briderix.Sockets;
using Xunit;

namespace Briderix.Tests.Sockets
{
    public class TcpTests
    {
        [Fact]
        public void ReadsToDelimiterCountAndEnd()
        {
            string written = null;
            // The server reads exactly the 7 bytes of "hello\r\n" and then sends everything in one
            // piece, so the client's reads must split one stream.
            using (Loopback server = new Loopback(s => { written = Loopback.Receive(s, 7); Loopback.Send(s, "line1\r\nABCDEFtail"); }))
            using (Tcp tcp = new Tcp())
            {
                tcp.Connect(new TcpSession(server.EndPoint));
                tcp.Write("hello\r\n");
                // The delimiter read keeps the delimiter, the count read takes the next 6 bytes,
                // and ReadToEnd gets only "tail" once the server has ended the connection.
                Assert.Equal("line1\r\n", tcp.ReadToDelimiter("\r\n").ToString());
                byte[] buffer = new byte[6];
                Assert.Equal("ABCDEF", tcp.ReadToCount(buffer, 0, 6).ToString());
                Assert.Equal("tail", tcp.ReadToEnd().ToString());
                // Waiting on Done makes sure written was set before it is checked.
                server.Done.Wait(5000);
                Assert.Equal("hello\r\n", written);
            }
        }

        [Fact]
        public void ReadsAtEndOfDataThrowDataException()
        {
            using (Loopback server = new Loopback(s => Loopback.Send(s, "partial")))
            using (Tcp tcp = new Tcp())
            {
                tcp.Connect(new TcpSession(server.EndPoint));
                // "partial" has no delimiter, so the close ends the read, and the bytes received
                // so far stay in DataRead.
                DataException e = Assert.Throws<DataException>(() => tcp.ReadToDelimiter("\r\n"));
                Assert.Equal("The connection was closed before the delimiter was read.", e.Message);
                Assert.Equal("partial", e.DataRead.ToString());
            }
            using (Loopback server = new Loopback(s => Loopback.Send(s, "abc")))
            using (Tcp tcp = new Tcp())
            {
                tcp.Connect(new TcpSession(server.EndPoint));
                // Only 3 of the 10 requested bytes arrive before the close.
                DataException e = Assert.Throws<DataException>(() => tcp.ReadToCount(new byte[10], 0, 10));
                Assert.Equal("The connection was closed before the requested number of bytes was read.", e.Message);
            }
        }

        [Fact]
        public void ReadTimeoutKeepsTheConnection()
        {
            // The server waits 700 ms, well past the 200 ms receive timeout set below, so the
            // first read fails while the data is still to come.
            using (Loopback server = new Loopback(s => { Thread.Sleep(700); Loopback.Send(s, "late"); }))
            using (Tcp tcp = new Tcp())
            {
                tcp.Connect(new TcpSession(server.EndPoint));
                tcp.SocketOption.ReceiveTimeout = 200;
                // ThrowsAny is used because only the failure is checked, not its exact type.
                Assert.ThrowsAny<Exception>(() => tcp.Read(new byte[4]));
                // The connection stays open after the timeout, and the later read with a 5000 ms
                // timeout still gets the late data.
                Assert.Equal(ConnectionState.Connected, tcp.State);
                tcp.SocketOption.ReceiveTimeout = 5000;
                Assert.Equal("late", tcp.ReadToCount(new byte[4], 0, 4).ToString());
            }
        }

        [Fact]
        public void CallbackForms()
        {
            // The server echoes back the 4 bytes it receives.
            using (Loopback server = new Loopback(s => Loopback.Send(s, Loopback.Receive(s, 4))))
            using (Tcp tcp = new Tcp())
            {
                AutoResetEvent done = new AutoResetEvent(false);
                Exception error = null;
                Data read = null;
                int logs = 0;
                // All three callbacks share one AutoResetEvent, and each WaitOne consumes one Set,
                // so every step waits for its own callback.
                tcp.ConnectAsync(new TcpSession(server.EndPoint), (t, d, x, st) => { error = x; done.Set(); }, null);
                Assert.True(done.WaitOne(5000));
                Assert.Null(error);
                byte[] output = Encoding.ASCII.GetBytes("ping");
                // The write callback's Data is the written bytes, so "ping" is checked here before
                // any read.
                tcp.WriteAsync(output, 0, 4, (t, d, x, st) => { error = x; read = d; done.Set(); }, null);
                Assert.True(done.WaitOne(5000));
                Assert.Null(error);
                Assert.Equal("ping", read.ToString());
                // The handler is attached after the write, so the count holds only what the read
                // logs, which is expected to be one entry.
                tcp.Log += (s, e) => logs++;
                byte[] buffer = new byte[4];
                tcp.ReadAsync(buffer, 0, 4, (t, d, x, st) => { read = d; error = x; done.Set(); }, "state");
                Assert.True(done.WaitOne(5000));
                Assert.Null(error);
                Assert.Equal("ping", read.ToString());
                Assert.Equal(1, logs);
            }
        }

        [Fact]
        public void SyncConnectTimesOut()
        {
            // A backlog of 0 holds one connection; with it taken, the next SYN is not answered.
            Socket listener = new Socket(SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
            listener.Listen(0);
            Briderix.Sockets.IPEndPoint endPoint = new Briderix.Sockets.IPEndPoint("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndPoint).Port);
            using (Tcp first = new Tcp())
            using (Tcp tcp = new Tcp())
            {
                // The first client takes the single slot the listener holds.
                first.Connect(new TcpSession(endPoint));
                // With the slot taken, the connect can only end through its 1000 ms
                // ConnectTimeout, which surfaces as TimedOut and leaves this Tcp closed.
                SocketException e = Assert.Throws<SocketException>(() => tcp.Connect(new TcpSession(endPoint) { ConnectTimeout = 1000 }));
                Assert.Equal(SocketError.TimedOut, e.SocketErrorCode);
                Assert.Equal(ConnectionState.Closed, tcp.State);
                // Dispose leaves a connection open: close it rather than leave it to the finalizer.
                first.Abort();
            }
            listener.Close();
        }

        [Fact]
        public async Task TaskForms()
        {
            // After echoing, the server waits for one more byte, so the connection stays open and
            // the second read is ended by Close rather than by end of data.
            using (Loopback server = new Loopback(s => { Loopback.Send(s, Loopback.Receive(s, 4)); Loopback.Receive(s, 1); }))
            using (Tcp tcp = new Tcp())
            {
                await tcp.ConnectTaskAsync(new TcpSession(server.EndPoint));
                await tcp.WriteTaskAsync(Encoding.ASCII.GetBytes("pong"), 0, 4);
                Data read = await tcp.ReadTaskAsync(new byte[4], 0, 4);
                Assert.Equal("pong", read.ToString());
                // A read still pending when the connection is closed ends, cancelled.
                Task<Data> pending = tcp.ReadTaskAsync(new byte[4], 0, 4);
                tcp.Close();
                // The five-second delay keeps the test from hanging if the pending read never
                // ends.
                Assert.Same(pending, await Task.WhenAny(pending, Task.Delay(5000)));
                Assert.True(pending.IsCanceled);
            }
        }
    }
}
