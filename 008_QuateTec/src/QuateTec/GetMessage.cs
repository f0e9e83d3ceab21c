/*
 * Get request type with only a parameterless constructor.
 */
namespace QuateTec
{
	public class GetMessage : RequestMessage
	{
		public GetMessage() { }
	}
}
