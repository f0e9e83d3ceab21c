/*
 * Builds an SNMPv1 authenticationFailure trap for the given enterprise id, with specific code 0
 * and no variables.
 */
namespace QuateTec.Trap
{
	/// <summary>
	/// Summary description for authenticationFailureTrap.
	/// </summary>
	public class authenticationFailure : TrapMessage
	{
		public const int GenericTrapConst = (int) QuateTec.GenericTrap.AuthenticationFailure;
		public const int SpecificTrapConst = 0;

		public authenticationFailure(string enterpriseId) : base ((int) QuateTec.GenericTrap.AuthenticationFailure, 0, enterpriseId) {}
	}
}
