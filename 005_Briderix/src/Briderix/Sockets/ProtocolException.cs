using System;

namespace Briderix.Sockets
{
	/// <summary>
	/// <para>
	/// Represents errors that occur during communications with a server while using server access protocols.
	/// </para>
	/// </summary>
	[Serializable()]
	public class ProtocolException : ApplicationException
	{
		/// <summary>
		/// Constructors are internal, so only this library raises these errors; the message-only
		/// form has no inner exception.
		/// </summary>
		internal ProtocolException() : base("A communications protocol error has occurred.") { }

		internal ProtocolException(string message) : base(message) { }

		internal ProtocolException(string message, Exception e) : base(message, e) { }
	}
}
