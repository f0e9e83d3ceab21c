using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;

#if NET3
using System.Net.Security;
#else
using System.Security;
using System.Security.Cryptography;
#endif

namespace Briderix.Sockets
{
	/// <summary>
	/// <para>
	/// Gets or sets a structure that contains the TCP listener options.
	/// </para>
	/// </summary>
	[Serializable]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class TcpSocketOption : SocketOption
	{
		private int m_KeepAliveTime = 7200000;
		private int m_KeepAliveInterval = 1000;
		private bool m_NoDelay = false;
		private bool m_OutOfBandInline = false;

		internal TcpSocketOption(SocketBase socket)
			: base(socket) { }

		[Description("The connection idle time in milliseconds before TCP will begin sending keepalives.")]
		[DefaultValue(7200000)]
		public int KeepAliveTime
		{
			get { return m_KeepAliveTime; }
			set
			{
				m_KeepAliveTime = value;
				if (OwningSocket.Socket != null)
					SetKeepAliveValues(OwningSocket.Socket);
			}
		}

		[Description("The time in milliseconds between retransmission of keepalives once the KeepAliveTime has expired.")]
		[DefaultValue(1000)]
		public int KeepAliveInterval
		{
			get { return m_KeepAliveInterval; }
			set
			{
				m_KeepAliveInterval = value;
				if (OwningSocket.Socket != null)
					SetKeepAliveValues(OwningSocket.Socket);
			}
		}

		[SecuritySafeCritical]
		private void SetKeepAliveValues(Socket socket)
		{
			byte[] argument = new byte[4 + 4 + 4];
			uint[] options = { 0, 0, 0 };
			options[0] = Convert.ToUInt32(m_KeepAliveTime != 0);
			options[1] = (uint)m_KeepAliveTime;
			options[2] = (uint)m_KeepAliveInterval;
			for (int i = 0; i < options.Length; i++)
			{
				argument[i * 4 + 3] = (byte)((options[i] >> 24) & 0xff);
				argument[i * 4 + 2] = (byte)((options[i] >> 16) & 0xff);
				argument[i * 4 + 1] = (byte)((options[i] >> 8) & 0xff);
				argument[i * 4] = (byte)((options[i] >> 0) & 0xff);
			}
			byte[] result = BitConverter.GetBytes(0);
			try
			{
				socket.IOControl(IOControlCode.KeepAliveValues, argument, result);
			}
			catch (NotImplementedException)
			{ }
			catch (PlatformNotSupportedException)
			{ }
		}

		internal void ReapplyOptions()
		{
			Exception exception = null;
			try { KeepAliveTime = m_KeepAliveTime; }
			catch (Exception e) { exception = e; }

			var noDelay = m_NoDelay;
			NoDelay = noDelay;
			OutOfBandInline = m_OutOfBandInline;
			ApplyOptions();

			if (exception != null)
				throw exception;
		}

		[Description("Gets or sets a value the disables the use of Nagle's algorithm so that data is sent immediately.")]
		[DefaultValue(false)]
		public bool NoDelay
		{
			get
			{
				if (OwningSocket.Socket != null)
					return Convert.ToBoolean(OwningSocket.Socket.GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug));

				return m_NoDelay;
			}
			set
			{
				m_NoDelay = value;
				if (OwningSocket.Socket != null)
					SetBoolOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, value);
			}
		}

		[Description("Gets or sets a value that indicates whether out-of-band (urgent) data will be read as normal in-line data.")]
		[DefaultValue(false)]
		public bool OutOfBandInline
		{
			get
			{
				if (OwningSocket.Socket != null)
					return Convert.ToBoolean(OwningSocket.Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline));

				return m_OutOfBandInline;
			}
			set
			{
				m_OutOfBandInline = value;
				if (OwningSocket.Socket != null)
					SetBoolOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline, value);
			}
		}

		[Description("Gets or sets the number of milliseconds that a socket Receive method will block before throwing a SocketException.")]
		[DefaultValue(0)]
		public override int ReceiveTimeout
		{
			get
			{
				return m_ReceiveTimeout;
			}
			set
			{
				m_ReceiveTimeout = value;

				if ((OwningSocket as TcpBase).NetworkStream != null)
					(OwningSocket as TcpBase).NetworkStream.ReadTimeout = (m_ReceiveTimeout <= 0 ? -1 : m_ReceiveTimeout);
			}
		}
	}
}
