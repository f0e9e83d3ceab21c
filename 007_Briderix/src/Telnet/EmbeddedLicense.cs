namespace Briderix.Telnet
{
	/// <summary>
	/// EmbeddedLicense class - marker for a license embedded in the assembly
	/// </summary>
	internal class EmbeddedLicense
	{
		// Create EmbeddedLicense instance
		public EmbeddedLicense()
		{
		}
	}
}
