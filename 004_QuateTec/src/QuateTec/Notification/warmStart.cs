/*
 * Defines the warmStart notification: a NotificationMessage built from the fixed OidConst and a
 * description, with no variables.
 */
namespace QuateTec.Notification
{
	/// <summary>
	/// Summary description for warmStartTrap.
	/// </summary>
	public class warmStart : NotificationMessage
	{
		public const string OidConst = "1.3.6.1.6.3.1.1.5.2";

		public warmStart() : base(OidConst, "A warmStart trap signifies that the SNMP entity, supporting a notification originator application, is reinitializing itself such that its configuration is unaltered.") {}
	}
}
