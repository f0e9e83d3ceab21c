/*
 * Response subtype that can be built empty, from a request, or from a request plus variables.
 */
namespace QuateTec
{
	public class ReportMessage : ResponseMessage
	{
		public ReportMessage() { }
		public ReportMessage(RequestMessage request, VariableList variables) { }
		public ReportMessage(RequestMessage request) { }
	}
}
