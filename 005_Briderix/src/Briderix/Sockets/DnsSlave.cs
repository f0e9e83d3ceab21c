using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Briderix.Sockets
{
	/// <summary>
	/// Handed to a DnsThreadStart worker by Dns.Start: resolves host names, addresses and email
	/// addresses by asking the servers in Dns.Servers over UDP from the local endpoint given.
	/// </summary>
	public class DnsSlave
	{
		private const ushort TypeA = 1, TypePtr = 12, TypeMx = 15, TypeAaaa = 28;

		private readonly Dns dns;
		private readonly IPEndPoint localEndPoint;

		/// <summary>Milliseconds to wait for each server's answer.</summary>
		public int Timeout = 5000;

		internal DnsSlave(Dns dns, IPEndPoint localEndPoint)
		{
			this.dns = dns;
			this.localEndPoint = localEndPoint ?? new IPEndPoint();
		}

		/// <summary>Returns the addresses of a host name, of the local endpoint's address family.</summary>
		public IPAddress[] GetHostAddresses(string hostName)
		{
			ushort type = localEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ? TypeAaaa : TypeA;
			return Query(hostName, type, (message, at, length) =>
			{
				byte[] data = new byte[length];
				Array.Copy(message, at, data, 0, length);
				return new IPAddress(data);
			}).ToArray();
		}

		/// <summary>Returns the host name that an address maps back to.</summary>
		public string GetHostName(IPAddress address)
		{
			byte[] bytes = address.GetAddressBytes();
			StringBuilder name = new StringBuilder();
			for (int i = bytes.Length - 1; i >= 0; i--)
			{
				if (address.AddressFamily == AddressFamily.InterNetwork)
					name.Append(bytes[i]).Append('.');
				else
					name.Append((bytes[i] & 0xF).ToString("x")).Append('.').Append((bytes[i] >> 4).ToString("x")).Append('.');
			}
			name.Append(address.AddressFamily == AddressFamily.InterNetwork ? "in-addr.arpa" : "ip6.arpa");
			foreach (string hostName in Query(name.ToString(), TypePtr, (message, at, length) => ReadName(message, ref at)))
				return hostName;
			return null;
		}

		/// <summary>Returns the mail exchangers of an email address's domain, most preferred first.</summary>
		public string[] GetMailExchangers(string emailAddress)
		{
			string domain = emailAddress.Substring(emailAddress.LastIndexOf('@') + 1).Trim(' ', '>');
			List<KeyValuePair<int, string>> exchangers = Query(domain, TypeMx, (message, at, length) =>
			{
				int preference = (message[at] << 8) | message[at + 1];
				at += 2;
				return new KeyValuePair<int, string>(preference, ReadName(message, ref at));
			});
			return exchangers.OrderBy(exchanger => exchanger.Key).Select(exchanger => exchanger.Value).ToArray();
		}

		/// <summary>
		/// Asks each server in turn until one answers; returns what read makes of the data (message,
		/// offset, length) of each answer of the type asked for.
		/// </summary>
		private List<T> Query<T>(string name, ushort type, Func<byte[], int, int, T> read)
		{
			byte[] request = BuildQuery(name, type, out ushort id);
			Exception last = null;
			foreach (IPEndPoint server in dns.Servers)
			{
				using (Socket socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
				{
					try
					{
						new IPEndPoint(server.AddressFamily == localEndPoint.AddressFamily ? localEndPoint.Address :
							(server.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any),
							localEndPoint.Port, localEndPoint.Range).BindWithinRange(socket);
						socket.ReceiveTimeout = Timeout;
						socket.SendTo(request, server);
						byte[] response = new byte[4096];
						int count;
						do
							count = socket.Receive(response);
						while (count < 12 || response[0] != (id >> 8) || response[1] != (id & 0xFF));
						return ParseAnswers(response, name, type, read);
					}
					catch (SocketException e)
					{
						last = e;
					}
				}
			}
			throw new ProtocolException(string.Format(strings.DnsExceptionText, name, last == null ? "no server" : last.Message), last);
		}

		private static byte[] BuildQuery(string name, ushort type, out ushort id)
		{
			id = (ushort)new Random().Next(ushort.MaxValue);
			List<byte> query = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
			foreach (string label in name.TrimEnd('.').Split('.'))
			{
				query.Add((byte)label.Length);
				query.AddRange(Encoding.ASCII.GetBytes(label));
			}
			query.AddRange(new byte[] { 0, (byte)(type >> 8), (byte)type, 0, 1 });
			return query.ToArray();
		}

		private static List<T> ParseAnswers<T>(byte[] response, string name, ushort type, Func<byte[], int, int, T> read)
		{
			int rcode = response[3] & 0x0F;
			if (rcode != 0)
				throw new ProtocolException(string.Format(strings.DnsExceptionText, name, rcode == 3 ? "name does not exist" : "error " + rcode));
			int answers = (response[6] << 8) | response[7];
			int offset = 12;
			ReadName(response, ref offset);
			offset += 4;
			List<T> result = new List<T>();
			for (int i = 0; i < answers; i++)
			{
				ReadName(response, ref offset);
				int answerType = (response[offset] << 8) | response[offset + 1];
				int length = (response[offset + 8] << 8) | response[offset + 9];
				offset += 10;
				if (answerType == type)
					result.Add(read(response, offset, length));
				offset += length;
			}
			return result;
		}

		/// <summary>Reads a name at offset, following compression pointers, and moves offset past it.</summary>
		private static string ReadName(byte[] message, ref int offset)
		{
			StringBuilder name = new StringBuilder();
			int at = offset;
			bool jumped = false;
			while (message[at] != 0)
			{
				if ((message[at] & 0xC0) == 0xC0)
				{
					if (!jumped)
						offset = at + 2;
					jumped = true;
					at = ((message[at] & 0x3F) << 8) | message[at + 1];
					continue;
				}
				if (name.Length > 0)
					name.Append('.');
				name.Append(Encoding.ASCII.GetString(message, at + 1, message[at]));
				at += message[at] + 1;
			}
			if (!jumped)
				offset = at + 1;
			return name.ToString();
		}
	}
}
