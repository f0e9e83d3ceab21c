/*
 * Exception for communications protocol errors, built with a default message, a given message, or
 * a message wrapping an inner exception.
 */
using System;

namespace Briderix.Telnet
{
    [Serializable]
    public class ProtocolException : ApplicationException
    {
        /// <summary>
        /// Internal constructors mean only this assembly can create it; other code can only catch
        /// it.
        /// </summary>
        internal ProtocolException()
            : base("A communications protocol error has occurred.")
        {
        }

        internal ProtocolException(string s)
            : base(s)
        {
        }

        internal ProtocolException(string s, Exception ex)
            : base(s, ex)
        {
        }
    }
}
