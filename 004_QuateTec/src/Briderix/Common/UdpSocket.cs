#region Using Directives

using System;
using System.Net;
using System.Net.Sockets;

#endregion

namespace Briderix.Common
{
    /// <summary>
    /// Extends base class adding ReceiveTimeout field.
    /// </summary>
    public class UdpSocket : Socket
    {
        /// <summary>
        /// Receive timeout in milliseconds.
        /// </summary>
        public int ReceiveTimeout;
        
        /// <summary>
        /// Similar to base class just creates DGRAM UDP socket.
        /// </summary>
        /// <param name="addressFamily">Address Family.</param>
        public UdpSocket(AddressFamily addressFamily)
            : base(addressFamily, SocketType.Dgram, ProtocolType.Udp)
        {
        }
        
        /// <summary>
        /// Receives the specified number of bytes into the data buffer 
        /// from a specific endpoint using the specified socket flags.
        /// </summary>
        /// <param name="buffer">The buffer to store data into.</param>
        /// <param name="remoteEP">The endpoint from which to retrieve data. </param>
        /// <returns>The number of bytes received. </returns>
        /// <exception cref="ArgumentNullException">
        /// buffer or remoteEP is null.
        /// </exception>
        /// <exception cref="SocketException">
        /// No data arrived within ReceiveTimeout, or an error occurred 
        /// when attempting to access the socket.
        /// </exception>
        /// <exception cref="ObjectDisposedException">
        /// The Socket has been closed.
        /// </exception>
        public new int ReceiveFrom(byte[] buffer, ref EndPoint remoteEP)
        {
            // Poll takes microseconds, so the milliseconds are multiplied by 1000. For example,
            // 2000 ms becomes 2,000,000 µs. A value of 0 or less skips the wait and blocks as the
            // base call does. A very large value overflows int.
            if (ReceiveTimeout > 0 && !this.Poll(ReceiveTimeout * 1000, SelectMode.SelectRead))
                throw new SocketException((int)SocketError.TimedOut);
            // Hidden with new, not overridden, so only calls made through a UdpSocket reference
            // get the timeout.
            return base.ReceiveFrom(buffer, ref remoteEP);
        }
    }//class
}
