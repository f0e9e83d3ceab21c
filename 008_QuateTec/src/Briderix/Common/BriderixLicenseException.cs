using System;

namespace Briderix.Common
{
	/// <summary>
	/// BriderixLicenseException is abstract and derives directly from Exception, while
	/// LicenseException derives from SystemException.
	/// </summary>
	public abstract class BriderixLicenseException : System.Exception
	{
		public BriderixLicenseException() { }
	}
}
