/*
 * Handler signature for the SnmpBase.Message event.
 */
namespace QuateTec
{
	public delegate void MessageEventHandler(object sender, MessageEventArgs e);
}
