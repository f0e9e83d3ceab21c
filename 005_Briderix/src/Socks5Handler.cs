/*
 * Opens a tunnel to a destination through a SOCKS5 proxy over an already connected stream. Connect
 * sends the method greeting and, if the proxy picks it, runs the user name and password exchange.
 * It then calls ConnectToProxy, which sends the CONNECT request and reads the proxy's reply.
 * Credentials come from the base class's proxy field, and the encoding turns them and the host
 * name into bytes. Refusals the proxy reports are thrown as ProtocolException.
 */
using System;
using System.IO;
using System.Text;
using Briderix.Sockets;

internal class Socks5Handler : ProxyHandler
{
    public const int DefaultPort = 1080;

    public Socks5Handler(Proxy proxy)
        : base(proxy)
    {
    }

    internal override void Connect(Stream stream, IPEndPoint destinationEP, Encoding encoding)
    {
        byte[] request;

        // With a user name, both no authentication (0x00) and user name/password (0x02) are
        // offered, four bytes in all; without one, only 0x00 is offered, in three bytes.
        if (proxy.Username.Length > 0)
        {
            request = new byte[4];
            request[0] = 0x05;   // version
            request[1] = 0x02;  // no of authentication methods
            request[2] = 0x00;   // no authentication
            request[3] = 0x02;  // user name password
        }
        else
        {
            request = new byte[3];
            request[0] = 0x05;
            request[1] = 0x01;
            request[2] = 0x00;
        }

        // write the request
        stream.Write(request, 0, request.Length);

        // The array is reused for the two-byte reply: the version, then the method the proxy
        // selected.
        request = new byte[2];

        // read the response
        ReadFully(stream, request);

        if (request[1] == 0)
        {
            ConnectToProxy(stream, destinationEP, encoding);
        }
        else if (request[1] == 0x02)
        {
            // This is a version byte, a length byte and the user bytes, then a length byte and the
            // password bytes; user "ab" with password "xyz" gives 3 + 2 + 3 = 8 bytes.
            byte[] b = new byte[3 + encoding.GetByteCount(proxy.Username) + encoding.GetByteCount(proxy.Password)];

            int curr = 0;
            b[curr++] = 0x01;
            byte[] user = encoding.GetBytes(proxy.Username);
            b[curr++] = (byte)(user.Length);
            user.CopyTo(b, curr);
            curr += user.Length;

            byte[] pass = encoding.GetBytes(proxy.Password);
            b[curr++] = (byte)(pass.Length);
            pass.CopyTo(b, curr);
            stream.Write(b, 0, b.Length);

            // The reply is read into the same array, so byte 1 holds the proxy's status and zero
            // means accepted.
            stream.Read(b, 0, b.Length);

            if (b[1] != 0x00)
            {
                throw new ProtocolException(strings.Socks5UserPassRejectedText);
            }

            ConnectToProxy(stream, destinationEP, encoding);
        }
        else
        {
            // Any other method choice ends here; the message depends on whether a user name was
            // configured.
            if (proxy.Username.Length == 0)
            {
                throw new ProtocolException(strings.Socks5UserPassRequiredText);
            }
            else
            {
                throw new ProtocolException(strings.Socks5AuthenticationFailedText);
            }
        }
    }

    private void ConnectToProxy(Stream stream, IPEndPoint destinationEP, Encoding encoding)
    {
        byte[] request;
        int pos = 0;

        try
        {
            // The size is 4 header bytes, the address and 2 port bytes: 4 + 4 + 2 = 10 for IPv4,
            // and 4 + 16 + 2 = 22 for any other family.
            switch (destinationEP.AddressFamily)
            {
                case System.Net.Sockets.AddressFamily.InterNetwork:
                    request = new byte[10];
                    break;
                default:
                    request = new byte[22];
                    break;
            }

            request[pos++] = 0x05;  // version
            request[pos++] = 0x01;  // establish a TCP/IP stream connection 
            request[pos++] = 0x00;  // reserved, must be 0x00

            if (destinationEP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                request[pos++] = 0x01;   // IPv4 address
            }
            else
            {
                request[pos++] = 0x04;   // IPv6 address
            }


            // If this throws, for instance when Address is null, the catch sends the host name
            // instead.
            destinationEP.Address.GetAddressBytes().CopyTo(request, pos);

            if (destinationEP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                pos += 4;
            }
            else
            {
                pos += 16;
            }

            // The port is written high byte first, so 8080 becomes 31 and 144.
            request[pos++] = (byte)(destinationEP.Port / 256);

            request[pos++] = (byte)(destinationEP.Port % 256);
            // The write is inside the try, so an exception from it also leads to the domain-name
            // request.
            stream.Write(request, 0, request.Length);
        }
        catch // on error, assume it's domain name
        {
            // This length counts the encoded bytes of the name, and the request is written from
            // the start.
            request = new byte[7 + encoding.GetByteCount(destinationEP.HostNameOrAddress)];
            pos = 0;
            request[pos++] = 0x05;   // socks5 version
            request[pos++] = 0x01;   // establish a TCP/IP stream connection 
            request[pos++] = 0x00;   // reserved, must be 0x00
            request[pos++] = 0x03;   // domain name
            byte[] domain = encoding.GetBytes(destinationEP.HostNameOrAddress);
            // The name is length-prefixed; for "host" the request is 7 + 4 = 11 bytes.
            request[pos++] = (byte)(domain.Length);
            domain.CopyTo(request, pos);
            pos += domain.Length;
            request[pos++] = (byte)(destinationEP.Port / 256);
            request[pos++] = (byte)(destinationEP.Port % 256);

            stream.Write(request, 0, request.Length);
        }

        // The reply header holds the version, the status, a reserved byte and the type of the
        // bound address that follows.
        byte[] resp = new byte[4];

        int n = ReadFully(stream, resp);
        byte[] restResp;
        byte atyp = resp[3];

        // The bound address and port are read and discarded: 4 + 2 bytes for IPv4, a length byte
        // then that many bytes plus 2 for a domain, and 16 + 2 for IPv6.
        switch (atyp)
        {
            case 0x01:
                restResp = new byte[6];
                n = ReadFully(stream, restResp);
                break;
            case 0x03:
                byte[] domain = new byte[1];
                n = ReadFully(stream, domain);

                byte[] domainName = new byte[domain[0] + 2];
                n = ReadFully(stream, domainName);
                break;
            case 0x04:
                byte[] ip6 = new byte[16 + 2];
                n = ReadFully(stream, ip6);
                break;
        }

        // n is what the last ReadFully call returned, and the status is checked only when it is
        // positive; for an unknown address type, n comes from the header read.
        if (n > 0)
        {
            switch (resp[1])
            {
                case 0x00:
                    break;
                case 0x01:
                    throw new ProtocolException(strings.Socks5GeneralFailureText);
                case 0x02:
                    throw new ProtocolException(strings.Socks5ConnectionNotAllowedText);
                case 0x03:
                    throw new ProtocolException(strings.Socks5NetworkUnreachableText);
                case 0x04:
                    throw new ProtocolException(strings.Socks5HostUnreachableText);
                case 0x05:
                    throw new ProtocolException(strings.Socks5ConnectionRefusedText);
                case 0x06:
                    throw new ProtocolException(strings.Socks5TtlExpiredText);
                case 0x07:
                    throw new ProtocolException(strings.Socks5CommandNotSupportedText);
                case 0x08:
                    throw new ProtocolException(strings.Socks5AddressTypeNotSupportedText);
                default:
                    // Codes outside 0x00 to 0x08 go into the message as their decimal value.
                    throw new ProtocolException(String.Format(strings.Socks5UnassignedErrorText, resp[1].ToString()));
            }
        }
    }
}
