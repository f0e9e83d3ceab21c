/*
 * Abstract base of the Get, GetNext, GetBulk, Set and Inform requests shown.
 */
namespace QuateTec
{
	public abstract class RequestMessage : StandardMessage
	{
		public RequestMessage() { }
	}
}
