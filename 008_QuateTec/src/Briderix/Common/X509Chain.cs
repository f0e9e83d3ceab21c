using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Policy;

namespace Briderix.Common
{
	/// <summary>
	/// This X509Chain is declared in Briderix.Common and is separate from the framework type of the
	/// same name.
	/// </summary>
	public class X509Chain
	{
		public X509Chain() { }
	}
}
