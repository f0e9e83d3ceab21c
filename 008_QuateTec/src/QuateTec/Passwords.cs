/*
 * Credentials built empty, from an authentication password and its protocol, or with a privacy
 * password and its protocol added.
 */
namespace QuateTec
{
	public class Passwords
	{
		public Passwords(string authenticationPassword, AuthenticationProtocol authenticationProtocol, string privacyPassword, PrivacyProtocol privacyProtocol) { }
		public Passwords(string authenticationPassword, AuthenticationProtocol authenticationProtocol) { }
		public Passwords() { }
	}
}
