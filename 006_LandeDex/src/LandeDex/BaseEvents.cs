/*
 * Declares the event delegate type, taking a sender and BaseEventArgs.
 */
using System;
using System.Windows.Forms;
using Briderix.Sockets;

namespace LandeDex
{
	#region Delegate Declarations
	public delegate void EventHandler(Object sender, BaseEventArgs e);
	#endregion
}
