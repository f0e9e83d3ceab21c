/*
 * Lists authentication and privacy protocols; Sha is implicitly 2, and Aes256 is 5.
 */
namespace QuateTec
{
	public enum AuthenticationProtocol
	{
		None = 0,
		Md5 = 1,
		Sha
	}

	public enum PrivacyProtocol
	{
		None = 0,
		Des = 1,
		TripleDes,
		Aes128,
		Aes192,
		Aes256
	}
}
