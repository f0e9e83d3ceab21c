/*
 * Holds the UDP broadcast permission, multicast interface and multicast time-to-live in fields and
 * writes each one to the owning socket when one exists. Setters always update the field first, so
 * values set before Open are kept and ApplyOptions2 writes them onto the new socket. Getters for
 * the multicast options read the live socket when open, otherwise the cached field. Multicast
 * calls pick the IPv6 or IP option level from the socket's address family.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;

namespace Briderix.Sockets
{
	/// <summary>
	/// <para>
	/// Gets or sets a structure that contains the UDP listener options.
	/// </para>
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class UdpSocketOption : SocketOption
	{
		/// <summary>
		/// Defaults until changed: any interface, time-to-live 1, broadcast allowed.
		/// </summary>
		private IPAddress _multicatInterface = IPAddress.Any;
		private int _multicastTimeToLive = 1;
		private bool _allowBroadcast = true;

		internal UdpSocketOption(SocketBase socket)
			: base(socket) { }

		[Description("Gets or sets the ability to send broadcast messages on the socket.")]
		[DefaultValue(true)]
		[Category("Socket Options")]
		public bool AllowBroadcast
		{
			get { return _allowBroadcast; }
			set
			{
				_allowBroadcast = value;
				// Broadcast is written as an integer, -1 for true and 0 for false.
				if (OwningSocket.Socket != null)
					SetIntOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, _allowBroadcast ? -1 : 0);
			}
		}

		[Description("Gets or sets the host interface to use for sending multicast packets.")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IPAddress MulticastInterface
		{
			get
			{
				// Reads back 4 bytes from the socket and turns them into an address.
				if (OwningSocket.Socket != null)
					return new IPAddress(OwningSocket.Socket.GetSocketOption(
						(OwningSocket.Socket.AddressFamily == AddressFamily.InterNetworkV6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP),
						SocketOptionName.MulticastInterface, 4));

				return _multicatInterface;
			}
			set
			{
				_multicatInterface = value;
				// The bytes are taken before the socket check, so a null address fails here even
				// when no socket is open.
				var ip = value.GetAddressBytes();

				if (OwningSocket.Socket != null)
					SetBytesOption(
						(OwningSocket.Socket.AddressFamily == AddressFamily.InterNetworkV6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP),
						SocketOptionName.MulticastInterface, ip);
			}
		}

		[Description("Gets or sets the IP multicast time-to-live used when datagrams are sent to multicast addresses.")]
		[DefaultValue(1)]
		[Category("Socket Options")]
		public int MulticastTimeToLive
		{
			get
			{
				if (OwningSocket.Socket != null)
					return Convert.ToInt32(OwningSocket.Socket.GetSocketOption(
						(OwningSocket.Socket.AddressFamily == AddressFamily.InterNetworkV6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP),
						SocketOptionName.MulticastTimeToLive));

				return _multicastTimeToLive;
			}
			set
			{
				_multicastTimeToLive = value;
				if (OwningSocket.Socket != null)
					SetIntOption(
						(OwningSocket.Socket.AddressFamily == AddressFamily.InterNetworkV6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP),
						SocketOptionName.MulticastTimeToLive, _multicastTimeToLive);
			}
		}

		internal void ApplyOptions2()
		{
			// Each cached value is reassigned through its own setter, which now finds the socket
			// and writes it; the base ApplyOptions runs last.
			var ttl = _multicastTimeToLive;

			{
				MulticastTimeToLive = ttl;
			}

			{
				MulticastInterface = _multicatInterface;
				AllowBroadcast = _allowBroadcast;
			}

			this.ApplyOptions();
		}
	}
}
