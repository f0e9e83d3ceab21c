/*
 * Sends ICMP echo requests and collects the replies as Echo objects, using one of two transports
 * picked by Ping.Type at construction. For Raw, the constructor opens and binds a raw ICMP or
 * ICMPv6 socket. GetEchoesRaw encodes an IcmpPacket with it, sends it, and reads datagrams until a
 * matching reply arrives or the receive timeout fires. Any other type calls the Windows iphlpapi
 * ICMP functions, which block for the timeout, and reads their reply structures from unmanaged
 * memory. GetEchoes checks the arguments and picks the path, and both paths return a
 * RequestTimedOut echo when no reply is gathered.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using Briderix.Sockets;

namespace Briderix.Sockets
{
	public class PingSlave
	{
		[System.Security.SecuritySafeCritical]
		public PingSlave(IPAddress localAddress, Ping.Type type)
		{
			// Any exception from the permission assert is swallowed, so construction goes on
			// without it.
			try { new SocketPermission(System.Security.Permissions.PermissionState.Unrestricted).Assert(); }
			catch { }

			fLocalAddress = localAddress;
			fType = type;

			// Only the raw type creates fSocket; for other types it stays null and only the
			// library path runs.
			if(fType == Ping.Type.Raw)
			{
				fSocket = new System.Net.Sockets.Socket(localAddress.AddressFamily, System.Net.Sockets.SocketType.Raw,
					(localAddress.AddressFamily == AddressFamily.InterNetwork ? ProtocolType.Icmp : ProtocolType.IcmpV6));
				// Port 0 because ICMP has no ports; binding fixes the local address that replies
				// are read on.
				fSocket.Bind(new IPEndPoint(fLocalAddress, 0));
			}
		}

		private readonly Socket fSocket;
		private IPAddress fLocalAddress;
		private Ping.Type fType;
		/// <summary>
		/// Static, so the receive loops of every instance in the process take turns on one lock.
		/// </summary>
		private static object slockerInternal = new object();

		[DllImport("iphlpapi.dll", SetLastError = true)]
		static extern IntPtr IcmpCreateFile();

		[DllImport("iphlpapi.dll", SetLastError = true)]
		static extern IntPtr Icmp6CreateFile();

		[DllImport("iphlpapi.dll", SetLastError = true)]
		static extern bool IcmpCloseHandle(IntPtr handle);

		[DllImport("iphlpapi.dll", SetLastError = true)]
		static extern Int32 IcmpSendEcho(IntPtr IcmpHandle, Int32 DestinationAddress, IntPtr RequestData,
			Int16 RequestSize, ref IpOptionInformation RequestOptions, IntPtr ReplyBuffer, Int32 ReplySize, Int32 Timeout);

		[DllImport("iphlpapi.dll", SetLastError = true)]
		static extern Int32 Icmp6SendEcho2(IntPtr IcmpHandle, IntPtr Event, IntPtr ApcRoutine, IntPtr ApcContext,
			ref Ipv6SockAddr SourceSocketAddress, ref Ipv6SockAddr DestinationSocketAddress, IntPtr RequestData,
			Int16 RequestSize, ref IpOptionInformation RequestOptions, IntPtr ReplyBuffer, Int32 ReplySize, Int32 Timeout);

        /// <summary>
        /// Packed with no padding, giving 2 + 4 + 16 + 4 = 26 bytes; it is read as the address part
        /// of each IPv6 reply.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct Ipv6Endpoint
        {
            public UInt16 port;

            public uint flowinfo;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] addr;

            public uint scope_id;
        }

		internal struct Ipv6SockAddr
		{
			internal Ipv6SockAddr(byte[] address)
			{
				// 23 is the Winsock AF_INET6 value; port, flow info and scope are left zero.
				sin6_family = 23;
				sin6_port = 0;
				sin6_flowinfo = 0;
				sin6_addr = address;
				sin6_scope_id = 0;
			}

			public Int16 sin6_family;
			public UInt16 sin6_port;
			public UInt32 sin6_flowinfo;

			/// <summary>
			/// The marshaler expects exactly 16 bytes here, which is what an IPv6 GetAddressBytes
			/// returns.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public byte[] sin6_addr;
			public UInt32 sin6_scope_id;
		}

		private struct IpOptionInformation
		{
			public byte Ttl;
			public byte Tos;
			public byte Flags;
			public byte OptionsSize;
			public IntPtr OptionsData;
		}

		/// <summary>
		/// One element of the reply array that IcmpSendEcho writes; Status is marshaled straight
		/// into Ping.Status, so that enum's values are read as the native status codes.
		/// </summary>
		private struct IcmpReplyV4
		{
			public UInt32 Address;
			public Ping.Status Status;
			public UInt32 RoundTripTime;
			public UInt16 DataSize;
			public UInt16 Reserved;
			public IntPtr DataPtr;
			public IpOptionInformation Options;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 250)]
			public string Data;
		}

		private struct IcmpReplyV6
		{
			public Ipv6Endpoint Address;
			public Ping.Status Status;
			public UInt32 RoundTripTime;
		}

		public Echo[] GetEchoes(IPAddress address, byte[] data, int ttl, int timeout, bool broadcast)
		{
			if(address == null)
				throw new System.ArgumentNullException("address", "null is not a valid IPAddress");

			// A null payload is sent as an empty one instead of being rejected.
			if(data == null)
				data = new byte[0];

			if(fType == Ping.Type.Raw)
				return GetEchoesRaw(address, data, ttl, timeout, broadcast);
			else
				return GetEchoesUsingLib(address, data, ttl, timeout, broadcast);
		}

		[System.Security.SecuritySafeCritical]
		private Echo[] GetEchoesRaw(IPAddress remoteAddress, byte[] data, int ttl, int timeout, bool broadcast)
		{
			List<Echo> fResult = new List<Echo>();
			byte[] buff = new byte[Math.Max(28 + data.Length, 56)];
			// The TTL option level follows the remote family and must be set before SendTo to
			// affect this request.
			fSocket.SetSocketOption(remoteAddress.AddressFamily == AddressFamily.InterNetwork ? SocketOptionLevel.IP : SocketOptionLevel.IPv6, SocketOptionName.IpTimeToLive, ttl);
			// Timeout is in milliseconds; when it expires ReceiveFrom throws, and that is the only
			// way a broadcast loop ends.
			fSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);

			if(broadcast)
				fSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, -1);

			byte[] myDataGram;

            IcmpPacket icmp = new IcmpPacket(data);
			byte[] sendBuff = icmp.Encode(remoteAddress.AddressFamily);

			// The start time is taken before the send, so every round trip includes the send call
			// itself.
			DateTime dtStart = DateTime.Now;
			IPEndPoint mySendToEP = new IPEndPoint(remoteAddress, 0);

			try
			{
				System.Security.CodeAccessPermission.RevertAssert();
				new SocketPermission(System.Security.Permissions.PermissionState.Unrestricted).Assert();
			}
			catch { }

			// The request goes out once; nothing below resends it.
			fSocket.SendTo(sendBuff, sendBuff.Length, SocketFlags.None, mySendToEP);

			try
			{
				lock(slockerInternal)
				{
					// Without broadcast, the loop ends after the first echo is accepted; with
					// broadcast, it keeps collecting until the timeout exception.
					while(broadcast || fResult.Count == 0)
					{
						EndPoint remoteEP;

						if(remoteAddress.AddressFamily == AddressFamily.InterNetwork)
							remoteEP = new IPEndPoint(IPAddress.Any, 0);
						else
							remoteEP = new IPEndPoint(IPAddress.IPv6Any, 0);

						// At least 1024 bytes, so short payloads still leave room for error
						// messages that quote the original packet.
						myDataGram = new byte[Math.Max(28 + data.Length, 1024)];
						int myReadBytes = fSocket.ReceiveFrom(myDataGram, ref remoteEP);
						TimeSpan roundTripTime = new TimeSpan(DateTime.Now.Ticks - dtStart.Ticks);
						System.Net.IPEndPoint ep = remoteEP as System.Net.IPEndPoint;

						// IPv4 raw sockets hand over the IP header, taken here as 20 bytes with no
						// options; ICMPv6 raw sockets start at the ICMP header.
						int offset = (remoteAddress.AddressFamily == AddressFamily.InterNetwork ? 20 : 0);

						// Datagrams too short to hold an ICMP header, and echo requests (on loopback
						// the raw socket also sees the request it sent), are skipped.
						if(myReadBytes < offset + 8 || myDataGram[offset] == 8 || myDataGram[offset] == 0x80)
							continue;

						if(myDataGram[offset] == 0 || myDataGram[offset] == 0x81)
						{
							// Bytes 6 and 7 of an echo reply hold the sequence number; only a
							// reply whose sequence equals the sent packet's is kept.
							if(myDataGram[offset + 6] == icmp.Sequence[0] && myDataGram[offset + 7] == icmp.Sequence[1])
							{
								fResult.Add(Echo.Create(remoteAddress.AddressFamily, ttl, new Datagram(myDataGram, offset, myReadBytes, null, ep), roundTripTime, broadcast));
								continue;
							}
							// Echo replies to some other request are skipped.
							continue;
						}

						// Error messages such as unreachable or time exceeded are accepted from
						// any sender without a sequence check, and Echo.Create maps them to a
						// status.
						fResult.Add(Echo.Create(remoteAddress.AddressFamily, ttl, new Datagram(myDataGram, offset, myReadBytes, null, ep), roundTripTime, broadcast));
					}
				}
			}
			catch(System.Net.Sockets.SocketException exc)
			{
				// 10060 is the Winsock timeout code; any other socket error goes to the caller.
				if(exc.ErrorCode != 10060)
					throw;

				// A timeout becomes RequestTimedOut only when nothing was collected, so a
				// broadcast that got replies returns them.
				if(fResult.Count == 0)
					fResult.Add(new Echo(ttl, Ping.Status.RequestTimedOut, new System.TimeSpan(0), remoteAddress, data, broadcast));
			}

			return fResult.ToArray();
		}

		[System.Security.SecuritySafeCritical]
		private Echo[] GetEchoesUsingLib(IPAddress remoteAddress, byte[] data, int ttl, int timeout, bool broadcast)
		{
			List<Echo> fResult = new List<Echo>();

			IpOptionInformation options = new IpOptionInformation();

			// Only the TTL is filled in; the byte cast wraps values above 255, so 256 becomes 0.
			options.Ttl = (byte)ttl;

			IntPtr dataPtrReply;
			IntPtr pIpAddr;
			IntPtr pPerson;

			int ReplySize;
			// The request payload is copied into unmanaged memory that both native calls read
			// from.
			pIpAddr = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, pIpAddr, data.Length);
			int intReplyCount;

			if(remoteAddress.AddressFamily == AddressFamily.InterNetwork)
			{
				ReplySize = Marshal.SizeOf(typeof(IcmpReplyV4)) + data.Length;
				// Room for five replies, each a reply structure plus a copy of the payload.
				int ReplySizeExtra = ReplySize * 5;
				dataPtrReply = Marshal.AllocHGlobal(ReplySizeExtra);

				IntPtr hFile = IcmpCreateFile();
				// GetAddressBytes gives network order, and ToInt32 keeps those bytes in the same
				// memory order, which is the layout IcmpSendEcho reads.
				Int32 bAddress = BitConverter.ToInt32(remoteAddress.GetAddressBytes(), 0);
				// Returns the number of replies written to the buffer, or 0 on failure or timeout.
				intReplyCount = IcmpSendEcho(hFile, (Int32)bAddress, pIpAddr, (Int16)data.Length, ref options,
					dataPtrReply, ReplySizeExtra, timeout);

				IcmpCloseHandle(hFile);

				for(int i = 0; i < intReplyCount; i++)
				{
					pPerson = new System.IntPtr(dataPtrReply.ToInt64() + i * Marshal.SizeOf(typeof(IcmpReplyV4)));
					IcmpReplyV4 Reply = (IcmpReplyV4)Marshal.PtrToStructure(pPerson, typeof(IcmpReplyV4));

					// data is replaced by each reply's own payload, so the timeout echo below
					// would carry the last reply's bytes rather than the request's.
					data = new byte[(int)Reply.DataSize];
					Marshal.Copy(Reply.DataPtr, data, 0, (int)Reply.DataSize);

					// The native round trip is in milliseconds; 10000 ticks make one millisecond,
					// so 3 ms becomes 30000 ticks.
					fResult.Add(new Echo(ttl, Reply.Status, new TimeSpan((long)Reply.RoundTripTime*10000), new IPAddress(Reply.Address), data, broadcast));
				}
			}
			else //IPv6
			{
				ReplySize = Marshal.SizeOf(typeof(IcmpReplyV6)) + data.Length;
				int ReplySizeExtra = ReplySize * 5;
				dataPtrReply = Marshal.AllocHGlobal(ReplySizeExtra);

				IntPtr hFile = Icmp6CreateFile();

				Ipv6SockAddr dstAddr = new Ipv6SockAddr(remoteAddress.GetAddressBytes());
				Ipv6SockAddr srcAddr = new Ipv6SockAddr(fLocalAddress.GetAddressBytes());

				// Passing no event or APC routine makes the call block until replies or the
				// timeout.
				intReplyCount = Icmp6SendEcho2(hFile, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ref srcAddr, ref dstAddr,
                    pIpAddr, (Int16)data.Length, ref options, dataPtrReply, ReplySizeExtra, timeout);

				IcmpCloseHandle(hFile);

				for(int i = 0; i < intReplyCount; i++)
				{
					pPerson = new System.IntPtr(dataPtrReply.ToInt64() + i * Marshal.SizeOf(typeof(IcmpReplyV6)));
					IcmpReplyV6 Reply = (IcmpReplyV6)Marshal.PtrToStructure(pPerson, typeof(IcmpReplyV6));

					// IPv6 echoes carry the request bytes, because no reply payload is read back
					// on this path.
					fResult.Add(new Echo(ttl, Reply.Status, new TimeSpan((long)(Reply.RoundTripTime*10000)), new IPAddress(Reply.Address.addr), data, broadcast));
				}
			}

			Marshal.FreeHGlobal(pIpAddr);
			Marshal.FreeHGlobal(dataPtrReply);

			if(fResult.Count == 0)
				fResult.Add(new Echo(ttl, Ping.Status.RequestTimedOut, new TimeSpan(0), remoteAddress, data, broadcast));

			return fResult.ToArray();
		}
	}
}
