/*
 * Constructed from a byte buffer, an offset into it and a byte count.
 */
namespace Briderix.Common
{
	public class Segment
	{
		public Segment(byte[] buffer, int offset, int count) { }
	}
}
