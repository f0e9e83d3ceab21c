/*
 * Telnet command byte values from 240 to 255; Iac (255) introduces each command sequence on the
 * wire.
 */
namespace Briderix.Telnet
{
    public enum Command {
		SE = 240,
		Nop = 241,
		DM = 242,
		Brk = 243,
		IP = 244,
		AO = 245,
		Ayt = 246,
		EC = 247,
		EL = 248,
		GA = 249,
		SB = 250,
		Will = 251,
		Wont = 252,
		Do = 253,
		Dont = 254,
		Iac = 255
	}
}
