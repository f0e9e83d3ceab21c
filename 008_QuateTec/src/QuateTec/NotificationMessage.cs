/*
 * Standard message built from an OID and a source string, with Oid and SysUpTime getters.
 */
namespace QuateTec
{
	public class NotificationMessage : StandardMessage
	{
		public NotificationMessage(string oid, string source) { }

		public string Oid { get { return null; } }
		public long SysUpTime { get { return 0; } }
	}
}
