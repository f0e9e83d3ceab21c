namespace Briderix.Sockets
{
	/// <summary>
	/// Declaration order sets the values: None 0, Socks5 1, Socks4 2, Http 3.
	/// </summary>
	public enum ProxyType
	{
		/// <summary>
		/// No proxy
		/// </summary>
		None,

		/// <summary>
		/// SOCKS version 5 proxy
		/// </summary>
		Socks5,
		
		/// <summary>
		/// SOCKS version 4 proxy
		/// </summary>
		Socks4,

		/// <summary>
		/// HTTP proxy
		/// </summary>
		Http
	}
}
