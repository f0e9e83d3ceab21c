/*
 * Exception for a failed decode of a message from a buffer, carrying an ErrorCode, the encoded
 * bytes, the offset, the sender endpoint, a message id and a username. Every constructor chains
 * into the eight-argument one, which supplies a null inner exception or an empty username when
 * they are not given. The shortest overload builds its text with GetErrorMessage from the byte at
 * the offset.
 */
using System;
using System.Net;

namespace QuateTec
{
    public class DecodingException : ApplicationException
    {
        public readonly ErrorCode ErrorCode;

        /// <summary>
        /// The exact offset of the message in the buffer.
        /// </summary>
        public readonly int Offset;

        public readonly IPEndPoint Origin;
        public readonly int Id;
        public readonly string Username;

        public readonly byte[] EncodedMessage;

        /// <summary>
        /// buffer[offset] is read while the constructor chain is being evaluated, so the offset
        /// must be a valid index into buffer or indexing throws first. The whole buffer becomes
        /// EncodedMessage and Id is 0.
        /// </summary>
        internal DecodingException(ErrorCode errorCode, byte[] buffer, int offset, IPEndPoint origin) :
            this(errorCode, GetErrorMessage(errorCode, buffer[offset]), buffer, offset, origin, 0, string.Empty)
        { }

        internal DecodingException(ErrorCode errorCode, string message, byte[] encodedMsg, int offset, IPEndPoint origin, int messageId) :
             this(errorCode, message, null, encodedMsg, offset, origin, messageId, string.Empty)
        { }

        internal DecodingException(ErrorCode errorCode, string message, Exception innerException, byte[] encodedMsg, int offset, IPEndPoint origin, int messageId) :
            this(errorCode, message, innerException, encodedMsg, offset, origin, messageId, string.Empty)
        { }

        internal DecodingException(ErrorCode errorCode, string message, byte[] encodedMsg, int offset, IPEndPoint origin, int messageId, string username) :
            this(errorCode, message, null, encodedMsg, offset, origin, messageId, username)
        { }

        internal DecodingException(ErrorCode errorCode, string message, Exception innerException, byte[] encodedMsg, int offset, IPEndPoint origin, int messageId, string username) : base(message, innerException)
        {
            this.ErrorCode = errorCode;
            EncodedMessage = encodedMsg;
            Origin = origin;
            Offset = offset;
            Id = messageId;
            Username = username;
        }

        /// <summary>
        /// data appears only in the TagNotSupported text and prints in decimal, so byte 0x30 gives
        /// "The tag &lt;48&gt; is not supported." Codes not listed give an empty message.
        /// </summary>
        internal static string GetErrorMessage(ErrorCode error, byte data) => error switch
        {
            ErrorCode.IncompleteMessage => "Buffer does not contain a complete message.",
            ErrorCode.InvalidLength => "Invalid length for this tag.",
            ErrorCode.InvalidIdEncoding => "Invalid OID value encoding.",
            ErrorCode.InvalidSecurityFlag => "The value object provided is the wrong type.",
            ErrorCode.TagNotSupported => "The tag <" + data.ToString() + "> is not supported.",
            _ => string.Empty,
        };
    }
}
