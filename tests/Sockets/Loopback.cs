/*
 * Provides a throwaway TCP peer for the socket tests. The constructor starts listening at once,
 * then a background task accepts one client and runs the handler on its stream, and Done completes
 * when the handler returns. Send and Receive move ASCII text, and Dispose waits for the handler
 * before it stops the listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Briderix.Tests.Sockets
{
    /// <summary>A one-connection TCP server on 127.0.0.1 that runs a handler on the accepted client.</summary>
    public sealed class Loopback : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Port and EndPoint read back after
        /// Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly Task Done;

        public Loopback(Action<NetworkStream> handler)
        {
            listener.Start();
            Done = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    client.ReceiveTimeout = 10000;
                    try { handler(client.GetStream()); }
                    catch (ObjectDisposedException) { } // the handler closed the connection
                }
            });
        }

        public int Port { get { return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; } }

        public Briderix.Sockets.IPEndPoint EndPoint { get { return new Briderix.Sockets.IPEndPoint("127.0.0.1", Port); } }

        public static void Send(NetworkStream stream, string text)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        public static string Receive(NetworkStream stream, int count)
        {
            byte[] bytes = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(bytes, read, count - read);
                // If the peer closes early the loop stops, and the unread tail of the buffer stays
                // zero and decodes as NUL characters.
                if (n == 0) break;
                read += n;
            }
            return System.Text.Encoding.ASCII.GetString(bytes);
        }

        public void Dispose()
        {
            // Waits at most 10 seconds, so a handler that does not return cannot hold up Dispose
            // for longer.
            Done.Wait(10000);
            listener.Stop();
        }
    }
}
