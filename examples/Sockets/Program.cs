using System;
using System.Net;
using System.Threading;
using Briderix.Sockets;
using Dns = Briderix.Sockets.Dns;

// Sockets HOST PORT [LINE]: connects a Tcp, writes a line and prints the reply.
// Sockets ping ADDRESS: pings the address over a raw socket (needs root) and prints the echoes.
// Sockets dns NAME|ADDRESS|EMAIL [SERVER [PORT]]: resolves through the given DNS server (default: the system's).
class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Sockets HOST PORT [LINE] | Sockets ping ADDRESS | Sockets dns NAME|ADDRESS|EMAIL [SERVER [PORT]]");
            return;
        }
        ManualResetEvent done = new ManualResetEvent(false);
        // A worker's exception (an unknown name, no answer) comes through Error: print it and end.
        EventHandler<ErrorEventArgs> failed = (sender, e) => { Console.WriteLine(e.GetException().Message); done.Set(); };
        if (args[0] == "ping")
        {
            using (Ping ping = new Ping())
            {
                ping.Error += failed;
                ping.Start((slave, state) =>
                {
                    foreach (Echo echo in slave.GetEchoes(IPAddress.Parse(args[1]), new byte[32], 64, 2000, false))
                        Console.WriteLine(echo);
                    done.Set();
                }, IPAddress.Any, Ping.Type.Raw, null);
                done.WaitOne();
            }
        }
        else if (args[0] == "dns")
        {
            using (Dns dns = new Dns())
            {
                dns.Error += failed;
                if (args.Length > 2)
                {
                    dns.Servers.Clear();
                    dns.Servers.Add(new Briderix.Sockets.IPEndPoint(args[2], args.Length > 3 ? int.Parse(args[3]) : Dns.DefaultPort));
                }
                dns.Start((slave, state) =>
                {
                    IPAddress address;
                    if (args[1].Contains("@"))
                        Console.WriteLine(string.Join(Environment.NewLine, slave.GetMailExchangers(args[1])));
                    else if (IPAddress.TryParse(args[1], out address))
                        Console.WriteLine(slave.GetHostName(address));
                    else
                        Console.WriteLine(string.Join<IPAddress>(Environment.NewLine, slave.GetHostAddresses(args[1])));
                    done.Set();
                }, null);
                done.WaitOne();
            }
        }
        else
        {
            using (Tcp tcp = new Tcp())
            {
                tcp.Connect(new TcpSession(new Briderix.Sockets.IPEndPoint(args[0], int.Parse(args[1]))));
                tcp.Write((args.Length > 2 ? args[2] : "hello") + "\r\n");
                Console.WriteLine(tcp.ReadToDelimiter("\n").ToString().TrimEnd());
            }
        }
    }
}
