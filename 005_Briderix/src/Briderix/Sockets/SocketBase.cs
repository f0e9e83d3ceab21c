using System.Net.Sockets;

namespace Briderix.Sockets
{
    /// <summary>
    /// Base class that holds a socket.
    /// </summary>
    public class SocketBase : ComponentBase
    {
        private Socket socket;
        private bool disposed;

        internal SocketBase()
        {
        }

        #region Properties

        /// <summary>
        /// Property containing the Socket object in use.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public Socket Socket
        {
            get
            {
                return socket;
            }
            internal set
            {
                socket = value;
            }
        }
        #endregion

        #region Dispose Pattern

        /// <summary>
        /// Dispose the resources consumed by this object and by its internal socket.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Repeated calls are ignored, so the socket is closed and the base disposed at most
            // once.
            if (disposed)
            {
                return;
            }

            // The socket is closed only on an explicit dispose, not from a finalizer.
            if (disposing)
            {
                if (Socket != null)
                {
                    Socket.Close();
                }
            }

            base.Dispose(disposing);

            disposed = true;
        }

        #endregion
    }
}
