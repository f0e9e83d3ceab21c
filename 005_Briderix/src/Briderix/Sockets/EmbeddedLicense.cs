/*
 * Declares the license exceptions and an empty EmbeddedLicense class. Invalid-license messages are
 * built by constructor chaining, with each level putting its own text in front of the message.
 */
using System;

namespace Briderix.Sockets
{
	#region Exceptions
	[Serializable]
	internal abstract class LicenseInvalidException : BriderixLicenseException
	{
		/// <summary>
		/// Puts the product name first, so LicenseFormatException("bad key") reads "&lt;product
		/// name&gt;: The license is not in a proper format: bad key".
		/// </summary>
		internal LicenseInvalidException(string message) : base(Common.LicenseManager.GetProductName() + ": " + message) { }
	}

	[Serializable]
	internal class LicenseFormatException : LicenseInvalidException
	{
		internal LicenseFormatException(string message) :
			base("The license is not in a proper format: " + message) { }
	}

	/// <summary>
	/// Derives directly from BriderixLicenseException, so its message carries no product-name
	/// prefix.
	/// </summary>
	[Serializable]
	internal class LicensePluginException : BriderixLicenseException
	{
		internal LicensePluginException(string message) :
			base(message) { }
	}

	[Serializable]
	internal class LicenseVerificationException : LicenseInvalidException
	{
		internal LicenseVerificationException(string message) :
			base("The license could could not be verified: " + message) { }
	}

	[Serializable]
	internal class LicenseNotFoundException : BriderixLicenseException
	{
		/// <summary>
		/// Like the plugin exception, this derives straight from BriderixLicenseException, so its
		/// message gets no product-name prefix.
		/// </summary>
		internal LicenseNotFoundException(string message) : base("The license file could not be found: " + message) { }
	}

	[Serializable]
	internal class LicenseBadDeveloperFileException : BriderixLicenseException
	{
		/// <summary>
		/// Keeps the load failure as the inner exception, which the message tells the reader to
		/// check.
		/// </summary>
		internal LicenseBadDeveloperFileException(string location, Exception innerException) : base("The developer license file ('" + location + "') could not be loaded. See the inner exception for more information.", innerException) { }
	}
	#endregion Exceptions

	class EmbeddedLicense
	{
		public EmbeddedLicense()
		{
		}
	}
}
