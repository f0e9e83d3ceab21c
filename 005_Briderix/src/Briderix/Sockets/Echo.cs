/*
 * Turns a received ICMP or ICMPv6 message into an immutable ping result. Create reads the type and
 * code bytes at the datagram's offset and maps them to a Ping.Status. Each address family has its
 * own table, and any pair it does not know becomes BadRequest. Only a successful echo reply keeps
 * the bytes after the 8-byte ICMP header as Data. The constructor is also used directly by callers
 * that build results without a datagram, such as timeouts.
 */
using System;
using Briderix.Sockets;
using System.Net.Sockets;
using System.Net;

namespace Briderix.Sockets
{
	public class Echo
	{
		private const int SizeIPAndICMP = 28; //Bytes

		public readonly Ping.Status Status;
		public readonly TimeSpan RoundTripTime;
		/// <summary>
		/// Holds the TTL the caller asked for, not a value read from the reply.
		/// </summary>
		public readonly Int32 Ttl;
		public readonly IPAddress Address;

		public readonly bool Broadcast;

		public readonly byte[] Data;

		/// <summary>
		/// The datagram's Offset must point at the first ICMP byte, so any IP header in front of it
		/// has already been skipped.
		/// </summary>
		internal static Echo Create(AddressFamily localAddressFamily, int ttl, Datagram datagram, TimeSpan roundTripTime, bool broadcast)
		{
			Ping.Status status;

			byte type = datagram.Buffer[datagram.Offset];
			byte code = datagram.Buffer[datagram.Offset + 1];

			// ICMPv4 and ICMPv6 number their messages differently, so the local family picks the
			// table, and any family other than InterNetwork falls into the ICMPv6 branch.
			if(localAddressFamily == AddressFamily.InterNetwork)
			{
				switch(type)
				{
					case 0:
						// echo reply
						status = Ping.Status.Success;
						break;

					case 3:
						switch(code)
						{
							case 0:
								// dest net unreachable
								status = Ping.Status.NetworkUnreachable;
								break;

							case 1:
								// dest host unreachable
								status = Ping.Status.HostUnreachable;
								break;

							case 2:
								// dest protocol unreachable
								status = Ping.Status.ProtocolUnreachable;
								break;

							case 3:
								// dest port unreachable
								status = Ping.Status.PortUnreachable;
								break;

							case 4:
								// Frag required, DF flag set
								status = Ping.Status.BadIpOption;
								break;

							case 5:
								// Source route failed
								status = Ping.Status.BadRoute;
								break;

							default:
								status = Ping.Status.BadRequest;
								break;
						}
						break;

					case 4:
						// ICMP source quench
						status = Ping.Status.SourceQuench;
						break;

					case 11:
						// ICMP time exceeded
						switch(code)
						{
							case 0:
								// time exceeded
								status = Ping.Status.TtlExpiredTransit;
								break;

							case 1:
								// frag reassembly time exceeded
								status = Ping.Status.TtlExpiredReassembly;
								break;

							default:
								status = Ping.Status.BadRequest;
								break;
						}
						break;

					case 12:
						// ICMP parameter problem
						status = Ping.Status.ParameterProblem;
						break;

					default:
						status = Ping.Status.BadRequest;
						break;
				}
			}
			else
			{
				// ICMPv6 puts errors at types 1 to 4 and the echo reply at 129, unlike ICMPv4's 0,
				// 3, 11 and 12.
				switch(type)
				{
					case 1:
						// destination unreachable
						switch(code)
						{
							case 1:
								// admin prohibited
								status = Ping.Status.Prohibited;
								break;

							case 3:
								// host unreachable
								status = Ping.Status.HostUnreachable;
								break;

							case 4:
								// port unreachable
								status = Ping.Status.PortUnreachable;
								break;

							default:
								status = Ping.Status.BadRequest;
								break;
						}
						break;

					case 2:
						// packet too big
						status = Ping.Status.PacketTooBig;
						break;

					case 3:
						// time exceeded
						switch(code)
						{
							case 0:
								// transit
								status = Ping.Status.TtlExpiredTransit;
								break;

							case 1:
								// reassembly
								status = Ping.Status.TtlExpiredReassembly;
								break;

							default:
								status = Ping.Status.BadRequest;
								break;
						}
						break;

					case 4:
						// parameter problem
						status = Ping.Status.ParameterProblem;
						break;

					case 129:
						// echo reply
						status = Ping.Status.Success;
						break;

					default:
						status = Ping.Status.BadRequest;
						break;
				}
			}

			byte[] data = new byte[0];

			if(status == Ping.Status.Success)
			{
				// The payload is what remains after Offset and the 8-byte header. With Offset 20
				// and Count 60, 60 - 20 - 8 = 32 bytes; the second bound keeps the length within
				// the buffer past Offset, and Max turns a negative result into an empty array.
				int dataLength = Math.Min(datagram.Count - datagram.Offset - 8, datagram.Buffer.Length - datagram.Offset);
				data = new byte[Math.Max(0, dataLength)];
			}

			// Non-success replies keep an empty array, so this copies nothing for them; the payload
			// follows the 8-byte ICMP header.
			Array.Copy(datagram.Buffer, datagram.Offset + 8, data, 0, data.Length);

			return new Echo(ttl, status, roundTripTime, datagram.Origin.Address, data, broadcast);
		}

		internal Echo(Int32 _ttl, Ping.Status _status, TimeSpan _roundTripTime, IPAddress _address,
			byte[] fData, bool _broadcast)
		{
			Ttl = _ttl;
			Status = _status;
			RoundTripTime = _roundTripTime;
			Address = _address;
			Data = fData;
			Broadcast = _broadcast;
		}

		/// <summary>
		/// Shows "&lt;1" when the round trip is zero milliseconds, and a null Data counts as 0
		/// bytes.
		/// </summary>
		public override string ToString()
		{
			return Enum.GetName(typeof(Ping.Status), Status) + " (" + Address.ToString() + ") bytes=" +
				(Data == null ? "0" : Data.Length.ToString()) + " time=" +
				(RoundTripTime.TotalMilliseconds == 0 ? "<1" : RoundTripTime.TotalMilliseconds.ToString()) + "ms";
		}
	}
}
