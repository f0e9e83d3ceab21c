using System;

namespace Briderix.Common
{
	/// <summary>
	/// Represents license exceptions.
	/// </summary>
	public class LicenseException : System.SystemException
	{
		/// <summary>
		/// Gets the type the license applies to.
		/// </summary>
		/// <value>A <see cref="Type"/>.</value>
		public System.Type LicensedType { get { return null; } }
	}
}
