/*
 * ApplicationException subtype, separate from System.Security.SecurityException despite the shared
 * name.
 */
using System;

namespace QuateTec
{
	public class SecurityException : ApplicationException
	{
		public SecurityException() { }
	}
}
