/*
 * Declares the event handler delegates for message and table events.
 */
namespace QuateTec
{
	public delegate void MessageEventHandler(object sender, MessageEventArgs e);

	public delegate void TableEventHandler(object sender, TableEventArgs e);
}
