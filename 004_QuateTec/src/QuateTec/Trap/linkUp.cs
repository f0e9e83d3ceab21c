/*
 * Builds an SNMPv1 linkUp trap with one variable, created with an Empty value; ifIndex stores the
 * interface index there as an Integer.
 */
namespace QuateTec.Trap
{
	/// <summary>
	/// Summary description for linkUpTrap.
	/// </summary>
	public class linkUp : TrapMessage
	{
		public const int GenericTrapConst = (int) QuateTec.GenericTrap.LinkUp;
		public const int SpecificTrapConst = 0;

		public linkUp(string enterpriseId) : base ((int) QuateTec.GenericTrap.LinkUp, 0, enterpriseId)
		{
			this.Variables.Add(new Variable("1.3.6.1.2.1.2.2.1.1.0", new QuateTec.SimpleType.Empty()));
		}

		public int ifIndex
		{
			get
			{
				// Expects an Integer here; until ifIndex is set, the value is still Empty.
				return (this.Variables[0].Value as QuateTec.SimpleType.Integer).Value;
			}
			set
			{
				this.Variables[0].Value = new QuateTec.SimpleType.Integer(value);
			}
		}
	}
}
