using System;
using System.IO;
using System.Text;
using Briderix.Sockets;

/// <summary>
/// This class implements the WebProxy using the HTTP/1.1 protocol and
/// sockets
/// </summary>
internal class HttpConnectHandler : ProxyHandler
{
    public const int DefaultPort = 8080;

    public HttpConnectHandler(Proxy proxy)
        : base(proxy)
    {
    }

    /// <summary>
    /// Connects to the HTTP proxy and makes a CONNECT request for the
    /// proxy to connect to the host:port
    /// </summary>
    internal override void Connect(Stream stream, IPEndPoint destinationEP, Encoding encoding)
    {
        StringBuilder req = new StringBuilder();

        // Both the request target and the Host header use host:port, with IPv6 literals in
        // brackets.
        req.Append("CONNECT " + destinationEP.HostNameOrAddressColonPort + " HTTP/1.1" + "\r\n");
        req.Append("Host: " + destinationEP.HostNameOrAddressColonPort + "\r\n");

        // Basic authentication is sent only when a user name is set; it is base64 of
        // "user:password" in the given encoding.
        if (proxy.Username.Length > 0)
        {
            string auth = proxy.Username + ":" + proxy.Password;
            string auth64 = Convert.ToBase64String(encoding.GetBytes(auth));

            req.Append("Proxy-Authorization: Basic " + auth64 + "\r\n");
        }

        req.Append("\r\n");

        byte[] byReq = encoding.GetBytes(req.ToString());
        stream.Write(byReq, 0, byReq.Length);

        byte[] resBuf = new byte[1];
        string resContent = string.Empty;

        // The reply is read one byte at a time up to the blank line that ends the headers, so
        // nothing after it is taken from the stream; a close before that stops the loop early.
        while (!resContent.EndsWith("\r\n\r\n"))
        {
            if (stream.Read(resBuf, 0, 1) == 0)
            {
                break;
            }

            resContent += encoding.GetString(resBuf, 0, resBuf.Length);
        }

        if (resContent.Length < 12)
        {
            throw new ProtocolException(String.Format(strings.Http200NotReceivedText, resContent));
        }

        // Characters 9 to 11 hold the status code in "HTTP/1.x 200".
        if (resContent[9] != '2' || resContent[10] != '0' || resContent[11] != '0') //valid response strings are "HTTP/1.0 200" and "HTTP/1.1 200"
        {
            throw new ProtocolException(String.Format(strings.Http200NotReceivedText, resContent));
        }
    }
}
