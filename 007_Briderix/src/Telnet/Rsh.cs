using int32 = System.Int32;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using Briderix;
using Briderix.Sockets;
using IPEndPoint = Briderix.Sockets.IPEndPoint;
namespace Briderix.Telnet
{
    /// <summary>
    /// The Rsh Component integrates event handling, Stream support, 
    /// and a concise object model for on-line communications
    /// </summary>
    [Description("The Rsh Component integrates event handling, Stream support, and a concise object model for on-line communications")]
    [ToolboxItem(true)]
    [LicenseProvider(typeof(LicenseProvider))]
    public class Rsh : TcpBase
    {
        public Rsh() : this(null)
        {}

        public Rsh(IContainer container)
        {
            if (container != null) container.Add(this);

            SocketOption.LocalEndPoint = new IPEndPoint(IPAddress.Any, 512, 511);
        }

        #region public methods
        /// <summary>
        /// The rsh service port. Connect always uses this port.
        /// </summary>
        public const int DefaultPort = 514;

        /// <summary>
        /// Connects to the host we request a connection to
        /// </summary>
        // <param name="hostNameOrAddress">The name or Ip Address of the host to which you intend to connect.</param>
        // <returns>Void</returns>
        public void Connect(string hostNameOrAddress)
        {
            TcpSession session = new TcpSession(new IPEndPoint(hostNameOrAddress, DefaultPort));
            // The session reuses the local endpoint that was set on SocketOption in the
            // constructor.
            session.LocalEndPoint = (((object)SocketOption.LocalEndPoint) as IPEndPoint);

            Connect(session);
        }

        /// <summary>
        /// Executes a command on the remote host.
        /// </summary>
        // <param name="username">username used for authentication.</param>
        // <returns>Void</returns>
        public void Execute(string username, string command)
        {
            // When no client user name is given, the server user name stands in for it.
            Execute(username, command, username);
        }

        /// <summary>
        /// Executes a command on the remote host.
        /// </summary>
        // <param name="username">username used for authentication.</param>
        // <param name="clientUsername">Username identifying the requesting user.</param>
        // <returns>Void</returns>
        public void Execute(string username, string command, string clientUsername)
        {
            // This loop body always runs exactly once.
            for (int termIndex = 0; termIndex < 1; termIndex += 1)
            {
                // The size is four zero separators plus the three encoded byte lengths. For example
                // "bob", "bob" and "ls" give 4 + 3 + 3 + 2 = 12 bytes.
                byte[] clientBytes = Encoding.GetBytes(clientUsername);
                byte[] userBytes = Encoding.GetBytes(username);
                byte[] commandBytes = Encoding.GetBytes(command);
                byte[] buffer = new byte[4 + clientBytes.Length + userBytes.Length + commandBytes.Length];

                // send out the request
                {
                    // Layout: a zero byte, then the client user name, the server user name and the
                    // command, each followed by a zero byte. The server name comes after the
                    // client name even though the method takes it first.
                    int i = 0;
                    buffer[i++] = 0x00;
                    Array.Copy(clientBytes, 0, buffer, i, clientBytes.Length);
                    i += clientBytes.Length;
                    buffer[i++] = 0x00;
                    Array.Copy(userBytes, 0, buffer, i, userBytes.Length);
                    i += userBytes.Length;
                    buffer[i++] = 0x00;
                    Array.Copy(commandBytes, 0, buffer, i, commandBytes.Length);
                    i += commandBytes.Length;
                    buffer[i++] = 0x00;
                }

                // The reply's first byte reuses the start of the request buffer. A zero count
                // means the connection closed; a first byte of 1 means the rest of the stream is
                // the error text.
                Write(buffer);

                // read the response
                if (GetStream().Read(buffer, 0, 1) == 0)
                    throw new System.IO.IOException("Connection dropped by server with no error code");
                else if (buffer[0] == 1)
                    throw new System.IO.IOException(ReadToEnd().ToString());
            }
        }

        /// <summary>
        /// Runs worker with state on the thread pool through ExecuteInvocation, which ends up calling
        /// OnInvocation.
        /// </summary>
        public void Start(WaitCallback worker, object state)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(ExecuteInvocation), new ComponentBase.PendingInvocation(worker, new object[] { state }));
        }

        /// <summary>
        /// Unpacks the PendingInvocation built in Start: Target is the WaitCallback and Arguments[0] is
        /// its state.
        /// </summary>
        internal override void OnInvocation(ComponentBase.PendingInvocation state)
        {
            (((object)state.Target) as WaitCallback).Invoke(state.Arguments[0]);
        }
        #endregion
    }
}
