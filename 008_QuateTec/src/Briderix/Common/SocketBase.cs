using System.Net.Sockets;
using System.ComponentModel;

namespace Briderix.Common
{
	/// <summary>
	/// Provides functionality required by many protocols.
	/// </summary>
	public class SocketBase : ComponentBase
	{
		/// <summary>
		/// Gets the underlying <see cref="Socket"/>.
		/// </summary>
		/// <value>A <see cref="Socket"/>.</value>
		[Browsable(false)]
		public Socket Socket { get { return null; } }
	}
}
