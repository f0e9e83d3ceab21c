using System;
using Briderix.Sockets;

// Connects a Tcp to an FTP host through an FTP proxy (signing in with OPEN, SITE or USER) and
// prints the first line that follows the sign-in.
class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 6)
        {
            Console.WriteLine("usage: Ftp proxyhost proxyport open|site|user username password host [port]");
            return;
        }
        TcpSession session = new TcpSession(new IPEndPoint(args[5], args.Length > 6 ? int.Parse(args[6]) : 21));
        session.Proxy.RemoteEndPoint = new IPEndPoint(args[0], int.Parse(args[1]));
        session.Proxy.Type = (ProxyType)Enum.Parse(typeof(ProxyType), args[2], true);
        session.Proxy.Username = args[3];
        session.Proxy.Password = args[4];
        using (Tcp tcp = new Tcp())
        {
            tcp.Connect(session);
            Console.WriteLine(tcp.ReadToDelimiter("\n").ToString().TrimEnd());
        }
    }
}
