/*
 * Trap message with a write-only integer ifIndex property.
 */
namespace QuateTec.Trap
{
	public class linkDown : TrapMessage
	{
		public int ifIndex { set { } }
	}
}
