/*
 * Trap built from generic trap, specific trap and enterprise OID, in the SNMP version 1 trap form.
 * The protected constructor lets subclasses such as linkUp start without those values.
 */
namespace QuateTec
{
	public class TrapMessage : MessageBase
	{
		public TrapMessage(int genericTrap, int specificTrap, string enterprise) { }
		protected TrapMessage() { }

		public string AgentAddress { set { } }
		public string Enterprise { get { return null; } }
		public int GenericTrap { get { return 0; } }
		public int SpecificTrap { get { return 0; } }
		public long SysUpTime { get { return 0; } }
		public override VariableCollection Variables { set { } }
	}
}
