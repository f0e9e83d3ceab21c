/*
 * Event data for the Error event, constructed from an exception.
 */
using System;
using System.Windows.Forms;

namespace Briderix.Common
{
	public class ComponentErrorEventArgs
	{
		public ComponentErrorEventArgs(Exception exception) { }
	}
}
