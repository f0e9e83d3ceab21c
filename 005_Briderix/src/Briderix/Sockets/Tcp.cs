using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading;

namespace Briderix.Sockets
{
    /// <summary>The Tcp Component provides comprehensive SSL security.</summary>
    [ToolboxItem(true)]
    [LicenseProvider(typeof(LicenseProvider))]
    [Description("The Tcp Component provides comprehensive SSL security.")]
    public class Tcp : PtyBase
    {
        #region Constructors
        /// <summary>Initializes a new Tcp, optionally with a specified container.</summary>
        public Tcp() : this((IContainer)null) { }

        /// <summary>Initializes a new Tcp, with a specified container.</summary>
        /// <param name="container">An IContainer indicating the container in which this component is to be created.</param>
        public Tcp(IContainer container)
        {
            // Adding to a container ties this component's lifetime to it, so the container's
            // disposal also disposes this Tcp.
            if (container != null)
                container.Add(this);
        }

        /// <summary>Initializes a new Tcp, with a specified raw socket.</summary>
        /// <param name="acceptedSocket">A Socket to wrap with a Briderix.Sockets.Tcp.</param>
        public Tcp(Socket acceptedSocket)
        {
            // The socket must be assigned before SetupConnection runs, so the connection setup
            // works on the already accepted socket.
            Socket = acceptedSocket;
            SetupConnection(null);
        }
        #endregion

        #region Methods
        /// <summary>The Start method is obsolete for .NET 4.5, Task.Run should be used instead.</summary>
        /// <param name="worker">A WaitCallback to be called in a worker thread.</param>
        /// <param name="state">An object to pass to the WaitCallback.</param>
        [Obsolete("The Start method is obsolete for .NET 4.5, Task.Run should be used instead.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Start(WaitCallback worker, object state)
        {
            // The state object is wrapped in a one-element array; OnInvocation reads it back as
            // Arguments[0], so both sides must keep that layout.
            ThreadPool.QueueUserWorkItem(ExecuteInvocation, new PendingInvocation(worker, new object[] { state }));
        }

        /// <summary>Runs the worker of a pending invocation.</summary>
        /// <param name="x">The pending invocation holding the worker and its state.</param>
        internal override void OnInvocation(PendingInvocation x)
        {
            ((WaitCallback)x.Target).Invoke(x.Arguments[0]);
        }
        #endregion
    }
}
