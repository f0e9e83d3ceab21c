/*
 * Builds an SNMPv1 enterprise-specific trap whose specific code and enterprise id the caller
 * supplies.
 */
namespace QuateTec.Trap
{
	/// <summary>
	/// Summary description for SpecificTrap.
	/// </summary>
	public class SpecificTrap : TrapMessage
	{
		public const int GenericTrapConst = (int) QuateTec.GenericTrap.EnterpriseSpecific;

		public SpecificTrap(int specificTrap, string enterpriseId) : base ((int) QuateTec.GenericTrap.EnterpriseSpecific, specificTrap, enterpriseId) {}
	}
}
