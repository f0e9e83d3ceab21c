/*
 * Event data for Manager.Table, derived from UserStateEventArgs.
 */
namespace QuateTec
{
	public class TableEventArgs : Briderix.Common.UserStateEventArgs
	{
		public TableEventArgs() { }
	}
}
