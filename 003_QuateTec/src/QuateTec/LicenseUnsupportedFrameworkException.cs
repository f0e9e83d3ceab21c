/*
 * Internal exception subtype of BriderixLicenseException, built from a message alone.
 */
namespace QuateTec
{
	using System;
	using Briderix.Sockets;
internal class LicenseUnsupportedFrameworkException : BriderixLicenseException
{
	/// <summary>
	/// Passes the message straight to the base constructor and adds no state.
	/// </summary>
	internal LicenseUnsupportedFrameworkException(String message) : base(message)
	{

	}
}
}
