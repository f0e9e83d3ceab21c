/*
 * Telnet option negotiation states; TelnetStream moves requested options to Waiting, then to On or
 * Off.
 */
namespace Briderix.Telnet
{
    public enum OptionState {
		Off = 0,
		RequestOff = 1,
		RequestOn = 2,
		Waiting = 3,
		Allow = 4,
		On = 5
	}
}
