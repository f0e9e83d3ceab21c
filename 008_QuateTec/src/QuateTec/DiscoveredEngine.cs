/*
 * Exposes a read-only integer Time, which this code returns as 0.
 */
namespace QuateTec
{
	public class DiscoveredEngine
	{
		public int Time { get { return 0; } }

		public DiscoveredEngine() { }
	}
}
