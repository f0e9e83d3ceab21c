using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Permissions;

namespace Briderix.Sockets
{
    /// <summary>
    /// Contains properties that are used to bind a Socket to an IPEndPoint,
    /// and to boost socket performance via buffer sizing, protocol specific
    /// options, and send and receive timeout values.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class SocketOption
    {
        /// <summary>
        /// These fields keep the values until a socket exists; each property setter also pushes its
        /// value to a live socket.
        /// </summary>
        private int m_ReceiveBufferSize = 32768;
        private int m_SendBufferSize = 8192;
        private int m_SendTimeout;
        private bool m_ReuseAddress = false;
        private bool m_ExclusiveAddressUse = false;

        [NonSerialized]
        internal SocketBase OwningSocket;

        /// <summary>
        /// Defaults to any address on port 0 with a range of 0, so the system picks the port.
        /// </summary>
        internal System.Net.IPEndPoint LocalEndPoint = new IPEndPoint();
        internal int m_ReceiveTimeout = 0;

        internal SocketOption(SocketBase sb)
        {
            this.OwningSocket = sb;
        }


        [SecuritySafeCritical]
        internal void ApplyOptions()
        {
            // Each value is written back through its property so that the stored setting now
            // reaches the newly created socket.
            int receiveBufferSize = m_ReceiveBufferSize;
            ReceiveBufferSize = receiveBufferSize;

            int sendTimeout = m_SendTimeout;
            SendTimeout = sendTimeout;

            int sendBufferSize = m_SendBufferSize;
            SendBufferSize = sendBufferSize;

            // Exclusive use is applied before reuse, as both govern how the address may be shared
            // at bind time.
            ExclusiveAddressUse = m_ExclusiveAddressUse;
            ReuseAddress = m_ReuseAddress;

            ReceiveTimeout = m_ReceiveTimeout;

            try
            {
                // Socket permission is asserted before binding; if the assert fails, binding still
                // goes ahead without it.
                new SocketPermission(PermissionState.Unrestricted).Assert();

            }
            catch
            {
            }

            // LocalEndPoint is declared as this library's IPEndPoint, so this branch is always
            // taken and binding tries each port from Port to Port plus Range.
            if (LocalEndPoint is IPEndPoint)
            {
                ((IPEndPoint)LocalEndPoint).BindWithinRange(OwningSocket.Socket);

            }
            else
            {
                OwningSocket.Socket.Bind(new IPEndPoint(LocalEndPoint.Address, LocalEndPoint.Port));
            }

        }

        internal void SetIntOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
        {
            OwningSocket.Socket.SetSocketOption(optionLevel, optionName, optionValue);
        }

        internal void SetBoolOption(SocketOptionLevel optionLevel, SocketOptionName optionName, bool optionValue)
        {
            OwningSocket.Socket.SetSocketOption(optionLevel, optionName, optionValue);
        }

        internal void SetBytesOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue)
        {
            OwningSocket.Socket.SetSocketOption(optionLevel, optionName, optionValue);
        }

        /// <summary>
        /// Property for the internal Socket socket option ExclusiveAddressUse. When set to true, 
        /// forbids multiple socket bindings to the same address.
        /// </summary>
        [Description("When set to true, forbids multiple socket bindings to the same address.")]
        [DefaultValue(false)]
        public bool ExclusiveAddressUse
        {
            get
            {
                // With a live socket the getter reports its actual value, which may differ from
                // the stored setting.
                if (OwningSocket.Socket != null)
                {
                    return OwningSocket.Socket.ExclusiveAddressUse;
                }
                return m_ExclusiveAddressUse;
            }
            set
            {
                m_ExclusiveAddressUse = value;
                if (OwningSocket.Socket != null)
                {
                    OwningSocket.Socket.ExclusiveAddressUse = value;
                }
            }
        }

        /// <summary>
        /// Property for the internal Socket socket option ReceiveBuffer. The ReceiveBuffer 
        /// buffer determines the size of the system receive buffer.
        /// </summary>
        [Description("Gets or sets the size of the system receive buffer.")]
        [DefaultValue(32768)]
        public int ReceiveBufferSize
        {
            get
            {
                if (OwningSocket.Socket != null)
                {
                    // The value read back is what the system granted, which can differ from what
                    // was requested.
                    return (int)OwningSocket.Socket.GetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveBuffer);
                }

                return m_ReceiveBufferSize;
            }
            set
            {
                m_ReceiveBufferSize = value;
                if (OwningSocket.Socket != null)
                {
                    SetIntOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveBuffer, m_ReceiveBufferSize);
                }
            }
        }

        /// <summary>
        /// Property for the internal Socket socket option ReceiveTimeout. The ReceiveTimeout 
        /// buffer determines the number of milliseconds before a time-out occurs when a receive operation is blocking.
        /// </summary>
        [Description("Gets or sets the number of milliseconds that a socket Receive method will block before throwing a SocketException.")]
        [DefaultValue(0)]
        public virtual int ReceiveTimeout
        {
            get
            {
                if (OwningSocket.Socket != null)
                {
                    // Timeouts are in milliseconds; 0 means a receive waits without limit.
                    return (int)OwningSocket.Socket.GetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveTimeout);
                }

                return m_ReceiveTimeout;
            }
            set
            {
                m_ReceiveTimeout = value;
                if (OwningSocket.Socket != null)
                {
                    SetIntOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveTimeout, m_ReceiveTimeout);
                }
            }
        }

        /// <summary>
        /// Property for the internal Socket socket option ReuseAddress. When set to true, 
        /// allows multiple socket bindings to the same address.
        /// </summary>
        [Description("When set to true, allows multiple socket bindings to the same address.")]
        [DefaultValue(false)]
        public bool ReuseAddress
        {
            get
            {
                if (OwningSocket.Socket != null)
                {
                    // The option is read as an integer, and any nonzero value counts as enabled.
                    return (int)OwningSocket.Socket.GetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress) != 0;
                }

                return m_ReuseAddress;
            }
            set
            {
                m_ReuseAddress = value;
                if (OwningSocket.Socket != null)
                {
                    SetBoolOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, m_ReuseAddress);
                }
            }
        }

        /// <summary>
        /// Property for the internal Socket socket option SendBuffer. The SendBuffer 
        /// determines the size of the system send buffer.
        /// </summary>
        [Description("Gets or sets the size of the system send buffer.")]
        [DefaultValue(8192)]
        public int SendBufferSize
        {
            get
            {
                if (OwningSocket.Socket != null)
                {
                    return (int)OwningSocket.Socket.GetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendBuffer);
                }

                return m_SendBufferSize;
            }
            set
            {
                m_SendBufferSize = value;
                if (OwningSocket.Socket != null)
                {
                    SetIntOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendBuffer, m_SendBufferSize);
                }
            }
        }

        /// <summary>
        /// Property for the internal Socket socket option SendTimeout. The SendTimeout 
        /// buffer determines the number of milliseconds before a time-out occurs when a send operation is blocking.
        /// </summary>
        [Description("Gets or sets the number of milliseconds that a socket Send method will block before throwing a SocketException.")]
        [DefaultValue(0)]
        public int SendTimeout
        {
            get
            {
                if (OwningSocket.Socket != null)
                {
                    // Like the receive timeout, 0 means a send waits without limit.
                    return (int)OwningSocket.Socket.GetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendTimeout);
                }

                return m_SendTimeout;
            }
            set
            {
                m_SendTimeout = value;
                if (OwningSocket.Socket != null)
                {
                    SetIntOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendTimeout, m_SendTimeout);
                }
            }
        }
    }
}
