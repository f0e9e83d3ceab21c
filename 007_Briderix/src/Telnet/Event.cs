using System;

namespace Briderix.Telnet
{
	/// <summary>Provides data to the UserState event.</summary>
	public class UserStateEventArgs: EventArgs
	{
		/// <summary>
		/// Neither message nor state is checked, and both may be null.
		/// </summary>
		internal UserStateEventArgs(string message, object state)
		{
			this.Message = message;
			this.UserState = state;
		}

		#region Public Properties

		/// <summary>Gets a message.</summary>
		public string Message { get; private set; }

		/// <summary>Gets any null or non-null state associated with this message.</summary>
		public object UserState { get; private set; }

		#endregion
	}

	/// <summary>Provides data for the Error event.</summary>
	public class ErrorEventArgs: EventArgs
	{
		/// <summary>
		/// Stores the exception as given. Null is accepted and comes back from GetException.
		/// </summary>
		public ErrorEventArgs(Exception exception)
		{ this.ex = exception; }

		/// <summary>Gets the exception associated with this event.</summary>
		public Exception GetException()
		{ return ex; }
		Exception ex;
	}
}
