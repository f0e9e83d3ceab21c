/*
 * GetNext request type with only a parameterless constructor.
 */
namespace QuateTec
{
	public class GetNextMessage : RequestMessage
	{
		public GetNextMessage() { }
	}
}
