/*
 * Turns a received ICMP message into an immutable result. FromReply reads the ICMP type and code
 * at the datagram's offset and maps them to a Ping status using IPv4 or IPv6 numbering. It copies
 * the payload only for a successful echo and passes everything to the constructor, which is also
 * called directly for results built elsewhere, such as timeouts. ToString gives a one-line
 * summary.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Pinger = Briderix.Sockets.Ping;

/// <summary>
/// Represents a ICMP echo
/// </summary>
internal class EchoResult
{
    private const int minIcmpPacketBytes = 28;

    public readonly TimeSpan RoundTripTime;
    public readonly IPAddress Address;
    public readonly bool Broadcast;
    public readonly byte[] Data;
    public readonly Pinger.Status Status;
    public readonly int Ttl;


    internal static EchoResult FromReply(AddressFamily addressFamily, int ttl, Briderix.Sockets.Datagram reply, TimeSpan roundTripTime, bool isBroadcast)
    {
        int status = 0;

        // Access status.
        Byte icmpCompoundType = reply.Buffer[reply.Offset];

        // Access status code.
        Byte icmpCode = reply.Buffer[reply.Offset + 1];

        // Ipv4
        if (addressFamily == AddressFamily.InterNetwork)
        {
            // IPv4 types: 0 echo reply, 3 destination unreachable, 4 source quench, 11 time
            // exceeded, 12 parameter problem; any other type becomes BadRequest.
            switch (icmpCompoundType)
            {
                case 0:
                    status = 0;
                    break;
                case 3:
                    // Codes 0 to 5 map one-to-one to the network, host, protocol, port, bad-option
                    // and bad-route statuses.
                    switch (icmpCode)
                    {
                        case 0:
                            status = (int)Pinger.Status.NetworkUnreachable;
                            break;
                        case 1:
                            status = (int)Pinger.Status.HostUnreachable;
                            break;
                        case 2:
                            status = (int)Pinger.Status.ProtocolUnreachable;
                            break;
                        case 3:
                            status = (int)Pinger.Status.PortUnreachable;
                            break;
                        case 4:
                            status = (int)Pinger.Status.BadIpOption;
                            break;
                        case 5:
                            status = (int)Pinger.Status.BadRoute;
                            break;
                        // Other destination-unreachable codes are reported as HostUnreachable.
                        default:
                            status = (int)Pinger.Status.HostUnreachable;
                            break;
                    }
                    break;
                case 4:
                    status = (int)Pinger.Status.SourceQuench;
                    break;
                case 11:
                    if (icmpCode == 0)
                        status = (int)Pinger.Status.TtlExpiredTransit;
                    else if (icmpCode == 1)
                        status = (int)Pinger.Status.TtlExpiredReassembly;
                    break;
                case 12:
                    status = (int)Pinger.Status.ParameterProblem;
                    break;
                default:
                    status = (int)Pinger.Status.BadRequest;
                    break;
            }
        }

        // Ipv6
        else
        {
            // ICMPv6 numbers its types differently: 1 unreachable, 2 packet too big, 3 time
            // exceeded, 4 parameter problem, 129 echo reply.
            switch (icmpCompoundType)
            {
                case 1:
                    // Code 1 is prohibited, 3 address unreachable and 4 port unreachable; every
                    // other code, including 0, is reported as HostUnreachable.
                    switch (icmpCode)
                    {
                        case 1:
                            status = (int)Pinger.Status.Prohibited;
                            break;
                        case 3:
                            status = (int)Pinger.Status.HostUnreachable;
                            break;
                        case 4:
                            status = (int)Pinger.Status.PortUnreachable;
                            break;
                        default:
                            status = (int)Pinger.Status.HostUnreachable;
                            break;
                    }
                    break;
                case 2:
                    status = (int)Pinger.Status.PacketTooBig;
                    break;
                case 3:
                    if (icmpCode == 0)
                        status = (int)Pinger.Status.TtlExpiredTransit;
                    else if (icmpCode == 1)
                        status = (int)Pinger.Status.TtlExpiredReassembly;
                    break;
                case 4:
                    status = (int)Pinger.Status.ParameterProblem;
                    break;
                case 129:
                    status = 0;
                    break;
                default:
                    status = (int)Pinger.Status.BadRequest;
                    break;
            }
        }

        // Only a successful echo carries data
        byte[] data = new byte[0];

        // Payload is the reply's end, capped at the buffer length, minus the offset and the 8-byte
        // ICMP header; for example, Count 60 and Offset 20 give 60 - 20 - 8 = 32 bytes, and a
        // result of zero or less leaves the data empty.
        int dataLength = Math.Min(reply.Count, reply.Buffer.Length) - reply.Offset - 8;

        if (status == (int)Pinger.Status.Success && dataLength > 0)
            data = new byte[dataLength];

        if (data.Length > 0)
            System.Array.Copy(reply.Buffer, reply.Offset + 8, data, 0, data.Length);

        // The address comes from the datagram's origin, so each broadcast responder keeps its own
        // address.
        return new EchoResult(ttl, (Pinger.Status)status, roundTripTime, reply.Origin.Address, data, isBroadcast);
    }

    /// <summary>
    /// Stores the values unchecked; ToString needs a non-null Address.
    /// </summary>
    internal EchoResult(int ttl, Pinger.Status status, TimeSpan roundTripTime, IPAddress source, byte[] data, bool broadcast)
    {
        this.Ttl = ttl;
        this.Status = status;
        this.RoundTripTime = roundTripTime;
        this.Address = source;
        this.Data = data;
        this.Broadcast = broadcast;
    }

    override public string ToString()
    {
        // A zero round trip prints as "time=<1ms", and a null Data counts as 0 bytes.
        return Enum.GetName(typeof(Pinger.Status), Status) + " (" + this.Address.ToString() + ") bytes=" + (this.Data == null ? "0" : this.Data.Length.ToString()) + " time=" + (this.RoundTripTime.TotalMilliseconds == 0 ? "<1" : this.RoundTripTime.TotalMilliseconds.ToString()) + "ms";
    }
}
