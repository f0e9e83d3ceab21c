/*
 * Argument-free event data, exposed to COM only through IEventArgs because ClassInterfaceType.None
 * suppresses a generated class interface.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace LandeDex
{
	[Guid("8C0ECA13-F130-463d-B419-452E1CBA60B1")]
	[ClassInterface(ClassInterfaceType.None)]
	public class EventArgs : System.EventArgs, IEventArgs
	{
		public EventArgs()
		{
		}
	}
}
