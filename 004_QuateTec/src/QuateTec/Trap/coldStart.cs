/*
 * Builds an SNMPv1 coldStart trap for the given enterprise id, with specific code 0 and no
 * variables.
 */
namespace QuateTec.Trap
{
	/// <summary>
	/// Summary description for coldStartTrap.
	/// </summary>
	public class coldStart : TrapMessage
	{
		public const int GenericTrapConst = (int) QuateTec.GenericTrap.ColdStart;
		public const int SpecificTrapConst = 0;

		public coldStart(string enterpriseId) : base ((int) QuateTec.GenericTrap.ColdStart, 0, enterpriseId) {}
	}
}
