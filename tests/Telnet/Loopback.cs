/*
 * Supplies the Telnet tests' fake servers and byte helpers. Serve binds a free loopback port and
 * hands it back through port before any client connects. A task then accepts the connections one
 * after another and collects what serve returns for each, indexed by arrival. ReadUntil and
 * Contains let a server read until a known byte sequence appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Briderix.Tests.Telnet
{
    /// <summary>
    /// Test servers on 127.0.0.1: each accepts the given number of connections in turn and runs
    /// serve on each, with 5 s read timeouts.
    /// </summary>
    static class Loopback
    {
        public static Task<T[]> Serve<T>(out int port, int connections, Func<TcpClient, T> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // The listener is started before Serve returns, so a client may connect as soon as
            // port is known.
            listener.Start();
            port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            return Task.Run(() =>
            {
                try
                {
                    T[] results = new T[connections];
                    for (int i = 0; i < connections; i++)
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            client.ReceiveTimeout = 5000;
                            results[i] = serve(client);
                        }
                    return results;
                }
                finally
                {
                    // The listener is stopped even when serve throws, and that exception faults
                    // the returned task.
                    listener.Stop();
                }
            });
        }

        /// <summary>Reads until pattern has arrived (null: until the peer closes); returns all bytes read.</summary>
        public static byte[] ReadUntil(Stream stream, byte[] pattern)
        {
            List<byte> read = new List<byte>();
            int b;
            // The pattern is searched for in everything read so far, checked again after each
            // byte.
            while ((pattern == null || !Contains(read.ToArray(), pattern)) && (b = stream.ReadByte()) != -1)
                read.Add((byte)b);
            return read.ToArray();
        }

        public static bool Contains(byte[] bytes, byte[] pattern)
        {
            // A plain search at every start offset: for example {255, 251, 24} is found at offset
            // 1 of {1, 255, 251, 24}. An empty pattern matches at once.
            for (int i = 0; i + pattern.Length <= bytes.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && bytes[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return true;
            }
            return false;
        }

        public static void Send(Stream stream, params byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        public static byte[] Ascii(string text)
        {
            return System.Text.Encoding.ASCII.GetBytes(text);
        }
    }
}
