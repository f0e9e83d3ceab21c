using System;
using System.IO;
using System.Text;
using Briderix.Sockets;

internal class Socks4Handler : ProxyHandler
{
    public const int DefaultPort = 1080;

    public Socks4Handler(Proxy proxy)
        : base(proxy)
    {
    }

    internal override void Connect(Stream stream, IPEndPoint destinationEP, Encoding encoding)
    {
        // The request is four header bytes, four address bytes and a zero terminator, so 9 bytes
        // plus the user name; the sizing counts the encoded bytes that the copy below writes.
        byte[] request = new byte[9 + encoding.GetByteCount(proxy.Username)];
        int curr;
        byte[] buf;

        buf = new byte[8];

        curr = 0;
        request[curr++] = 0x04;
        request[curr++] = 0x01; // connect command
        // The port goes out big-endian: 8080 becomes 0x1F, 0x90.
        request[curr++] = (byte)(destinationEP.Port / 256);
        request[curr++] = (byte)(destinationEP.Port % 256);

        destinationEP.Address.GetAddressBytes().CopyTo(request, curr);
        curr += 4;

        byte[] user = encoding.GetBytes(proxy.Username);

        foreach (byte B in user)
        {
            request[curr++] = B;
        }

        request[curr] = 0;

        stream.Write(request, 0, request.Length);

        // The reply is always eight bytes; only the second byte, the status, is examined.
        ReadFully(stream, buf);

        // On a rejection code the stream is drained until the proxy closes it, then the matching
        // error is thrown; any other code, or a reply cut short before its status, fails.
        switch (buf[1])
        {
            case 091:
                while (stream.ReadByte() != -1)
                {
                }
                throw new ProtocolException(strings.Socks4RequestFailedText);
            case 092:
                while (stream.ReadByte() != -1)
                {
                }
                throw new ProtocolException(strings.Socks4NoIdentdText);
            case 093:
                while (stream.ReadByte() != -1)
                {
                }
                throw new ProtocolException(strings.Socks4IdInvalidText);
            case 090:
                return;
            default:
                throw new ProtocolException(strings.Socks4RequestFailedText);
        }
    }
}
