/*
 * Event data for SnmpBase.Message, derived from UserStateEventArgs.
 */
namespace QuateTec
{
	public class MessageEventArgs : Briderix.Common.UserStateEventArgs
	{
		public MessageEventArgs() { }
	}
}
