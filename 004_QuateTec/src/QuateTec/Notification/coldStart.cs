/*
 * Defines the coldStart notification: a NotificationMessage built from the fixed OidConst and a
 * description, with no variables.
 */
namespace QuateTec.Notification
{
	/// <summary>
	/// Summary description for coldStartTrap.
	/// </summary>
	public class coldStart : NotificationMessage
	{
		public const string OidConst = "1.3.6.1.6.3.1.1.5.1";

		public coldStart() : base(OidConst, "A coldStart trap signifies that the SNMP entity, supporting a notification originator application, is reinitializing itself and that its configuration may have been altered.") {}
	}
}
