/*
 * Response built empty, from a request and variables, or from an Inform, with write-only
 * ErrorStatus and ErrorIndex.
 */
namespace QuateTec
{
	public class ResponseMessage : StandardMessage
	{
		public ResponseMessage() { }
		public ResponseMessage(RequestMessage request, VariableList variables) { }
		public ResponseMessage(InformMessage inform) { }

		public ErrorStatus ErrorStatus { set { } }
		public int ErrorIndex { set { } }
	}
}
