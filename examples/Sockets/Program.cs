using System;
using Briderix.Sockets;

// Connects a Tcp to the host and port given on the command line, writes a line and prints the reply.
class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Sockets host port [line]");
            return;
        }
        using (Tcp tcp = new Tcp())
        {
            tcp.Connect(new TcpSession(new IPEndPoint(args[0], int.Parse(args[1]))));
            tcp.Write((args.Length > 2 ? args[2] : "hello") + "\r\n");
            Console.WriteLine(tcp.ReadToDelimiter("\n").ToString().TrimEnd());
        }
    }
}
