/*
 * This class runs sshd for the SFTP tests. The constructor creates a temporary home with a files
 * folder, makes sure the system user exists and gives it this instance's random password. It then
 * makes host and user RSA keys, picks a free loopback port, writes a config and starts sshd in the
 * foreground, returning once the port accepts connections. Connect and SignIn open connections to
 * that server. Dispose kills sshd and deletes the home.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LandeDex;
using Trilead.SSH.sftp;

namespace Briderix.Tests.Sftp
{
    /// <summary>
    /// Debian's OpenSSH server on a free 127.0.0.1 port with its own config, a throwaway host key,
    /// user key and password, serving Folder to the test user.
    /// </summary>
    public class SshServer : IDisposable
    {
        public const string User = "briderixsftp";
        /// <summary>
        /// Each instance resets the shared user's password to its own new value through chpasswd.
        /// </summary>
        public readonly string Password = Guid.NewGuid().ToString("N");
        public readonly string Folder;
        public readonly string PrivateKey;
        public readonly int Port;
        private readonly string home;
        private readonly Process sshd;

        public SshServer()
        {
            home = Path.Combine(Path.GetTempPath(), "briderix-sshd-" + Guid.NewGuid().ToString("N"));
            Folder = home + "/files";
            Directory.CreateDirectory(Folder);
            // id exits nonzero when the user is missing. useradd then creates it without a home
            // directory and with /bin/sh as its shell.
            if (Run("id", "-u " + User) != 0)
                Run("useradd", "-M -s /bin/sh " + User);
            Run("sh", "-c \"echo " + User + ":" + Password + " | chpasswd\"");
            // The user owns Folder so the SFTP session can write there.
            Run("chown", User + " " + Folder);
            Run("ssh-keygen", "-q -t rsa -b 2048 -N \"\" -f " + home + "/host_key");
            // The user key is written in PEM format, and PrivateKey exposes that text.
            Run("ssh-keygen", "-q -t rsa -b 2048 -m PEM -N \"\" -f " + home + "/user_key");
            PrivateKey = File.ReadAllText(home + "/user_key");
            Directory.CreateDirectory("/run/sshd");
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            // Port 0 lets the system pick a free port. The listener is stopped again so sshd can
            // bind it.
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            File.WriteAllText(home + "/sshd_config", "Port " + Port + "\nListenAddress 127.0.0.1\nHostKey " + home + "/host_key\n" +
                "PidFile none\nUsePAM no\nPasswordAuthentication yes\nPubkeyAuthentication yes\nStrictModes no\n" +
                "AuthorizedKeysFile " + home + "/user_key.pub\nSubsystem sftp internal-sftp\n");
            // -D keeps sshd in the foreground, so the Process handle tracks the server itself and
            // Kill stops it.
            ProcessStartInfo info = new ProcessStartInfo("/usr/sbin/sshd", "-D -f " + home + "/sshd_config");
            info.UseShellExecute = false;
            sshd = Process.Start(info);
            // The server is polled 100 times at 100 ms, about ten seconds, until a TCP connect
            // succeeds.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("sshd did not start");
        }

        public Connection Connect()
        {
            Connection connection = new Connection("127.0.0.1", Port);
            connection.Connect();
            return connection;
        }

        /// <summary>
        /// A signed-in Sftp component with a 10 second reply timeout.
        /// </summary>
        public LandeDex.Sftp SignIn()
        {
            Connection connection = Connect();
            connection.AuthenticateWithPassword(User, Password);
            LandeDex.Sftp sftp = new LandeDex.Sftp();
            sftp.Connection = connection;
            sftp.Timeout = 10000;
            return sftp;
        }

        private static int Run(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot stall
                // the child. The exit code is returned and only the id check uses it.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            // sshd is killed and awaited before the home with its keys and config is deleted
            // recursively.
            sshd.Kill();
            sshd.WaitForExit();
            Directory.Delete(home, true);
        }
    }
}
