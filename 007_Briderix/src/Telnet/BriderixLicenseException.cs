/*
 * An exception whose constructors are internal, so only this assembly can raise it, optionally
 * wrapping an underlying cause.
 */
using System;

namespace Briderix.Telnet
{
    [Serializable]
    public class BriderixLicenseException : Exception
    {
        internal BriderixLicenseException(string message) : base(message)
        {
        }

        internal BriderixLicenseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
