/*
 * Inform request; a ResponseMessage constructor also accepts one.
 */
namespace QuateTec
{
	public class InformMessage : RequestMessage
	{
		public InformMessage() { }
	}
}
