/*
 * Trap message with a write-only integer ifIndex property, like linkDown.
 */
namespace QuateTec.Trap
{
	public class linkUp : TrapMessage
	{
		public int ifIndex { set { } }
	}
}
