using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Pinger = Briderix.Sockets.Ping;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

/// <summary>
/// Echo of ICMP using IP Helper API or the raw socket
/// </summary>
internal class IcmpSocket
{
    // Lock for receiving on the raw socket
    private static object icmpLock = new object();
    /// <summary>
    /// Only created when Type is Raw, and stays null on the IP Helper path.
    /// </summary>
    private readonly Socket icmpSocket;
    // Local address for marshaling message sent
    private IPAddress localAddress;
    // Network api type for sending
    private Pinger.Type Type;

    /// <summary>
    /// Matches IP_OPTION_INFORMATION. The field order and sizes must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IpOptions
    {
        public byte Ttl;
        public byte Tos;
        public byte Flags;
        public byte OptionsSize;
        public IntPtr OptionsData;
    }

    /// <summary>IPv6 address with port, flow information and scope.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct In6Address
    {
        /// <summary>
        /// Pack = 1 gives a 26-byte layout mirroring IPV6_ADDRESS_EX inside ICMPV6_ECHO_REPLY.
        /// Changing the packing shifts Status and RoundTripTime.
        /// </summary>
        public ushort port;
        public uint flowinfo;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] addr;

        public uint scope_id;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SockAddrIn6
    {
        /// <summary>
        /// Matches sockaddr_in6 as passed to Icmp6SendEcho2. The port stays zero because ICMP has
        /// no ports.
        /// </summary>
        public short sin6_family;      // AddressFamily
        public ushort sin6_port;      // IP Port

        // IPv6 Information:
        public uint sin6_flowinfo;  // IPv6 flow information
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] sin6_addr;       // IPv6 address
        public uint sin6_scope_id;

        /// <summary>
        /// Expects exactly 16 octets. ByValArray with SizeConst 16 fails to marshal any other
        /// length.
        /// </summary>
        internal SockAddrIn6(byte[] Address_octets)
        {
            this.sin6_family = (short)AddressFamily.InterNetworkV6; // AF_INET6
            this.sin6_port = 0;
            this.sin6_flowinfo = 0;
            this.sin6_addr = Address_octets;
            this.sin6_scope_id = 0;
        }
    }


    /// <summary>
    /// Matches ICMP_ECHO_REPLY. On 64-bit, DataPtr and Options are pointer-aligned, so the size
    /// depends on the process bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct IcmpEchoReply
    {
        /* IPv4 echo reply structure */
        public uint Address;                    // replying address
        public Pinger.Status Status;            // reply IP_STATUS
        public uint RoundTripTime;              // RTT in milliseconds
        public ushort DataSize;                 // reply data size
        public ushort Reserved;                 // reserved for system use
        public IntPtr DataPtr;                  // pointer to the reply data
        public IpOptions Options;               // Reply options
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 250)]
        public string Data;                     // reply data buffer
    }


    // IPv6 echo reply structure
    [StructLayout(LayoutKind.Sequential)]
    private struct Icmp6EchoReply
    {
        public In6Address Address;
        public Pinger.Status Status;
        public uint RoundTripTime;
    }

    [SecuritySafeCritical]
    public IcmpSocket(IPAddress localAddress, Pinger.Type type)
    {
        try
        {
            // Asserted so that partially trusted callers can open sockets. A failure is ignored,
            // and the socket calls then face the normal permission checks.
            SocketPermission permission = new SocketPermission(PermissionState.Unrestricted);
            permission.Assert();
        }
        catch
        {
        }

        this.localAddress = localAddress;
        this.Type = type;

        // Create raw socket with ICMP marshaling
        if (Type == Pinger.Type.Raw)
        {
            // Raw ICMP sockets usually need administrator rights on Windows and throw
            // SocketException otherwise. The family comes from localAddress, so the target must
            // use the same family.
            this.icmpSocket = new Socket(localAddress.AddressFamily, SocketType.Raw, localAddress.AddressFamily == AddressFamily.InterNetwork ? ProtocolType.Icmp : ProtocolType.IcmpV6);
            this.icmpSocket.Bind(new Briderix.Sockets.IPEndPoint(localAddress, 0));
        }
    }


    #region Import Declarations for IP Helper API

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern IntPtr IcmpCreateFile();
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern IntPtr Icmp6CreateFile();

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern bool IcmpCloseHandle(IntPtr icmpHandle);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int IcmpSendEcho(
        IntPtr icmpHandle,
        int destAddress,
        IntPtr requestData,
        short requestSize,
        ref IpOptions options,
        IntPtr replyBuffer,
        int replySize,
        int timeout);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern int Icmp6SendEcho2(
        IntPtr IcmpHandle,
        IntPtr Event,
        IntPtr ApcRoutine,
        IntPtr ApcContext,
        ref SockAddrIn6 SourceAddress,
        ref SockAddrIn6 DestinationAddress,
        IntPtr RequestData,
        short RequestSize,
        ref IpOptions RequestOptions,
        IntPtr ReplyBuffer,
        int ReplySize,
        int Timeout);

    #endregion

    #region GetEchoes

    /// <summary>
    /// A null data buffer becomes an empty payload. The ttl must fit in one byte for the IP Helper
    /// path.
    /// </summary>
    public EchoResult[] GetEchoes(IPAddress address, byte[] data, int ttl, int timeout, bool broadcast)
    {
        if (address == null)
        {
            throw new ArgumentNullException("address", "null is not a valid IPAddress");
        }
        if (data == null)
        {
            data = new byte[0];
        }


        // Send the request through the raw socket
        if (Type == Pinger.Type.Raw)
        {
            return GetRawEchoes(address, data, ttl, timeout, broadcast);
        }

        return GetSocketEchoes(address, data, ttl, timeout, broadcast);
    }

    /// <summary>
    /// Echo using the raw socket.
    /// </summary>
    [SecuritySafeCritical]
    private EchoResult[] GetRawEchoes(IPAddress address, byte[] data, int ttl, int timeout, bool broadcast)
    {
        List<EchoResult> echoes = new List<EchoResult>();

        // Sized for a 20-byte IPv4 header plus an 8-byte ICMP header plus the payload, with 56 as
        // the minimum. It is replaced before each receive.
        byte[] buffer = new byte[Math.Max(20 + 8 + data.Length, 56)];

        // Setup ICMP Options
        icmpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
        icmpSocket.SetSocketOption(address.AddressFamily == AddressFamily.InterNetwork ? SocketOptionLevel.IP : SocketOptionLevel.IPv6, SocketOptionName.IpTimeToLive, ttl);
        // Option value -1 is a nonzero int, so broadcast is turned on.
        if (broadcast) icmpSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, -1);

        // Icmp echo request
        EchoRequest packetData = new EchoRequest(data);
        byte[] packet = packetData.Encode(address.AddressFamily);

        // DateTime.Now has coarse resolution, often about 10-16 ms, so the raw round-trip times
        // are rough.
        DateTime start = DateTime.Now;

        // Encode the address into the socket and send it
        Briderix.Sockets.IPEndPoint target = new Briderix.Sockets.IPEndPoint(address, 0);
        try
        {
            // Drops the earlier assert on this frame before asserting again, because only one
            // assert per frame is allowed.
            CodeAccessPermission.RevertAssert();
            SocketPermission permission = new SocketPermission(PermissionState.Unrestricted);
            permission.Assert();
        }
        catch
        {
        }
        icmpSocket.SendTo(packet, packet.Length, SocketFlags.None, target);

        // Receive ICMP Reply
        try
        {
            // Shared across instances so that concurrent raw receivers don't take each other's
            // packets off one host-wide ICMP stream.
            lock (icmpLock)
            {
                // With broadcast, the loop only ends when ReceiveFrom times out. Otherwise it ends
                // at the first collected result.
                while (broadcast || echoes.Count == 0)
                {
                    // Receive Echo from any IP address
                    EndPoint source;

                    if (address.AddressFamily == AddressFamily.InterNetwork)
                        source = new Briderix.Sockets.IPEndPoint(IPAddress.Any, 0);
                    else
                        source = new Briderix.Sockets.IPEndPoint(IPAddress.IPv6Any, 0);

                    buffer = new byte[Math.Max(20 + 8 + data.Length, 1024)];

                    // length of recieve message
                    int recvlen = icmpSocket.ReceiveFrom(buffer, ref source);
                    // Elapsed time is counted from before the send, so it includes the time spent
                    // waiting on the lock.
                    TimeSpan time = new TimeSpan(DateTime.Now.Ticks - start.Ticks);

                    System.Net.IPEndPoint ip = source as System.Net.IPEndPoint;

                    // Skip the IPv4 header
                    int bufferOffset = (address.AddressFamily == AddressFamily.InterNetwork) ? 20 : 0;

                    // Ignore packets too short to hold an ICMP header
                    if (recvlen < bufferOffset + 8)
                        continue;

                    // Type 0 is the IPv4 echo reply and type 129 is the IPv6 echo reply.
                    bool isEchoReply = buffer[bufferOffset] == 0 || buffer[bufferOffset] == 129;

                    // Echo replies with the request's identifier
                    if (isEchoReply && buffer[bufferOffset + 6] == packetData.identifier[0] && buffer[bufferOffset + 7] == packetData.identifier[1])
                    {
                        echoes.Add(EchoResult.FromReply(address.AddressFamily, ttl, new Briderix.Sockets.Datagram(buffer, bufferOffset, recvlen, null, ip), time, broadcast));
                    }
                    else if (!isEchoReply && buffer[bufferOffset] != 8 && buffer[bufferOffset] != 128)
                    {
                        // Any ICMP message that is not an echo reply, such as unreachable or TTL
                        // expired, is counted, even when it belongs to another request. Echo
                        // requests (8, 128), such as this socket's own looped back to it, are not.
                        echoes.Add(EchoResult.FromReply(address.AddressFamily, ttl, new Briderix.Sockets.Datagram(buffer, bufferOffset, recvlen, null, ip), time, broadcast));
                    }
                }
            }

        }

        // Error handling mostly for timeout problems
        catch (SocketException e)
        {
            // 10060 is WSAETIMEDOUT, the receive timeout. It ends a broadcast collection normally.
            if (e.ErrorCode != 10060)
                throw e;

            // No reply at all becomes a single RequestTimedOut entry with zero time.
            if (echoes.Count == 0)
                echoes.Add(new EchoResult(ttl, Pinger.Status.RequestTimedOut, new TimeSpan(0), address, data, broadcast));
        }


        return echoes.ToArray();
    }


    /// <summary>
    /// Echo using Windows IP Helper API
    /// </summary>
    [SecuritySafeCritical]
    private EchoResult[] GetSocketEchoes(IPAddress address, byte[] data, int ttl, int timeout, bool broadcast)
    {
        List<EchoResult> echoes = new List<EchoResult>();
        int size = 0;

        // Set the time to live
        IpOptions options = new IpOptions();
        // Casting to a byte keeps only the low 8 bits. A ttl of 256 becomes 0.
        options.Ttl = (byte)ttl;

        // Turn the data buffer into an unmanaged block of memory
        IntPtr _data = Marshal.AllocHGlobal(data.Length);
        Marshal.Copy(data, 0, _data, data.Length);
        IntPtr reply;


        // IPv4
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            // Room for up to five replies. Each slot adds the payload length, because the reply
            // data is echoed into the same buffer.
            int structSize = (Marshal.SizeOf(typeof(IcmpEchoReply)) + data.Length) * 5;
            reply = Marshal.AllocHGlobal(structSize);

            // Open a new ICMP handle
            IntPtr icmpHandle = IcmpCreateFile();

            // Converts the IP address into an int
            int ipAddress = BitConverter.ToInt32(address.GetAddressBytes(), 0);

            // Returns the number of replies written. A return of 0 means timeout or error and
            // leads to the timeout entry below.
            size = IcmpSendEcho(icmpHandle, ipAddress, _data, (short)data.Length, ref options, reply, (int)structSize, timeout);
            // The handle is closed before parsing, but the reply buffer is ours, so it stays
            // readable.
            IcmpCloseHandle(icmpHandle);

            // Read each result
            for (int i = 0; i < size; i++)
            {

                // Parse unmanged structure data from ICMP Reply
                IcmpEchoReply echoReply = ((IcmpEchoReply)Marshal.PtrToStructure(new IntPtr(reply.ToInt64() + (i * Marshal.SizeOf(typeof(IcmpEchoReply)))), typeof(IcmpEchoReply)));

                // Copy the reply data
                data = new byte[echoReply.DataSize];
                // DataPtr points into the reply buffer, so this copy has to happen before
                // FreeHGlobal.
                System.Runtime.InteropServices.Marshal.Copy(echoReply.DataPtr, data, 0, (int)echoReply.DataSize);

                // Casting the uint address to long keeps the network byte order that
                // IPAddress(long) expects. For example, 0x0100007F becomes 127.0.0.1.
                echoes.Add(new EchoResult(ttl, echoReply.Status, new TimeSpan(echoReply.RoundTripTime * TimeSpan.TicksPerMillisecond), new IPAddress((long)echoReply.Address), data, broadcast));
            }


        }

        // IPv6
        else
        {
            // Icmp6EchoReply is 34 bytes under Sequential layout, with its In6Address packed
            // inside.
            int structSize = (Marshal.SizeOf(typeof(Icmp6EchoReply)) + data.Length) * 5;
            reply = Marshal.AllocHGlobal(structSize);
            IntPtr icmpHandle = Icmp6CreateFile();

            SockAddrIn6 dst = new SockAddrIn6(address.GetAddressBytes());
            // localAddress must be IPv6 here. With IPAddress.Any the byte array is 4 long and
            // fails to marshal as 16.
            SockAddrIn6 src = new SockAddrIn6(localAddress.GetAddressBytes());

            size = Icmp6SendEcho2(icmpHandle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref src, ref dst, _data, (short)data.Length, ref options, reply, structSize, timeout);
            IcmpCloseHandle(icmpHandle);

            for (int i = 0; i < size; i++)
            {
                // Parse unmanged structure data from ICMP Reply
                Icmp6EchoReply icmpReply = ((Icmp6EchoReply)Marshal.PtrToStructure(new IntPtr(reply.ToInt64() + (i * Marshal.SizeOf(typeof(Icmp6EchoReply)))), typeof(Icmp6EchoReply)));
                // IPv6 replies return the request data and not the reply payload.
                echoes.Add(new EchoResult(ttl, icmpReply.Status, new TimeSpan(icmpReply.RoundTripTime * TimeSpan.TicksPerMillisecond), new IPAddress(icmpReply.Address.addr), data, broadcast));

            }
        }

        // Free Request data memory
        Marshal.FreeHGlobal(_data);

        // Free reply data memory memory
        Marshal.FreeHGlobal(reply);

        // Timeout 
        if (echoes.Count == 0)
            echoes.Add(new EchoResult(ttl, Pinger.Status.RequestTimedOut, new TimeSpan(0), address, data, broadcast));

        return echoes.ToArray();
    }

    #endregion
}
