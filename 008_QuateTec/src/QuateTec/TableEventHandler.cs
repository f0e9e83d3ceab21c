/*
 * Handler signature for the Manager.Table event.
 */
namespace QuateTec
{
	public delegate void TableEventHandler(object sender, TableEventArgs e);
}
