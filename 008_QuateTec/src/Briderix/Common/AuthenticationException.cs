/*
 * Exception type derived from SystemException, created without a message or inner exception.
 */
using System;

namespace Briderix.Common
{
	public class AuthenticationException : System.SystemException
	{
		public AuthenticationException() { }
	}
}
