/*
 * Socket-backed base of Agent and Manager that adds Close and a Message event. By its description,
 * Marshal(MessageBase[], object) raises that event, and OnMessage can be overridden.
 */
using System.ComponentModel;
using System.Net.Sockets;

namespace QuateTec
{
	public class SnmpBase : Briderix.Common.SocketBase
	{
		[CategoryAttribute("Marshaling Data"), DescriptionAttribute("Raised when Marshal(MessageBase[], object) is called.")]
		protected virtual void OnMessage(MessageEventArgs e) { }

		[CategoryAttribute("Marshaling Data"), DescriptionAttribute("Raised when Marshal(MessageBase[], object) is called.")]
		public event MessageEventHandler Message
		{
			// Both accessors are empty, so no handler is kept.
			add { }
			remove { }
		}

		public void Close() { }
		public void Marshal(MessageBase[] messages, object state) { }
	}
}
