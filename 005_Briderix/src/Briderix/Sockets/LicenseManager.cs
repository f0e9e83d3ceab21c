using Briderix.Sockets;

namespace Briderix.Sockets
{
	/// <summary>
	/// Internal class used by the Email, Ftp, Http, and Sockets libraries for
	/// license checking of server side controls.
	/// </summary>
	internal class LicenseManager
	{
		/// <summary>
		/// The body is empty, so this never throws for any object.
		/// </summary>
		internal static void Enforce(object obj)
		{
		}
	}
}
