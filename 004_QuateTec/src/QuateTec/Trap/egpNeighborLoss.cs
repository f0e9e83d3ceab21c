/*
 * Builds an SNMPv1 egpNeighborLoss trap that carries one variable, created with an Empty value;
 * egpNeighAddr reads and writes that variable's value.
 */
using QuateTec.SimpleType;

namespace QuateTec.Trap
{
	/// <summary>
	/// Summary description for egpNeighborLossTrap.
	/// </summary>
	public class egpNeighborLoss : TrapMessage
	{
		public const int GenericTrapConst = (int) QuateTec.GenericTrap.EgpNeighborLoss;
		public const int SpecificTrapConst = (int) 0;

		public egpNeighborLoss(string enterpriseId) : base ((int) QuateTec.GenericTrap.EgpNeighborLoss, 0, enterpriseId) 
		{
			this.Variables.Add(new Variable("1.3.6.1.2.1.8.5.1.2.0", new QuateTec.SimpleType.Empty()));
		}
		
		public IpAddress egpNeighAddr
		{
			get
			{
				// Returns null while the value is anything but an IpAddress, the initial Empty
				// included.
				return (this.Variables[0].Value as IpAddress);
			}
			set
			{
				this.Variables[0].Value = value;
			}
		}
	}
}
