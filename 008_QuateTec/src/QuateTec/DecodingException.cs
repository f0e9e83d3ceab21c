/*
 * Exception derived from ApplicationException, created without message or inner exception.
 */
using System;

namespace QuateTec
{
	public class DecodingException : ApplicationException
	{
		public DecodingException() { }
	}
}
