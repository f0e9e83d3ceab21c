/*
 * Connection lifecycle states; PtyBase hooks the text box only on Connected and unhooks it on
 * Closed.
 */
namespace Briderix.Telnet
{
    public enum ConnectionState {
		Closed = 0,
		Connected = 1,
		ConnectedAndSecure = 2
	}
}
