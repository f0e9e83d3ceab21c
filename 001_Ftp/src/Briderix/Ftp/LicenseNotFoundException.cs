/*
 * Declares a serializable internal exception, derived from BriderixLicenseException, for when a
 * license file cannot be found.
 */
using System;

namespace Briderix.Ftp
{
    [Serializable()]
    internal class LicenseNotFoundException : BriderixLicenseException
    {
        /// <summary>
        /// Puts a fixed "could not be found" phrase before the caller's message and passes the
        /// result to the base exception.
        /// </summary>
        internal LicenseNotFoundException(String message) : base("The license file could not be found: " + message) { }
    }
}
