using System;

namespace Briderix.Telnet
{
	/// <summary>
	/// LicenseInvalidException class - thrown when the .NET license is invalid due to some problem
	/// </summary>
	internal abstract class LicenseInvalidException : BriderixLicenseException
	{
		// Create LicenseInvalidException instance
		internal LicenseInvalidException(string text)
			: base(Strings.LicenseVerificationFailed + ": " + text)
		{
		}
	}

	/// <summary>
	/// LicenseFormatException class - thrown when the .NET license is not in a proper format
	/// </summary>
	internal class LicenseFormatException : LicenseInvalidException
	{
		// Create LicenseFormatException instance
		internal LicenseFormatException(string filepath)
			: base("The license is not in a proper format: " + filepath)
		{
		}
	}

	/// <summary>
	/// LicensePluginException class - thrown when the Briderix plugin has a problem
	/// </summary>
	internal class LicensePluginException : BriderixLicenseException
	{
		// Create LicensePluginException instance
		internal LicensePluginException(string message)
			: base(message)
		{
		}
	}

	/// <summary>
	/// LicenseVerificationException class - thrown when the .NET license could not be verified
	/// </summary>
	internal class LicenseVerificationException : LicenseInvalidException
	{
		// Create LicenseVerificationException instance
		internal LicenseVerificationException(string reason)
			: base("The license could could not be verified: " + reason)
		{
		}
	}

	/// <summary>
	/// LicenseNotFoundException class - thrown when the .NET license file could not be found
	/// </summary>
	internal class LicenseNotFoundException : BriderixLicenseException
	{
		// Create LicenseNotFoundException instance
		internal LicenseNotFoundException(string filename)
			: base("The license file could not be found: " + filename)
		{
		}
	}

	/// <summary>
	/// LicenseBadDeveloperFileException class - thrown when the .NET license file is not a valid dev license
	/// </summary>
	internal class LicenseBadDeveloperFileException : BriderixLicenseException
	{
		// Create LicenseBadDeveloperFileException instance
		internal LicenseBadDeveloperFileException(string filepath, Exception inner)
			: base("The developer license file (" + filepath + ") could not be loaded. See the inner exception for more information.", inner)
		{
		}
	}
}
