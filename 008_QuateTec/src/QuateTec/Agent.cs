/*
 * SNMP agent component on SnmpBase, marked desktop-compatible for the Compact Framework designer
 * and constructible with or without a container. Start takes an AgentMessageReceived callback and
 * a state object.
 */
using System.ComponentModel;
using System.Net.Sockets;
using Briderix.Common;
using QuateTec.SimpleType;
using QuateTec.Trap;

namespace QuateTec
{
	[Microsoft.CompactFramework.Design.DesktopCompatibleAttribute(true)]
	public class Agent : SnmpBase
	{
		public Agent(System.ComponentModel.IContainer container) { }
		public Agent() { }

		public void Start(AgentMessageReceived callback, object state) { }
	}
}
