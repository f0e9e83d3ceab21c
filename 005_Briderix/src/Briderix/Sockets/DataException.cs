using System;

namespace Briderix.Sockets
{
	/// <summary>
	/// <para>
	/// Represents errors that occur during data transfer.
	/// </para>
	/// </summary>
	[Serializable()]
	public class DataException : ApplicationException
	{
		/// <summary>
		/// Not serialized, so a deserialized exception carries a null DataRead.
		/// </summary>
		[NonSerialized] public readonly Data DataRead;

		internal DataException(Data data, string message, Exception innerException)
			: base(message, innerException)
		{
			this.DataRead = data;
		}
	}
}
