/*
 * Builds an SNMPv1 linkDown trap with one variable, created with an Empty value; ifIndex stores
 * the interface index there as an Integer.
 */
namespace QuateTec.Trap
{
	/// <summary>
	/// Summary description for linkDownTrap.
	/// </summary>
	public class linkDown : TrapMessage
	{
		public const int GenericTrapConst = (int) QuateTec.GenericTrap.LinkDown;
		public const int SpecificTrapConst = 0;

		public linkDown(string enterpriseId) : base ((int) QuateTec.GenericTrap.LinkDown, 0, enterpriseId) 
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
