#region

using System;

#endregion

namespace Briderix.Ftp
{
	/// <summary>
	///   delegate to process the asynchronous read results.
	/// </summary>
	public delegate void ReadAsyncCompleted(TcpBase tcp, Data data, Object state);
}
