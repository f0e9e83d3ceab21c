/*
 * Validation callback whose chain parameter binds by namespace lookup to
 * Briderix.Common.X509Chain, not to the framework type.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Common
{
	public delegate bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
}
