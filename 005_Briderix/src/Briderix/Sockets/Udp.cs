using System;
using System.ComponentModel;
using System.Threading;

namespace Briderix.Sockets
{
    /// <summary>The Udp Component integrates worker thread operation and a concise UDP model</summary>
    [ToolboxItem(true)]
    [LicenseProvider(typeof(LicenseProvider))]
    [Description("The Udp Component integrates worker thread operation and a concise UDP model")]
    public class Udp : UdpBase
    {
        #region Fields
        private Container components;
        #endregion

        #region Constructors
        /// <summary>Initializes a new Udp, optionally with a specified container.</summary>
        public Udp() : this(null) { }

        /// <summary>Initializes a new Udp, optionally with a specified container.</summary>
        /// <param name="container">An IContainer indicating the container in which this component is to be created.</param>
        public Udp(IContainer container)
        {
            // Adding to a container ties this component's lifetime to it, so the container's
            // disposal also disposes this Udp.
            if (container != null)
                container.Add(this);
            InitializeComponent();
        }
        #endregion

        #region Methods
        /// <summary>Closes and disposes of the Udp component.</summary>
        /// <param name="disposing">A bool indicating whether or not this method was called from the Dispose method.</param>
        protected override void Dispose(bool disposing)
        {
            // Close runs only on an explicit Dispose; on the finalizer path other managed objects
            // may already be finalized.
            if (disposing)
                Close();
            // The base call runs after Close, so the socket is shut down before the base type
            // releases its own resources.
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }

        /// <summary>The Start method is obsolete for .NET 4.5, Task.Run should be used instead.</summary>
        /// <param name="worker">A WaitCallback to be called in a worker thread.</param>
        /// <param name="state">An object to pass to the WaitCallback.</param>
        [Obsolete("The Start method is obsolete for .NET 4.5, Task.Run should be used instead.")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Start(WaitCallback worker, object state)
        {
            // The state object is wrapped in a one-element array; OnInvocation reads it back as
            // Arguments[0], so the two must stay in step.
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
