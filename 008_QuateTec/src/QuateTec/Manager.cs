/*
 * SNMP manager component on SnmpBase, marked desktop-compatible and constructible with or without
 * a container. It adds a Table event which, by its description, Marshal(string, Variable[,],
 * object) raises with a two-dimensional array of variables. One Start overload takes a
 * SlaveThreadStart, a delegate that receives a ManagerSlave, and the other takes a
 * ManagerMessageReceived callback, and both take a state object.
 */
using System.ComponentModel;
using QuateTec.SimpleType;
using Microsoft.CompactFramework.Design;
using Briderix.Common;

namespace QuateTec
{
	[Microsoft.CompactFramework.Design.DesktopCompatibleAttribute(true)]
	public class Manager : SnmpBase
	{
		public Manager(System.ComponentModel.IContainer container) { }
		public Manager() { }

		[CategoryAttribute("Marshaling Data"), DescriptionAttribute("Raised when Marshal(string, Variable[,], object) is called to marshal table information to the UI thread.")]
		protected virtual void OnTable(TableEventArgs e) { }

		[CategoryAttribute("Marshaling Data"), DescriptionAttribute("Raised when Marshal(string, Variable[,], object) is called to marshal table information to the UI thread.")]
		public event TableEventHandler Table
		{
			// Both accessors have empty bodies, so handlers are not stored.
			add { }
			remove { }
		}

		public void Start(SlaveThreadStart slave, object state) { }
		public void Start(ManagerMessageReceived callback, object state) { }

		public void Marshal(string id, Variable[,] table, object state) { }
	}
}
