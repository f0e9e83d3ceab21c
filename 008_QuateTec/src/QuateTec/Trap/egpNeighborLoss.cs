/*
 * Trap message with a write-only IpAddress property, egpNeighAddr.
 */
using QuateTec.SimpleType;

namespace QuateTec.Trap
{
	public class egpNeighborLoss : TrapMessage
	{
		public IpAddress egpNeighAddr { set { } }
	}
}
