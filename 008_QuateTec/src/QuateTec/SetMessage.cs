/*
 * Set request type with only a parameterless constructor.
 */
namespace QuateTec
{
	public class SetMessage : RequestMessage
	{
		public SetMessage() { }
	}
}
