using System;
using System.ComponentModel;
using System.Threading;
using System.Text;

namespace Briderix.Telnet
{
	/// <summary>A base class for POCO objects to trigger a delegate on the owner thread.</summary>
	[ToolboxItem(false)]
	public class ComponentBase: Component
	{
		/// <summary>
		/// Pairs a delegate with the arguments it is to be run with by ExecuteWork.
		/// </summary>
		internal class InvokeState
		{
			internal readonly object[] Arguments;
			internal readonly Delegate Method;
			internal InvokeState(Delegate method, params object[] arguments) { this.Arguments = arguments; this.Method = method; }
		}

		#region Public Properties

		/// <summary>Gets or sets the object used to marshal data to the UI thread.</summary>
		[Description("The object used to marshal data to the UI thread (for raising events).")]
		[Category("Marshaling Data"), DefaultValue(null)]
		public ISynchronizeInvoke SynchronizingObject
		{
			get
			{
				try
				{
					// At design time with no object set, this takes the designer's root component
					// if it implements ISynchronizeInvoke and caches it in the field. Any failure
					// is ignored and leaves null.
					if (synchronizingObject == null)
						if (DesignMode)
						{
							var host = (System.ComponentModel.Design.IDesignerHost)GetService(typeof(System.ComponentModel.Design.IDesignerHost));
							if (host != null && host.RootComponent != null && host.RootComponent is ISynchronizeInvoke)
								synchronizingObject = host.RootComponent as ISynchronizeInvoke;
						}
				}
				catch (Exception) {}
				return synchronizingObject;
			}
			set { synchronizingObject = value; }
		}
		ISynchronizeInvoke synchronizingObject;

		/// <summary>Gets the object for synchronizing with the owner thread.</summary>
		[Browsable(false)]
		public object SyncRoot
		{
			get { return syncRoot; }
			private set { syncRoot = value; }
		}
		object syncRoot;
		#endregion

		internal ComponentBase()
		{
			SyncRoot = new object();
			Briderix.Common.LicenseManager.t(GetType());
			// Encoding is virtual, so an override runs here before the derived constructor body.
			// If getting the default fails, Encoding stays null.
			try { Encoding = Encoding.Default; }
			catch { }
			Tag = null;
		}

		/// <summary>Runs the worker delegate with the given arguments.</summary>
		internal void RunWorker(ParameterizedThreadStart tS, params object[] args)
		{
			bool marshaledStoppingEvent = false;
			RunWorkerCore(tS, ref marshaledStoppingEvent, args);
		}

		/// <summary>Runs the worker delegate on the calling thread with the given arguments.</summary>
		internal void RunWorkerCore(ParameterizedThreadStart tS, ref bool marshaledStoppingEvent, params object[] args)
		{
				// Runs tS synchronously on the calling thread. No thread is started here.
				tS(args);
		}

		#region Events and Triggers

		/// <summary>Raised when Marshal(string, object) is used.</summary>
		[Description("Raised when Marshal(string, object) is used.")]
		[Category("Marshaled Data")]
		public event EventHandler<UserStateEventArgs> UserState;

		/// <summary>Raised when an unhandled Exception is thrown on a worker thread or Marshal(Exception) is used.</summary>
		[Description("Raised when an unhandled Exception is thrown on a worker thread or Marshal(Exception) is used.")]
		[Category("Marshaled Data")]
		public event EventHandler<ErrorEventArgs> Error;

		/// <summary>Sends a message and state to the UI thread from a work thread.</summary>
		public void Marshal(string message, object state)
		{
			OnUserState(new UserStateEventArgs(message, state));
		}
	
		/// <summary>Sends an exception instance (from a catch handler) to the UI thread from a work thread.</summary>
		public void Marshal(Exception exception)
		{
			OnError(new ErrorEventArgs(exception));
		}

		internal virtual void ExecuteWork(InvokeState e) {}

		/// <summary>Marshals and routes unhandled exceptions on work threads to the UI thread.</summary>
		internal void RunWorkerThread(object e)
		{
			try
			{
				// Leaves an existing thread name untouched.
				if(Thread.CurrentThread.Name == null)
				   Thread.CurrentThread.Name = "PowerTCP Worker";
				// An argument that is not an InvokeState reaches ExecuteWork as null.
				ExecuteWork(e as InvokeState);
			}
			catch(Exception ex) 
			{
				// Exceptions from the work are routed to the Error event rather than escaping, so
				// the worker thread does not end on an unhandled exception.
				this.Marshal(ex);
			}
		}

		/// <summary>Raises an event using SynchronizingObject if needed.</summary>
		internal void RaiseMarshaled(Delegate eventHandler, EventArgs e, bool wait)
		{
			// With no subscribers, the event is dropped silently.
			if (eventHandler != null)
			{
				var syncObject = SynchronizingObject;
				// Goes through the synchronizing object only when it reports another thread.
				// Otherwise the handler runs directly on the current thread. wait selects the
				// blocking Invoke over BeginInvoke.
				if (syncObject != null && syncObject.InvokeRequired)
					if (wait) SynchronizingObject.Invoke(eventHandler, new object[]{ this, e });
					else SynchronizingObject.BeginInvoke(eventHandler, new object[]{ this, e });
				else eventHandler.DynamicInvoke(new object[]{ this, e });
			}
		}

		/// <summary>Marshal and async-raise the UserState event.</summary>
		protected virtual void OnUserState(UserStateEventArgs e)
		{ RaiseMarshaled(UserState, e, false); }

		/// <summary>Marshal and async-raise the Error event.</summary>
		protected virtual void OnError(ErrorEventArgs e)
		{ RaiseMarshaled(Error, e, false); }
	
		#endregion

		#region Client Properties

		/// <summary>
		/// Gets and sets the encoding to use to convert text into bytes and bytes into text.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public virtual Encoding Encoding
		{
			get { return encoding; }
			set { encoding = value; }
		}
		Encoding encoding;
	
		/// <summary>Gets or sets the Tag object associated with this object.</summary>
		[Browsable(false)]
		[DefaultValue(null)]
		public object Tag
		{
			get { return tag; }
			set { tag = value; }
		}
		object tag;

		#endregion
	}
}
