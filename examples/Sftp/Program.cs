using System;
using LandeDex;
using Trilead.SSH.sftp;

// Signs in to an SSH server with a password and lists a remote folder over SFTP.
class Program
{
    static void Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.WriteLine("usage: Sftp host port user password [folder]");
            return;
        }
        Connection connection = new Connection(args[0], int.Parse(args[1]));
        connection.Connect();
        if (!connection.AuthenticateWithPassword(args[2], args[3]))
        {
            Console.WriteLine("sign-in refused");
            return;
        }
        using (Sftp sftp = new Sftp())
        {
            sftp.Connection = connection;
            SftpClient client = new SftpClient(sftp);
            foreach (ListEntry entry in client.Ls(args.Length > 4 ? args[4] : "."))
                Console.WriteLine(entry.LongEntry);
            client.Close();
        }
        connection.Close();
    }
}
