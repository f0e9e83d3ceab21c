using System;
using Briderix.Sockets;
using Briderix.Telnet;

// Connects a Telnet to the host and port given on the command line and prints what arrives until the host closes.
class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Telnet host port");
            return;
        }
        using (Telnet telnet = new Telnet())
        {
            telnet.Connect(new TcpSession(new IPEndPoint(args[0], int.Parse(args[1]))));
            byte[] buffer = new byte[1024];
            for (Data data = telnet.Read(buffer); data != null; data = telnet.Read(buffer))
                Console.Write(data.ToString());
        }
    }
}
