/*
 * Proxy kinds a connection may use: none, HTTP, SOCKS4 or SOCKS5.
 */
namespace Briderix.Telnet
{
    public enum ProxyType {
		None = 0,
		Http = 1,
		Socks4 = 2, 
		Socks5 = 3
	}
}
