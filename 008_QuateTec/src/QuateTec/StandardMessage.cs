/*
 * Abstract message base that adds a write-only integer Id to MessageBase.
 */
namespace QuateTec
{
	public abstract class StandardMessage : MessageBase
	{
		public int Id { set { } }
	}
}
