/*
 * Request message with write-only NonRepeaters and Repetitions counts for a bulk retrieval.
 */
namespace QuateTec
{
	public class GetBulkMessage : RequestMessage
	{
		public GetBulkMessage() { }

		public int NonRepeaters { set { } }
		public int Repetitions { set { } }
	}
}
