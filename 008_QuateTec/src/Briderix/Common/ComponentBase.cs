/*
 * Component base whose properties and events sit under the Marshaling Data category in the
 * designer. It declares a synchronizing control, the Error and UserState events, and protected
 * virtual OnError and OnUserState methods that derived classes can override. By their Description
 * attributes, Error pairs with Marshal(Exception) and UserState with Marshal(object), which carry
 * work over to the UI thread.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;

namespace Briderix.Common
{
	public class ComponentBase : System.ComponentModel.Component
	{
		/// <summary>
		/// Write-only property; its setter has an empty body and keeps no value.
		/// </summary>
		[CategoryAttribute("Marshaling Data"), DescriptionAttribute("The object used to marshal data to the UI thread.")]
		public System.Windows.Forms.Control SynchronizingObject { set { } }

		[CategoryAttribute("Marshaling Data"), DescriptionAttribute("Raised when an unhandled Exception is thrown or Marshal(Exception) is called to marshal an exception to the UI thread.")]
		protected virtual void OnError(ComponentErrorEventArgs e) { }

		[CategoryAttribute("Marshaling Data"), DescriptionAttribute("Raised when an unhandled Exception is thrown or Marshal(Exception) is called to marshal an exception to the UI thread.")]
		public event ComponentErrorEventHandler Error
		{
			// Both accessors have empty bodies, so subscribing stores no handler.
			add { }
			remove { }
		}

		[CategoryAttribute("Marshaling Data"), DescriptionAttribute("Raised when Marshal(object) is called to marshal user data or state information to the UI thread.")]
		protected virtual void OnUserState(UserStateEventArgs e) { }

		[CategoryAttribute("Marshaling Data"), DescriptionAttribute("Raised when Marshal(object) is called to marshal user data or state information to the UI thread.")]
		public event UserStateEventHandler UserState
		{
			// Both accessors are empty here as well.
			add { }
			remove { }
		}

		public void Marshal(Exception exception) { }
		public void Marshal(object state) { }
	}
}
