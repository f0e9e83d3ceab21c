/*
 * Defines the authenticationFailure notification as a NotificationMessage built from the fixed
 * OidConst and a description; it adds no variables of its own.
 */
namespace QuateTec.Notification
{
	/// <summary>
	/// Summary description for authenticationFailureTrap.
	/// </summary>
	public class authenticationFailure : NotificationMessage
	{
		public const string OidConst = "1.3.6.1.6.3.1.1.5.5";

		public authenticationFailure() : base(OidConst, "An authenticationFailure trap signifies that the SNMP entity has received a protocol message that is not properly authenticated. While all implementations of SNMP entities MAY be capable of generating this trap, the snmpEnableAuthenTraps object indicates whether this trap will be generated.") {}
	}
}
