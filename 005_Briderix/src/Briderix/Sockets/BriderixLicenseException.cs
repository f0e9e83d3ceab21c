/*
 * Serializable exception for license failures; its constructors are internal, so only this
 * assembly creates one, optionally wrapping an inner exception.
 */
using System;
using System.Security.Cryptography;

using Briderix.Common;

namespace Briderix.Sockets
{
    using System;

    [Serializable]
    public class BriderixLicenseException : Exception
    {
        internal BriderixLicenseException(string message)
            : base(message)
        {
        }

        internal BriderixLicenseException(string message, Exception exception)
            : base(message, exception)
        {
        }
    }
}
