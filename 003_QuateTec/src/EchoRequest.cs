using System.Net.Sockets;

/// <summary>
/// ICMP echo request packet, used with the raw socket.
/// </summary>
internal class EchoRequest
{
    /// <summary>
    /// Shared by all instances and incremented without locking, so concurrent encodes can produce
    /// the same identifier. As a short it wraps from 32767 to -32768.
    /// </summary>
    static short icmpId = 1;

    // ICMP type of an IPv4 echo request
    const byte icmpTypeRequestIpv4 = 8;

    // ICMP type of an IPv6 echo request
    const byte icmpTypeRequestIpv6 = 128;

    // ICMP code of an echo request
    const byte icmpCodeEcho = 0;

    // ICMP payload data
    byte[] icmpData;

    /// <summary>
    /// Filled by Encode, so it is only valid after Encode has run. The receive loop matches replies
    /// against it.
    /// </summary>
    internal byte[] identifier = new byte[2];

    public EchoRequest(byte[] data) { this.icmpData = data; }


    public byte[] Encode(AddressFamily addressFamily)
    {
        // Calculate packet length
        byte[] packet = new byte[8 + icmpData.Length];

        packet[0] = ((addressFamily == AddressFamily.InterNetwork) ? (byte)icmpTypeRequestIpv4 : (byte)icmpTypeRequestIpv6);
        packet[1] = 0;
        packet[2] = 0;
        packet[3] = 0;
        packet[4] = 0;
        // Bytes 4-5 carry the sequence number, fixed at 1.
        packet[5] = 1;
        // Identifier is written big-endian. For example, id 258 gives 0x01, 0x02.
        packet[6] = identifier[0] = (byte)((icmpId & 0xFF00) >> 8);
        packet[7] = identifier[1] = (byte)(icmpId & 0xFF);
        // Increment ICMP ID counter
        icmpId++;

        // Copy the data into the packet
        for (int i = 8; i < icmpData.Length + 8; i++)
        {
            packet[i] = icmpData[i - 8];
        }

        // Calculate the checksum
        uint checksum = 0;

        // Create 16 bit values from checksum data
        for (uint i = 0; i < packet.Length; i += 2)
        {
            // Even bytes are summed as low bytes and odd bytes as high bytes. This little-endian
            // word sum, written back low byte first, gives the standard checksum. An odd length
            // leaves its last byte as a low-order word.
            checksum += packet[i];
        }

        for (uint i = 1; i < packet.Length; i += 2)
        {
            checksum += (uint)(packet[i] << 8);
        }

        // 1s complement
        checksum = (checksum + (checksum >> 16));
        // One fold is enough for small packets. Only the low 16 bits are written back.
        checksum = ~checksum;

        // The checksum goes at offset 2-3 in both families. 22-20 simply equals 2. With a raw IPv6
        // socket, the stack usually fills in the ICMPv6 checksum.
        packet[(addressFamily == AddressFamily.InterNetwork) ? 22-20 : 2] = (byte)(checksum % 256);
        packet[(addressFamily == AddressFamily.InterNetwork) ? 23-20 : 3] = (byte)(checksum / 256);

        return packet;
    }
}
