namespace Briderix.Telnet
{
	using System;

	/// <summary>
	///	An application exception that carries the data read when the error occurred.
	/// </summary>
	[Serializable]
	public class DataException : ApplicationException
	{
		/// <summary>
		/// This field is not serialized, so after a serialization round trip DataRead is null.
		/// </summary>
		[NonSerialized]
		public readonly Data DataRead;

		internal DataException( Briderix.Telnet.Data p_data_read , string p_message , Exception p_inner ) : base( p_message , p_inner )
		{
			DataRead = p_data_read;
		}
	}
}
