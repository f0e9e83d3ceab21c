/*
 * Two-valued flag that tells incoming data apart from outgoing data.
 */
namespace Briderix.Telnet
{

    public enum DataDirection {
		In = 0,
		Out = 1
	}
}
