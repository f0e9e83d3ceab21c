using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using Org.BouncyCastle.Crypto.Tls;

/// <summary>
/// Represent communication channel on top of socket.
/// </summary>
/// <remarks>
/// Used by the DTLS listener class
/// </remarks>
internal class ServerDatagramTransport : DatagramTransport
{
    // Variables
    /// <summary>
    /// The socket serving the clients
    /// </summary>
    internal Socket socket;
    /// <summary>
    /// The method that handles a new client
    /// </summary>
    private ParameterizedThreadStart mDataHandler;
    /// <summary>
    /// The callback invoked when data for a connected client arrives
    /// </summary>
    private PacketReceiveCallback mUdpReceiveCallback;
    /// <summary>
    /// Whether listening has stopped
    /// </summary>
    private volatile bool mStopped;
    /// <summary>
    /// Packets of clients whose handshake is in progress, sorted by their sender
    /// </summary>
    private Dictionary<string, List<Packet>> mClientPackets = new Dictionary<string, List<Packet>>();
    /// <summary>
    /// Packets received from connected clients
    /// </summary>
    internal List<Packet> queuedPackets = new List<Packet>();
    /// <summary>
    /// List of client handlers
    /// </summary>
    internal Dictionary<string, DtlsTransport> clientTransports = new Dictionary<string, DtlsTransport>();
    /// <summary>
    /// Signals that a packet for a connected client was queued
    /// </summary>
    internal AutoResetEvent dataAvailable = new AutoResetEvent(false);
    /// <summary>
    /// Signals that a packet was received
    /// </summary>
    internal ManualResetEvent packetReceived = new ManualResetEvent(false);
    /// <summary>
    /// State objects passed to the receive callback
    /// </summary>
    private object[] mState;

    // Methods

    /// <summary>
    /// Create a new communication channel
    /// </summary>
    /// <param name="socket">The server listening socket</param>
    /// <param name="readCallback">The callback invoked when readable data is available.</param>
    /// <param name="acceptCallback">The callback invoked when new packet is detected.</param>
    /// <param name="state">Objects to pass to the read callback</param>
    public ServerDatagramTransport(Socket socket, PacketReceiveCallback readCallback, ParameterizedThreadStart acceptCallback, object[] state)
    {
        // Initialize listener
        this.socket = socket;
        // Set state
        mState = state;
        // Save values
        mUdpReceiveCallback = readCallback;
        mDataHandler = acceptCallback;
        // Start listening
        Thread worker = new Thread(new ThreadStart(ListenUDP));
        // The worker is not a background thread, so it keeps the process alive until the socket is
        // closed or a socket error ends the loop.
        worker.Start();
    }

    /// <summary>
    /// Orders to stop listening for a client
    /// </summary>
    /// <param name="client">The client to stop listening to</param>
    internal void RemoveClientQueue(string client)
    {
        lock (socket)
        {
            // Don't look if not listening anymore
            if (mClientPackets.ContainsKey(client))
            {
                // Get list and delete reference
                List<Packet> packets = mClientPackets[client];
                // Removing the entry means that the next packet from this endpoint counts as a new
                // client.
                mClientPackets.Remove(client);
                // Clear memory
                packets.Clear();
                // Done
            }
        }
    }

    #region Event Handlers
    /// <summary>
    /// Handles receiving packets
    /// </summary>
    private void ListenUDP()
    {
        // 65536 bytes holds any datagram whose length fits in UDP's 16-bit length field.
        byte[] receiveData = new byte[ushort.MaxValue + 1];
        EndPoint ep = null;
        try
        {
            // Supplies an endpoint of the socket's address family; ReceiveFrom replaces it with
            // the sender. If the socket is already disposed, the thread ends before listening.
            ep = new IPEndPoint(((IPEndPoint)socket.LocalEndPoint).Address, 0);
        }
        catch (ObjectDisposedException)
        {
            // Socket already closed
            return;
        }
        try
        {
            // Start listening

            while (!mStopped)
            {
                int size;
                try
                {
                    size = socket.ReceiveFrom(receiveData, SocketFlags.None, ref ep);
                }
                catch (SocketException e)
                {
                    // An unreachable reply for one client must not stop serving the others
                    if (mStopped || e.SocketErrorCode != SocketError.ConnectionReset)
                    {
                        // Any other socket error, or any error after stopping, ends the loop
                        // through the outer catch.
                        throw;
                    }
                    continue;
                }
                // Lock the socket while the received packet is stored
                lock (socket)
                {
                    // Check to see if client is already in the list
                    if (clientTransports.ContainsKey(ep.ToString()))
                    {
                        // Add new packet to the queue
                        queuedPackets.Add(new Packet(ep as IPEndPoint, receiveData, size));
                        // Handle data
                        if (mUdpReceiveCallback != null)
                        {
                            // Runs while the socket lock is held, so the callback must not wait on
                            // another thread that needs this lock.
                            mUdpReceiveCallback(mState);
                        }
                        // Wakes one thread blocked in the listener's ReceiveFrom.
                        dataAvailable.Set();
                    }
                    else
                    {
                        // Check to see if a client handshake is in progress
                        if (mClientPackets.ContainsKey(ep.ToString()))
                        {
                            // Add new packet to the client's list
                            mClientPackets[ep.ToString()].Add(new Packet(ep as IPEndPoint, receiveData, size));
                        }
                        else
                        {
                            // save the packet
                            Packet newPacket = new Packet(ep as IPEndPoint, receiveData, size);
                            List<Packet> newList = new List<Packet>();
                            newList.Add(newPacket);
                            // The first packet stays in the list, so the handshake reads it back
                            // through Receive like every later packet.
                            mClientPackets[ep.ToString()] = newList;
                            // Create client object
                            Thread data = new Thread(() => this.mDataHandler.Invoke(newPacket));
                            // And start it
                            data.Start();
                        }
                    }

                    // Set signal to waiting threads
                    packetReceived.Set();
                    // Set followed by Reset only releases threads already waiting on the event; a
                    // thread that starts waiting afterwards misses this packet.
                    packetReceived.Reset();
                    // Wakes every Receive call blocked in Monitor.Wait so each rescans the queues
                    // for its own origin.
                    Monitor.PulseAll(socket);
                }
            }
        }
        catch (SocketException)
        {
            // Socket closed so let server finish
        }
    }
    #endregion

    #region DatagramTransport Members

    /// <summary>
    /// Returns the allowed receive limit on datagram size
    /// </summary>
    /// <returns>The allowed receive limit on datagram size</returns>
    public int GetReceiveLimit()
    {
        // Reports the socket buffer size, not a path MTU.
        return socket.ReceiveBufferSize;
    }

    /// <summary>
    /// Returns the allowed send limit on datagram size
    /// </summary>
    /// <returns>The limit</returns>
    public int GetSendLimit()
    {
        return socket.SendBufferSize;
    }

    /// <summary>
    /// Receives a packet
    /// </summary>
    /// <param name="buf">The buffer to fill with the next packet if one exists</param>
    /// <param name="off">The offset into the buffer at which to begin writing packet data.The offset must be a value between 0 and len - 1</param>
    /// <param name="len">The number of bytes in the array. The len be greater than zero.</param>
    /// <param name="waitMillis">Maximum number of milliseconds to prevent this call from blocking</param>
    /// <param name="origin">The origin of the packet</param>
    /// <returns>The amount of bytes received</returns>
    public int Receive(byte[] buf, int off, int len, int waitMillis, IPEndPoint origin)
    {
        string originKey = origin.ToString();
        int start = Environment.TickCount;
        // Lock socket to denote that it's listening
        lock (socket)
        {
            while (true)
            {
                // Packets from clients with a completed handshake are served before handshake
                // packets from the same endpoint.
                int index = queuedPackets.FindIndex(p => p.remoteEndPoint.ToString() == originKey);
                if (index >= 0)
                {
                    // Copy data into buffer
                    Array.Copy(queuedPackets[index].payload, buf, queuedPackets[index].payload.Length);
                    int toReturn = queuedPackets[index].payload.Length;
                    // Remove packet from queue
                    queuedPackets.RemoveAt(index);
                    // Return the amount of data received
                    return toReturn;
                }
                // Handshake packets are consumed in arrival order, oldest first.
                if (mClientPackets.ContainsKey(originKey) && mClientPackets[originKey].Count > 0)
                {
                    // Copy data into buffer
                    Array.Copy(mClientPackets[originKey][0].payload, buf, mClientPackets[originKey][0].payload.Length);
                    int toReturn = mClientPackets[originKey][0].payload.Length;
                    // Remove packet from queue
                    mClientPackets[originKey].RemoveAt(0);
                    // Return the amount of data received
                    return toReturn;
                }
                // Wait for the next packet
                int remaining = waitMillis < 0 ? Timeout.Infinite : waitMillis - (Environment.TickCount - start);
                // Monitor.Wait releases the lock so the listener thread can queue packets. It
                // returns false when the time runs out.
                if (waitMillis >= 0 && remaining <= 0 || !Monitor.Wait(socket, remaining))
                {
                    throw new TimeoutException("The socket receive operation has timed out.");
                }
            }
        }
    }

    /// <summary>
    /// Sends a datagram packet
    /// </summary>
    /// <param name="buf">The buffer containing the packet to send</param>
    /// <param name="off">The start of the packet within the buffer</param>
    /// <param name="len">The length of the packet</param>
    /// <param name="dest">The destination</param>
    public void Send(byte[] buf, int off, int len, IPEndPoint dest)
    {
        socket.SendTo(buf, off, len, SocketFlags.None, dest);
    }

    /// <summary>
    /// Cleans up the transport layer
    /// </summary>
    /// <param name="client">The calling client (to clean up after it), or null to close all clients and the socket</param>
    public void Close(IPEndPoint client)
    {
        // A non-null client closes only that client's transport, and the socket stays open.
        if (client != null)
        {
            // Delete the client from the list of clients
            if (clientTransports.ContainsKey(client.ToString()))
            {
                try
                {
                    DtlsTransport transport = clientTransports[client.ToString()];
                    // The entry is removed before the transport is closed, so a failing close
                    // still leaves the client unregistered.
                    clientTransports.Remove(client.ToString());
                    transport.Close(client);
                }
                catch
                {
                }
            }
            return;
        }
        // Close all clients
        string[] items = new string[clientTransports.Count];
        // Keys are copied first so entries can change while each client is closed.
        clientTransports.Keys.CopyTo(items, 0);

        foreach (string item in items)
        {
            try
            {
                var arr = item.Split(':');
                var ip = new Briderix.Sockets.IPEndPoint(IPAddress.Parse(arr[0]), int.Parse(arr[1]));
                clientTransports[ip.ToString()].Close(ip);
            }
            catch
            {
            }
        }
        clientTransports.Clear();
        queuedPackets.Clear();
        // Close the socket
        mClientPackets.Clear();
        // Set before the socket closes so the receive loop treats the resulting socket error as a
        // stop and exits.
        mStopped = true;
        socket.Close();
    }
    #endregion
}
