using System;
using System.Text;
using System.Net;

namespace Briderix.Telnet
{
	/// <summary>A record.</summary>
	public class Data: Segment
	{
		/// <summary>Gets and sets the direction of the data.</summary>
		public DataDirection Direction { get; private set; }
		/// <summary>Gets and sets the encoding used.</summary>
		public Encoding Encoding { get; private set; }
		/// <summary>Gets and sets the End Of Line bytes.</summary>
		public Byte[] Delimiter { get; private set; }

		/// <summary>
		/// Defaults to Encoding.Default, no delimiter and the In direction.
		/// </summary>
		internal Data(byte[] buffer, int offset, int count): this(buffer, offset, count, Encoding.Default) {}
		internal Data(byte[] buffer, int offset, int count, Encoding e):
			this(buffer, offset, count, e, null, DataDirection.In) { }
		internal Data(byte[] buffer, int offset, int count, Encoding e, byte[] eol, DataDirection d):
			base(buffer, offset, count)
		{
			this.Encoding = e;
			this.Delimiter = eol;
			this.Direction = d;
		}

		/// <summary>Returns a text representation of the data contained using Encoding property.</summary>
		public override string ToString()
		{
			// Decodes only the Count bytes starting at Offset, not the whole Buffer.
			return Encoding.GetString(Buffer, Offset, Count);
		}
	}

	/// <summary>Provides data for the BaseEvent.</summary>
	public class BaseEventArgs : EventArgs
	{
	}

	/// <summary>Provides data for the DataEvent.</summary>
	public class DataEventArgs: UserStateEventArgs
	{
		/// <summary>Gets the data associated with this event.</summary>
		public Data Data { get; private set; }

		internal DataEventArgs(Data data, string infoMessage, object userState):
			base(infoMessage, userState)
		{ this.Data = data; }

		/// <summary>Return string representation of data.</summary>
		public override string ToString()
		{ return Data.ToString(); }
	}
	
	/// <summary>A data packet with the originating address.</summary>
	public class Datagram: Data
	{
		/// <summary>Provides an immutable IPEndPoint.</summary>
		public readonly System.Net.IPEndPoint Origin;

		/// <summary>
		/// Goes through the four-argument constructor, so Delimiter is null and Direction is In.
		/// </summary>
		internal Datagram(byte[] buffer, int offset, int count, Encoding e, IPEndPoint origin):
			base(buffer, offset, count, e) { Origin = origin; }
	}
}
