namespace Briderix.Ftp
{
	using System;
	using Briderix.Sockets;

	/// <summary>
	///   Represents a FTP reply that was not in the expected format or had a code other than the
	///   one expected for the command issued.
	/// </summary>
	[Serializable()]
	public class FtpProtocolException : ProtocolException
	{
		internal FtpProtocolException(Response response) : base(response.Text)
		{
			this.Response = response;
		}

		/// <summary>
		///   The reply that caused the error.
		/// </summary>
		public Response Response { get; private set; }
	}
}
