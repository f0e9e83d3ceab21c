/*
 * Builds an SNMPv1 warmStart trap for the given enterprise id, with specific code 0 and no
 * variables.
 */
namespace QuateTec.Trap
{
	/// <summary>
	/// Summary description for warmStartTrap.
	/// </summary>
	public class warmStart : TrapMessage
	{
		public const int GenericTrapConst = (int) QuateTec.GenericTrap.WarmStart;
		public const int SpecificTrapConst = 0;

		public warmStart(string enterpriseId) : base ((int) QuateTec.GenericTrap.WarmStart, 0, enterpriseId) {}
	}
}
