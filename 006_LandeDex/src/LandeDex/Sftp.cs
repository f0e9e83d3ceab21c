using System.ComponentModel;
using Briderix.Sockets;
using Trilead.SSH.sftp;

namespace LandeDex
{
    /// <summary>
    /// The SFTP component: the signed-in SSH connection that SFTP sessions open on, and the time in
    /// milliseconds to wait for each reply.
    /// </summary>
    public class Sftp : ComponentBase
    {
        private Connection connection;
        private int timeout = 30000;

        public Sftp()
        {
        }

        [Browsable(false)]
        public Connection Connection { get { return connection; } set { connection = value; } }

        [DefaultValue(30000)]
        public int Timeout { get { return timeout; } set { timeout = value; } }
    }
}
