using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Briderix.PowerTCP.Mail
{
	/// <summary>
	/// A communications protocol exception.
	/// </summary>
	[Serializable]
	public class ProtocolException : ApplicationException {

		/// <summary>
		/// Instantiates a new ProtocolException.
		/// </summary>
    public ProtocolException() : base("A communications protocol error has occurred.") {}
		/// <summary>
		/// Instantiates a new ProtocolException.
		/// </summary>
		/// <param name="message">The exception message text.</param>
		public ProtocolException(string message) : base(message) {}
		/// <summary>
		/// Instantiates a new ProtocolException.
		/// </summary>
		/// <param name="message">The exception message text.</param>
		/// <param name="e">An absorbed exception object.</param>
		public ProtocolException(string message, Exception e) : base(message,e) {}
		/// <summary>
		/// Instantiates a new ProtocolException from its serialized form.
		/// </summary>
		/// <param name="info">Serialization info.</param>
		/// <param name="context">Serialization context.</param>
		protected ProtocolException(SerializationInfo info, StreamingContext context) : base(info,context) {}
	}

	/// <summary>
	/// Thrown to indicate that an invalid type was given as a method
	/// parameter.
	/// </summary>
	[Serializable]
	public class InvalidParameterTypeException : ApplicationException {
	    /// <summary>
	    /// Default message used when no detail about the offending argument is known.
	    /// </summary>
	    public InvalidParameterTypeException() : base("Invalid object type supplied.") {}
	    public InvalidParameterTypeException(string message) : base(message) {}
	    public InvalidParameterTypeException(string message, Exception e) : base(message,e) {}
	    /// <summary>
	    /// Builds the message as "Invalid Parameter N: description", e.g. 2 and "expected string"
	    /// give "Invalid Parameter 2: expected string". InvariantCulture keeps the number free of
	    /// culture-specific formatting. The position number is not stored separately, so callers
	    /// can read it only from Message.
	    /// </summary>
	    public InvalidParameterTypeException(string description, int parameterNumber) : base("Invalid Parameter " + System.Convert.ToString(parameterNumber, CultureInfo.InvariantCulture) + ": " +  description) {}
	    /// <summary>
	    /// Protected so only the serialization formatter and derived types call it; a subclass that
	    /// adds fields must also override GetObjectData or those fields are lost across a round
	    /// trip.
	    /// </summary>
	    protected InvalidParameterTypeException(SerializationInfo info, StreamingContext context) : base(info,context) {}
	}

}
