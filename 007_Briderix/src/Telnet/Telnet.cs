using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Threading;
using System.Collections;
using System.ComponentModel;
using Briderix.Sockets;

namespace Briderix.Telnet
{
    /// <summary>
    /// Telnet provides a Telnet client connection with option negotiation
    /// and suboption support.
    /// </summary>
    /// <example>
    /// <code>
    /// using System;
    /// using Briderix.Telnet;
    /// 
    /// public class Sample
    /// {
    ///     public static void Main()
    ///     {
    ///         // Create a new Telnet
    ///         Telnet tln = new Telnet();
    ///         // Establish a connection        
    ///         tln.Connect("cs.cmu.edu");        		
    ///         // Display the response
    ///         Console.WriteLine(tln.ReadLine('>'));
    ///         // Close the connection
    ///         tln.Close();
    ///     }
    /// }
    /// </code>
    /// </example>
    [Description("The Telnet Component performs comprehensive option negotiation.")]
    [ToolboxItem(true)]
    [LicenseProvider(typeof(LicenseProvider))]
    public class Telnet : PtyBase
    {
        private const string CRLF = "\r\n";
        private TelnetStream m_Stream;

        /// <summary>
        /// The default port number used to make a Telnet connection. 
        /// This constant value is <strong>23</strong>.
        /// </summary>
        public const int DefaultPort = 23;

        #region "Initialization"

        /// <summary>
        /// Creates a new Telnet.
        /// </summary>
        public Telnet() : this(null) { }

        /// <summary>
        /// Constructs a Telnet.  Use of this contructor is not required for 
        /// typical code-driven applications.  It's used primarily by the Visual Studio.NET Designer.
        /// </summary>
        /// <param name="container">
        /// Container representing a collection of component instances.
        /// This constructor automatically adds itself to the supplied container.
        /// </param>  
        /// <exclude/>
        public Telnet(System.ComponentModel.IContainer container)
        {
            if (container != null)
                container.Add(this);

            m_Stream = new TelnetStream(this);
        }

        #endregion

        #region "Events"

        /// <summary>
        /// Called when the state of the underlying connection changes.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            // Each time the connection leaves Closed, the wrapper is rebound to the current base
            // stream. Negotiation state is reset only when that stream is a new connection's, so
            // options are not cleared while the connection is established (or secured).
            if (this.State != ConnectionState.Closed)
            {
                if (m_Stream.innerStream != base.GetStream())
                    m_Stream.Reset();
                m_Stream.innerStream = base.GetStream();
            }
            base.OnStateChanged(e);
        }

        #endregion

        #region "Methods"

        #region "Overloadables"

        /// <summary>
        /// Establishes a connection to a host on the default Telnet port. The method waits
        /// until a network connection is established or an exception is thrown.
        /// </summary>
        /// <param name="hostNameOrAddress">Host to connect to.</param>
        /// <example>
        /// <code>
        /// using System;
        /// using Briderix.Telnet;
        /// 
        /// public class Sample
        /// {
        ///     public static void Main()
        ///     {
        ///         // Create a new Telnet
        ///         Telnet tln = new Telnet();
        ///         // Establish a connection        
        ///         tln.Connect("cs.cmu.edu");        		
        ///         // Display the response
        ///         Console.WriteLine(tln.ReadLine('>'));
        ///         // Close the connection
        ///         tln.Close();
        ///     }
        /// }
        /// </code>
        /// </example>
        public void Connect(string hostNameOrAddress)
        {
            // use default Telnet port
            Connect(new TcpSession(new IPEndPoint(hostNameOrAddress, DefaultPort)));
        }

        #endregion

        /// <summary>
        /// Returns a Stream instance to use for I/O purposes. 
        /// The Stream can be used to send or receive data from the remote server.
        /// </summary>
        public override Stream GetStream()
        {
            // The wrapper may be requested before any state change has bound it, so the base
            // stream is attached on first use. Callers always receive the wrapper, never the raw
            // base stream.
            if (m_Stream.innerStream == null)
                m_Stream.innerStream = base.GetStream();
            return m_Stream;
        }

        #region "Command Events"

        internal void NotifyCommandReceived(CommandEventArgs args)
        {
            InvokeCommandReceived(args);
        }

        private void InvokeCommandReceived(object args)
        {
            OnCommandReceived(args as CommandEventArgs);
        }

        [Description("Raised when a Telnet command is received."), Category("Telnet")]
        public event System.EventHandler<CommandEventArgs> CommandReceived;

        /// <summary>
        /// Raises the CommandReceived event.
        /// </summary>
        /// <param name="e">A CommandEventArgs that contains the event data. </param>
        protected virtual void OnCommandReceived(CommandEventArgs e)
        {
            if (CommandReceived != null)
            {
                CommandReceived(this, e);
            }
        }

        #endregion

        #region "Client Option Events"

        internal void NotifyClientOptionChanged(OptionEventArgs args)
        {
            // Option events are marshalled to the synchronizing object's thread when it requires
            // it, such as a Windows Forms control. Command events are raised on the calling thread
            // instead.
            if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
            {
                SynchronizingObject.Invoke(new WaitCallback(InvokeClientOptionChanged), new object[] { args });
                return;
            }
            InvokeClientOptionChanged(args);
        }

        private void InvokeClientOptionChanged(object args)
        {
            OnClientOptionChanged(args as OptionEventArgs);
        }

        [Description("Raised when a client Telnet option has changed state (WILL or WONT confirmed)."), Category("Telnet")]
        public event System.EventHandler<OptionEventArgs> ClientOptionChanged;

        protected virtual void OnClientOptionChanged(OptionEventArgs args)
        {
            if (ClientOptionChanged != null)
            {
                ClientOptionChanged(this, args);
            }
        }

        #endregion

        #region "Server Option Events"

        internal void NotifyServerOptionChanged(OptionEventArgs args)
        {
            if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
            {
                SynchronizingObject.Invoke(new WaitCallback(InvokeServerOptionChanged), new object[] { args });
                return;
            }
            InvokeServerOptionChanged(args);
        }

        private void InvokeServerOptionChanged(object args)
        {
            OnServerOptionChanged(args as OptionEventArgs);
        }

        [Description("Raised when a server Telnet option has changed state (DO or DONT confirmed)."), Category("Telnet")]
        public event System.EventHandler<OptionEventArgs> ServerOptionChanged;

        protected virtual void OnServerOptionChanged(OptionEventArgs args)
        {
            if (ServerOptionChanged != null)
            {
                ServerOptionChanged(this, args);
            }
        }

        #endregion

        #region "Control Options"

        /// <summary>
        /// Gets or sets a value indicating that the 'Transmit-Binary' option should be negotiated for all data send/received.
        /// </summary>
        /// <value>An OptionState value.</value>
        [Description("Indicates that the 'Transmit-Binary' option should be negotiated for all data sent/received."), DefaultValue(OptionState.Off), Category("Telnet Options")]
        public OptionState Binary
        {
            // The reported state comes only from the server-side entry, while the setter writes
            // both directions, so the two entries can differ if either collection is edited
            // directly.
            get { return GetOptionState(OptionCode.TransmitBinary, this.ServerOptions); }
            set
            {
                SetOptionState(OptionCode.TransmitBinary, m_Stream.ServerOptions, value);
                SetOptionState(OptionCode.TransmitBinary, m_Stream.ClientOptions, value);
            }
        }

        /// <summary>
        /// Gets a collection of client Telnet options that should be negotiated during the connection phase.
        /// </summary>
        /// <value>An OptionCollection value.</value>
        /// <seealso cref							="OptionCollection"/>
        [Description("Returns a collection of desired client options ('WILL' commands are sent)."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("Telnet Options")]
        public OptionCollection ClientOptions
        {
            get { return m_Stream.ClientOptions; }
        }

        /// <summary>
        /// Gets or sets an OptionState value indicating a request for the remote server
        /// to echo all Telnet data it receives back to the client.
        /// </summary>
        /// <value>An OptionState value.</value>
        [Description("Indicates that the remote host should echo all Telnet data it receives back to the client."), DefaultValue(OptionState.RequestOn), Category("Telnet Options")]
        public OptionState Echo
        {
            get { return GetOptionState(OptionCode.Echo, this.ServerOptions); }
            set { SetOptionState(OptionCode.Echo, m_Stream.ServerOptions, value); }
        }

        /// <summary>
        /// Gets a collection of server Telnet options that should be negotiated during the connection phase.
        /// </summary>
        /// <value>An OptionCollection value.</value>
        /// <seealso cref							="OptionCollection"/>
        [Description("Returns a collection of desired server options ('DO' commands are sent)."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("Telnet Options")]
        public OptionCollection ServerOptions
        {
            get { return m_Stream.ServerOptions; }
        }

        /// <summary>
        /// Gets or sets the desired terminal type for emulation purposes.
        /// </summary>
        /// <value>A string value</value>
        /// <remarks>
        /// <para>Setting an empty string ("") removes the terminal type option.</para>
        /// </remarks>
        [Description("Specifies the desired terminal type for server emulation purposes."), DefaultValue("tty"), Category("Telnet Options")]
        public string TerminalType
        {
            get
            {
                // The stored suboption begins with the IS marker byte, which the getter skips. For
                // example, "vt100" is stored as 6 bytes and decoded from offset 1 for 5 bytes.
                Option option = m_Stream.ClientOptions.Find(OptionCode.TerminalType);
                if (option == null)
                    return "";
                else
                    return Encoding.GetString(option.SubOption, 1, option.SubOption.Length - 1);
            }
            set
            {
                Option option = m_Stream.ClientOptions.Find(OptionCode.TerminalType);
                byte[] data = Encoding.GetBytes(value);
                byte[] subOption;

                // The suboption is built before the empty check, so it is unused when the option
                // is being removed.
                subOption = new byte[data.Length + 1];
                Array.Copy(data, 0, subOption, 1, data.Length);
                subOption[0] = (byte)TtypeSubOption.IS;

                // An empty string removes the option instead of sending a terminal type with no
                // name.
                if (value == "")
                {
                    if (option != null)
                        m_Stream.ClientOptions.Remove(option);
                }
                else
                    if (option == null)
                    m_Stream.ClientOptions.Add(new Option(OptionCode.TerminalType, subOption));
                else
                    option.SubOption = subOption;
            }
        }

        /// <summary>
        /// Gets or sets the desired window-size for the Telnet WindowSize option (normally 80x24).
        /// </summary>
        /// <value>A struct size.</value>
        [Description("Specifies the desired window-size for the Telnet WindowSize option (normally 80x24)."), DefaultValue(typeof(Size), "80,24"), Category("Telnet Options")]
        public Size WindowSize
        {
            get
            {
                Option option = m_Stream.ClientOptions.Find(OptionCode.WindowSize);
                if (option == null)
                    return new Size(0, 0);
                else
                    return new Size(option.SubOption[1], option.SubOption[3]);
            }
            set
            {
                Option option = m_Stream.ClientOptions.Find(OptionCode.WindowSize);
                // A size of 0x0 removes the option. Setting just one dimension to zero still
                // stores a suboption.
                if (value.Width == 0 && value.Height == 0)
                {
                    m_Stream.ClientOptions.Remove(option);
                }
                else
                {
                    // Each dimension is a 16-bit big-endian value with the high byte fixed at
                    // zero. For example, 80x24 becomes {0, 80, 0, 24}. Convert.ToByte throws
                    // OverflowException for values above 255 or below 0.
                    byte[] subOption = new byte[4];
                    subOption[0] = 0;
                    subOption[1] = Convert.ToByte(value.Width);
                    subOption[2] = 0;
                    subOption[3] = Convert.ToByte(value.Height);
                    if (option == null)
                        m_Stream.ClientOptions.Add(new Option(OptionCode.WindowSize, subOption));
                    else
                        option.SubOption = subOption;
                }
            }
        }

        #endregion

        #region "Low-Level Services"

        /// <summary>
        /// Performs a simple UserName/Password validation on a Telnet connection.
        /// </summary>
        /// <param name="credentials">
        /// The 'username', 'password' and 'command-prompt' to be negotiated.
        /// The 'username-prompt' and 'password-prompt' strings can be modified to
        /// account for non-standard login prompt strings.  </param>
        public Data Login(Credentials credentials)
        {
            return Login(credentials.UsernamePrompt, credentials.Username, credentials.PasswordPrompt, credentials.Password, credentials.CommandPrompt, credentials.PromptTimeout);
        }

        /// <summary>
        /// Reads the username prompt, sends the username, then the password prompt and the
        /// password, and finally waits for the command prompt. Each reply is appended to one
        /// buffer, so the returned Data holds the whole login exchange in arrival order.
        /// </summary>
        private Data Login(string usernamePrompt, string username, string passwordPrompt, string password, string commandPrompt, int promptTimeout)
        {
            // The caller's receive timeout is saved before each prompt wait uses promptTimeout,
            // and the finally block restores it even when a prompt is missing.
            int receiveTimeout = SocketOption.ReceiveTimeout;
            SocketOption.ReceiveTimeout = promptTimeout;
            try
            {
                MemoryStream ms = new MemoryStream();
                Data data = null;
                try
                {
                    // A prompt that never arrives surfaces as an ArgumentException naming the
                    // Credentials property to adjust, with the read failure kept as the inner
                    // exception.
                    data = ReadToDelimiter(usernamePrompt);
                }
                catch (DataException e)
                {
                    throw new ArgumentException(string.Format("\"{0}\" username prompt was not found.", usernamePrompt), "Credentials.UsernamePrompt", e);
                }
                ms.Write(data.Buffer, 0, data.Count);
                // The username goes out only after its prompt has been seen, because a server may
                // discard input typed before it asks.
                Write(username + Telnet.CRLF);

                try
                {
                    data = ReadToDelimiter(passwordPrompt);
                }
                catch (DataException e)
                {
                    throw new ArgumentException(string.Format("\"{0}\" password prompt was not found.", passwordPrompt), "Credentials.PasswordPrompt", e);
                }
                ms.Write(data.Buffer, 0, data.Count);
                Write(password + Telnet.CRLF);

                // An empty command prompt ends the login right after the password is sent, with no
                // check that it was accepted and with an empty delimiter.
                if (commandPrompt.Length == 0)
                    return new Data(ms.ToArray(), 0, (int)ms.Length, this.Encoding, new byte[] { }, DataDirection.In);

                try
                {
                    data = ReadToDelimiter(commandPrompt);
                }
                catch (DataException e)
                {
                    // The final read tolerates only a receive timeout: when the socket error two
                    // levels down has code 10060 (WouldBlock under Mono), the bytes read so far
                    // stand in for the prompt. Any other failure is rethrown.
                    System.Net.Sockets.SocketException se = e.InnerException?.InnerException as System.Net.Sockets.SocketException;
                    if (se == null || (se.ErrorCode != 10060 && se.SocketErrorCode != System.Net.Sockets.SocketError.WouldBlock))
                        throw;
                    data = e.DataRead;
                }

                // After a timeout this holds the partial data from the exception, so the result
                // carries whatever arrived rather than failing the login.
                ms.Write(data.Buffer, 0, data.Count);
                return new Data(ms.ToArray(), 0, (int)ms.Length, this.Encoding, data.Delimiter, DataDirection.In);
            }
            finally
            {
                SocketOption.ReceiveTimeout = receiveTimeout;
            }
        }

        #region "SubOption"

        /// <summary>
        /// Queue a Telnet Suboption value to be sent to the remote destination: [IAC][SB][OptionCode][Value][IAC][SE].
        /// </summary>
        /// <param name="code">The option code value to send.</param>
        /// <param name="subOption">The suboption value to send.</param>
        public byte[] SendSubOption(OptionCode code, byte[] subOption)
        {
            return m_Stream.SendSubOption(code, subOption);
        }
        #endregion

        #region "Option"

        /// <summary>
        /// Queue an option state value to be sent to the remote destination.
        /// </summary>
        /// <param name="command">The Telnet option command value to send.</param>
        /// <param name="code">The option code value to send.</param>
        public byte[] SendOption(Command command, OptionCode code)
        {
            return m_Stream.SendOption(command, code);
        }
        #endregion

        #region "Command"

        /// <summary>
        /// Queue a Telnet command value to be sent to the remote destination.
        /// </summary>
        /// <param name="command">The Telnet command value to send.</param>
        public byte[] SendCommand(Command command)
        {
            return m_Stream.SendCommand(command);
        }
        #endregion

        #region "Refresh"

        /// <summary>
        /// Refresh state of all options currently desired.
        /// </summary>
        public void Refresh()
        {
            m_Stream.Refresh();
        }
        #endregion

        #region "PrivateMethods"

        private OptionState GetOptionState(OptionCode optionCode, OptionCollection options)
        {
            Option option = options.Find(optionCode);
            if (option == null)
                return OptionState.Off;
            else
                return option.State;
        }

        private void SetOptionState(OptionCode optionCode, OptionCollection options, OptionState optionState)
        {
            // Turning an option off while Closed removes its entry, so nothing is negotiated at
            // the next connect. Once connected, the entry stays with state Off so the change can
            // be negotiated.
            if (optionState == OptionState.Off && this.State == ConnectionState.Closed)
            {
                options.Remove(options.Find(optionCode));
                return;
            }

            // On and Off are asked for, as an Option takes only requested states.
            if (optionState == OptionState.On)
                optionState = OptionState.RequestOn;
            else if (optionState == OptionState.Off)
                optionState = OptionState.RequestOff;

            Option option = options.Find(optionCode);
            if (option == null)
                options.Add(new Option(optionCode, null, optionState));
            else
                option.State = optionState;

            // On a live connection, a changed desire is negotiated at once. While Closed, it waits
            // for the connection to negotiate the collections.
            if (State != ConnectionState.Closed)
                m_Stream.Refresh();
        }

        #endregion
        #endregion
        #endregion

        #region "Thread Support"

        /// <summary>
        /// Queues a worker method on the thread pool, passing it the supplied state.
        /// </summary>
        public void Start(System.Threading.WaitCallback worker, object state)
        {
            // The worker runs on a thread pool thread through ExecuteInvocation. OnInvocation below
            // unwraps the single state argument packed here.
            ThreadPool.QueueUserWorkItem(new WaitCallback(ExecuteInvocation), new ComponentBase.PendingInvocation(worker, new object[] { state }));
        }

        internal override void OnInvocation(ComponentBase.PendingInvocation state)
        {
            WaitCallback callback = state.Target as WaitCallback;
            callback(state.Arguments[0]);
        }

        #endregion
    }

    #region "Credentials"

    /// <summary>
    /// A wrapper class for Telnet login credentials.
    /// </summary>
    [Serializable()]
    [TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
    public class Credentials
    {
        private string m_Username = "";
        private string m_Password = "";
        private string m_CommandPrompt = "";
        /// <summary>
        /// These default prompts are suffixes of common "login:" and "Password:" prompts, which
        /// lets them match regardless of capitalisation of the first letter.
        /// </summary>
        private string m_UsernamePrompt = "gin:";
        private string m_PasswordPrompt = "word:";
        /// <summary>
        /// The timeout is in milliseconds and applies to each prompt wait separately, not to the
        /// login as a whole.
        /// </summary>
        private int m_PromptTimeout = 6000;
        /// <exclude/>
        public Credentials() { }

        /// <exclude/>
        public Credentials(string username, string password, string commandPrompt)
        {
            m_Username = username;
            m_Password = password;
            m_CommandPrompt = commandPrompt;
        }

        /// <summary>
        /// Gets or sets the username used during Telnet authentication.
        /// </summary>
        /// <value>A string value indicating the username required for remote sever login.</value>
        [Description("Defines the username used during login."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("Design")]
        public string Username
        {
            get { return m_Username; }
            set { m_Username = value; }
        }

        /// <summary>
        /// Gets or sets the password used during Telnet authentication.
        /// </summary>
        /// <value>A string value indicating the password required for remote sever login.</value>
        [Description("Defines the password used during login."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("Design")]
        public string Password
        {
            get { return m_Password; }
            set { m_Password = value; }
        }

        /// <summary>
        /// Gets or sets the string used as a delimiter after successful authentication.
        /// The Login() method will look for this value to terminate successfully.
        /// </summary>
        /// <value>A string value.</value>
        [Description("Defines the command prompt to look for after login."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("Design")]
        public string CommandPrompt
        {
            get { return m_CommandPrompt; }
            set { m_CommandPrompt = value; }
        }

        /// <summary>
        /// Gets or sets the username prompt string used for the server Telnet authentication request. This string
        /// can be modifed to suit the standards of your Telnet login machinery.
        /// </summary>
        /// <value>A string value</value>
        [Description("Defines the username prompt to look for during login."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("Design")]
        public string UsernamePrompt
        {
            get { return m_UsernamePrompt; }
            set { m_UsernamePrompt = value; }
        }

        /// <summary>
        /// Gets or sets the password prompt string used for the server Telnet authentication request. This string
        /// can be modifed to suit the standards of your Telnet login machinery.
        /// </summary>
        /// <value>A string value</value>
        [Description("Defines the password prompt to look for during login."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("Design")]
        public string PasswordPrompt
        {
            get { return m_PasswordPrompt; }
            set { m_PasswordPrompt = value; }
        }

        /// <summary>
        /// Gets or sets the timeout period (in ms) for login prompt verifications. Set to 6000 by default.
        /// </summary>
        /// <value>An int value</value>
        [Description("Defines the timeout period (in ms) for login prompts."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content), Category("Design")]
        public int PromptTimeout
        {
            get { return m_PromptTimeout; }
            set { m_PromptTimeout = value; }
        }
    }
    #endregion

    #region "CommandEventArgs"

    /// <summary>
    /// The CommandEventArgs class provides information for the CommandReceived event.
    /// </summary>
    public class CommandEventArgs : EventArgs
    {
        private Command m_Command;
        private OptionCode m_OptionCode;
        private byte[] m_SubOption;

        internal CommandEventArgs(Command command, OptionCode optionCode, byte[] subOption)
        {
            m_Command = command;
            m_OptionCode = optionCode;
            m_SubOption = subOption;
        }

        /// <summary>
        /// A Telnet Command received from the remote server.
        /// </summary>
        /// <value>A Telnet Command enumerated value</value>
        public Command Command
        {
            get { return m_Command; }
        }

        /// <summary>
        /// Option code associated with Telnet option command received from server. Not meaningful for other
        /// Telnet commands such as NOP or IP.
        /// </summary>
        /// <value>A Telnet OptionCode enumerated value</value>
        public OptionCode OptionCode
        {
            get { return m_OptionCode; }
        }

        /// <summary>
        /// Suboption data sent along with the option command from the remote server, or null if none was sent.
        /// </summary>
        public byte[] SubOption
        {
            get { return m_SubOption; }
        }

        /// <summary>
        /// Returns a printable description of the command, the option code and any suboption data.
        /// </summary>
        /// <returns>A string value describing the received command.</returns>
        public override string ToString()
        {
            string output = "Command: " + this.Command.ToString() + " --- Option: " + this.OptionCode.ToString();
            if (SubOption != null)
            {
                output += " --- SubOption: ";
                // Suboption bytes are printed as space-separated decimal values.
                foreach (byte data in SubOption)
                    output += data.ToString() + " ";
            }
            return output;
        }
    }

    #endregion

    #region "OptionEventArgs"

    /// <summary>
    /// The OptionEventArgs class provides information for the ServerOptionChanged and ClientOptionChanged events.
    /// </summary>
    public class OptionEventArgs : EventArgs
    {
        private Option option;

        internal OptionEventArgs(Option option)
        {
            this.option = option;
        }

        /// <summary>
        /// Changed option provided in the Option property.
        /// </summary>
        public Option Option
        {
            get { return option; }
        }
    }
    #endregion
}
