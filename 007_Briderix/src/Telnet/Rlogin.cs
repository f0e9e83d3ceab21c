using int32 = System.Int32;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Runtime.InteropServices;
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
    /// The Rlogin Component integrates event handling, Stream support, 
    /// and a concise object model for on-line communications
    /// </summary>
    [Description("The Rlogin Component integrates event handling, Stream support, and a concise object model for on-line communications")]
    [ToolboxItem(true)]
    [LicenseProvider(typeof(LicenseProvider))]
    public class Rlogin : TcpBase
    {
        public Rlogin() : this(null)
        {}

        public Rlogin(IContainer container)
        {
            if (container != null) container.Add(this);

            SocketOption.LocalEndPoint = new IPEndPoint(IPAddress.Any, 512, 511);
        }

        #region public properties
        /// <summary>
        /// Rows go out as Height and columns as Width in the window-size reply; the values must
        /// stay within 0 to 65535.
        /// </summary>
        [Description("Number of columns and rows that will be sent to the host during login.")]
        [DefaultValue(typeof(Size), "72,24"), Category("Rlogin")]
        public Size DisplayCharacters
        { get { return displayCharacters; } set { displayCharacters = value; } }

        [Description("Pixel size of the display that will be sent to the host during login.")]
        [DefaultValue(typeof(Size), "640,480"), Category("Rlogin")]
        public Size DisplayPixels
        { get { return displayPixels; } set { displayPixels = value; } }

        [Description("TerminalType and Speed that will be sent to the host during login.")]
        [DefaultValue("vt320/19200"), Category("Rlogin")]
        public string TerminalTypeSpeed
        { get { return terminalTypeSpeed; } set { terminalTypeSpeed = value; } }

        private Size displayCharacters = new Size(72, 24);
        private Size displayPixels = new Size(640, 480);
        private string terminalTypeSpeed = "vt320/19200";
        #endregion
        #region public methods
        /// <summary>
        /// The rlogin service port. Connect always uses this port.
        /// </summary>
        public const int DefaultPort = 513;

        /// <summary>
        /// Connects to the host we request a connection to
        /// </summary>
        // <param name="hostNameOrAddress">The name or Ip Address of the host to which you intend to connect.</param>
        // <returns>Void</returns>
        public void Connect(string hostNameOrAddress)
        {
            TcpSession session = new TcpSession(new IPEndPoint(hostNameOrAddress, DefaultPort));
            session.LocalEndPoint = new IPEndPoint(IPAddress.Any, 512, 511);

            Connect(session);
        }

        /// <summary>
        /// Invokes a login process.
        /// </summary>
        // <param name="username">username used for authentication.</param>
        // <returns>Void</returns>
        public void Login(string username)
        {
            Login(username, username);
        }

        /// <summary>
        /// Invokes a login process.
        /// </summary>
        // <param name="username">username used for authentication.</param>
        // <param name="clientUsername">Username identifying the requesting user.</param>
        // <returns>Void</returns>
        public void Login(string username, string clientUsername)
        {
            // The out-of-band listener is queued before the login bytes are sent, so it is already
            // waiting when the host asks for the window size.
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(OobListening), null);

            // This loop body always runs exactly once.
            for (int termIndex = 0; termIndex < 1; termIndex += 1)
            {
                // The size is four zero separators plus the three encoded byte lengths. For example
                // "bob", "bob" and "vt320/19200" give 4 + 3 + 3 + 11 = 21 bytes.
                byte[] clientBytes = Encoding.GetBytes(clientUsername);
                byte[] userBytes = Encoding.GetBytes(username);
                byte[] terminalBytes = Encoding.GetBytes(terminalTypeSpeed);
                byte[] buffer = new byte[4 + clientBytes.Length + userBytes.Length + terminalBytes.Length];

                // send out the request
                {
                    // Layout: a zero byte, then the client user name, the server user name and the
                    // terminal type/speed, each followed by a zero byte. The server name comes
                    // after the client name even though the method takes it first.
                    int i = 0;
                    buffer[i++] = 0x00;
                    Array.Copy(clientBytes, 0, buffer, i, clientBytes.Length);
                    i += clientBytes.Length;
                    buffer[i++] = 0x00;
                    Array.Copy(userBytes, 0, buffer, i, userBytes.Length);
                    i += userBytes.Length;
                    buffer[i++] = 0x00;
                    Array.Copy(terminalBytes, 0, buffer, i, terminalBytes.Length);
                    i += terminalBytes.Length;
                    buffer[i++] = 0x00;
                }

                // The reply's first byte reuses the start of the request buffer, so the request
                // must be fully written before that byte is read.
                Write(buffer, 0, buffer.Length);

                // read the response
                Data data = Read(buffer, 0, 1);

                // see if we have a response
                if (data == null)
                    throw new System.IO.IOException("Connection dropped by server with no error code");

                // if we didn't get any response, we're out of luck
                if (data.Count == 0)
                    throw new System.IO.IOException("Connection dropped by server with no error code");
                else if (buffer[0] == 1)
                    throw new System.IO.IOException(ReadToEnd().ToString());
            }
        }

        /// <summary>
        /// Waits for one out-of-band byte from the host. If that byte is 0x80, it answers once with
        /// the window size; any other byte is ignored. It runs on a thread-pool thread, so failures
        /// are passed to Marshal instead of being thrown.
        /// </summary>
        private void OobListening(object state)
        {
            try
            {
                byte[] buf = new byte[1];
                System.Net.Sockets.SocketFlags flags = System.Net.Sockets.SocketFlags.OutOfBand;
                int count = 0;
                int expect = 1;
                // This blocks the pool thread until an urgent byte arrives or the socket fails. Linux
                // fails it at once while no urgent byte waits, so it is asked again until the
                // connection is closed or disposed.
                System.Net.Sockets.Socket socket;
                while ((socket = Socket) != null && NetworkStream != null)
                {
                    try
                    {
                        count = socket.Receive(buf, flags);
                        break;
                    }
                    catch (System.Net.Sockets.SocketException e) when (e.SocketErrorCode == System.Net.Sockets.SocketError.InvalidArgument)
                    {
                        Thread.Sleep(100);
                    }
                }

                if (count == expect)
                {
                    byte act = buf[0];
                    byte expected = 0x80;

                    if (act == expected)
                    {
                        // The reply has twelve bytes: two 0xff marker bytes and two 's' bytes
                        // (0x73), then rows, columns, pixel width and pixel height, each as a
                        // big-endian 16-bit value.
                        byte[] windowSizeCommand = new byte[12];
                        windowSizeCommand[0] = 0xffff & 0xff;
                        windowSizeCommand[1] = 0xffff & 0xff;
                        windowSizeCommand[2] = 0xffff & 0x73;
                        windowSizeCommand[3] = 0xffff & 0x73;
                        // High byte, then low byte. For example, 24 rows give 0 and 24, and a
                        // pixel width of 640 gives 2 and 128. Values above 65535 do not fit in
                        // these two bytes.
                        windowSizeCommand[4] = (byte)(displayCharacters.Height / 256);
                        windowSizeCommand[5] = (byte)(displayCharacters.Height % 256);
                        windowSizeCommand[6] = (byte)(displayCharacters.Width / 256);
                        windowSizeCommand[7] = (byte)(displayCharacters.Width % 256);
                        windowSizeCommand[8] = (byte)(displayPixels.Width / 256);
                        windowSizeCommand[9] = (byte)(displayPixels.Width % 256);
                        windowSizeCommand[10] = (byte)(displayPixels.Height / 256);
                        windowSizeCommand[11] = (byte)(displayPixels.Height % 256);
                        Write(windowSizeCommand, 0, 12);
                    }
                }
            }
            catch (Exception exc)
            {
                Marshal(exc);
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
