/*
 * Base component that runs a license check when constructed and raises UserState and Error events,
 * marshaled onto a UI thread when a synchronizing object is available. Marshal(string, object) and
 * Marshal(Exception) wrap their input in event args and pass them through OnUserState and OnError
 * to RaiseEvent, which picks Invoke, BeginInvoke or a direct call. ExecuteInvocation is an entry
 * point for queued work: it hands a PendingInvocation to the overridable OnInvocation and turns
 * any exception into an Error event. Handler lists are updated with compare-exchange loops, so
 * subscriptions made from several threads do not overwrite each other.
 */
namespace Briderix.Sockets
{
    using System;

    using System.Threading;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Text;

    [ToolboxItem(false)]
    public class ComponentBase : Component
    {
        /// <summary>
        /// Cached synchronizer; either set explicitly or filled in lazily at design time from the
        /// designer's root component.
        /// </summary>
        private ISynchronizeInvoke _syncronizingObject;
        /// <summary>
        /// Lock object created once in the constructor and exposed read-only through SyncRoot for
        /// callers that need a shared lock.
        /// </summary>
        private object _syncRoot;
        /// <summary>
        /// Backing delegates for the custom event accessors below; OnUserState and OnError pass the
        /// current value to RaiseEvent, so a raise works on a snapshot taken at call time.
        /// </summary>
        private EventHandler<UserStateEventArgs> UserStateHandler;
        private EventHandler<ErrorEventArgs> ErrorHandler;
        private Encoding _encoding;
        private object _tag;

        internal ComponentBase()
        {
            this.SyncRoot = new object();
            // The check runs before the encoding is set; if it throws, the component is never
            // constructed.
            Common.LicenseManager.CheckLicense(this.GetType());

            // Any failure reading the default encoding is swallowed, which leaves Encoding null.
            try
            {
                this.Encoding = Encoding.Default;
            }
            catch { }
            
            this.Tag = null;
        }
        
        /// <summary>
        /// RunWorker calls the delegate directly, so the work runs on the calling thread and this
        /// method returns only when it finishes.
        /// </summary>
        internal void StartWorker(ParameterizedThreadStart parameterizedThreadStart, params object[] parameter)
        {
            bool background = false;
            RunWorker(parameterizedThreadStart, ref background, parameter);
        }

        internal void RunWorker(ParameterizedThreadStart parameterizedThreadStart, ref bool background, params object[] parameter)
        {
            // The whole params array is passed as the single object argument, so the worker must
            // cast it back to object[].
            parameterizedThreadStart(parameter);
        }

        #region ISynchronizeInvoke Members

        [Category("Marshaling Data"),
         DefaultValue(null),
         Description("The object used to marshal data to the UI thread (for raising events).")]
        public ISynchronizeInvoke SynchronizingObject
        {
            get
            {
                try
                {
                    // The lookup happens only while no synchronizer is set and the component is in
                    // design mode; the root component is adopted only if it implements
                    // ISynchronizeInvoke. Exceptions from designer services are ignored and the
                    // current value, possibly null, is returned.
                    if (_syncronizingObject == null)
                    {
                        if (this.DesignMode)
                        {
                            IDesignerHost host = (IDesignerHost)GetService(typeof(IDesignerHost));
                            if (host != null)
                            {
                                if (host.RootComponent != null)
                                {
                                    if (host.RootComponent is ISynchronizeInvoke)
                                    {
                                        _syncronizingObject = (host.RootComponent as ISynchronizeInvoke);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
                return _syncronizingObject;
            }
            set
            {
                _syncronizingObject = value;
            }
        }

        [Browsable(false)]
        public object SyncRoot
        {
            get { return _syncRoot; }
            private set { _syncRoot = value; }
        }

        #region Marshaling

        /// <summary>
        /// UserState is raised with invokedefault false, so with a synchronizer that needs
        /// marshaling the handler is posted by BeginInvoke and this call does not wait for it.
        /// </summary>
        public void Marshal(string message, object state)
        {
            OnUserState(new UserStateEventArgs(message, state));

        }

        /// <summary>
        /// Raised the same way as UserState: posted asynchronously when marshaling is required,
        /// otherwise called on the current thread.
        /// </summary>
        public void Marshal(Exception exception)
        {
            OnError(new ErrorEventArgs(exception));
        }

        /// <summary>
        /// Base implementation does nothing, so ExecuteInvocation has no effect unless a subclass
        /// overrides this.
        /// </summary>
        internal virtual void OnInvocation(PendingInvocation invocation)
        {
        }

        #endregion

        #region Safe Events

        /// <summary>
        /// Takes object to fit a thread-start signature; an argument that is not a
        /// PendingInvocation reaches OnInvocation as null through the as cast. Exceptions are
        /// reported through the Error event instead of escaping the thread.
        /// </summary>
        internal void ExecuteInvocation(object invocation)
        {
            try
            {
                // Gives an unnamed thread a fixed name and leaves threads that already have a name
                // untouched.
                if (System.Threading.Thread.CurrentThread.Name == null)
                {
                    System.Threading.Thread.CurrentThread.Name = "PowerTCP Worker";
                }
                OnInvocation(invocation as PendingInvocation);
            }
            catch (Exception ex)
            {
                this.Marshal(ex);
            }
        }

        /// <summary>
        /// Cases: a null handler does nothing; with a synchronizer whose InvokeRequired is true,
        /// Invoke blocks until the handler finishes when invokedefault is true and BeginInvoke
        /// returns at once otherwise; in every other case DynamicInvoke runs the handler on the
        /// current thread. The sender is always this component.
        /// </summary>
        internal void RaiseEvent(Delegate handler, EventArgs e, bool invokedefault)
        {
            if (handler != null)
            {
                ISynchronizeInvoke synchronizingObject = this.SynchronizingObject;
                if (synchronizingObject != null)
                {
                    if (synchronizingObject.InvokeRequired)
                    {
                        if (invokedefault)
                        {
                            this.SynchronizingObject.Invoke(handler, new object[] { this, e });
                        }
                        else
                        {
                            this.SynchronizingObject.BeginInvoke(handler, new object[] { this, e });
                        }
                        return;
                    }
                }

                handler.DynamicInvoke(new object[] { this, e });
            }
        }

        #endregion

        #region Class PendingInvocation

        /// <summary>
        /// Pairs a delegate with its arguments for later execution by an OnInvocation override;
        /// both fields are readonly once constructed.
        /// </summary>
        internal class PendingInvocation
        {
            internal readonly Delegate Target;
            internal readonly object[] Arguments;

            internal PendingInvocation(Delegate target, params object[] arguments)
            {
                this.Arguments = arguments;
                this.Target = target;
            }
        }

        #endregion
        #endregion

        #region UserState

        /// <summary>
        /// Virtual, so subclasses can intercept; an override that skips the base call stops
        /// UserState from being raised.
        /// </summary>
        protected virtual void OnUserState(UserStateEventArgs e)
        {
            this.RaiseEvent(UserStateHandler, e, false);
        }

        [Category("Marshaled Data"),
         Description("Raised when Marshal(string, object) is used.")]
        public event EventHandler<UserStateEventArgs> UserState
        {
            // Compare-and-swap loop: builds a combined delegate from a snapshot and stores it only
            // if the field still holds that snapshot; otherwise it retries with the value another
            // thread wrote, so concurrent adds are not lost.
            add
            {
                EventHandler<UserStateEventArgs> handler = this.UserStateHandler;
                EventHandler<UserStateEventArgs> handler2;
                do
                {
                    handler2 = handler;
                    EventHandler<UserStateEventArgs> handler3 = (EventHandler<UserStateEventArgs>)Delegate.Combine(handler2, value);
                    handler = Interlocked.CompareExchange(ref this.UserStateHandler, handler3, handler2);
                } while (handler != handler2);
            }
            // Same loop using Delegate.Remove; removing a handler that was never added leaves the
            // list unchanged.
            remove
            {
                EventHandler<UserStateEventArgs> handler = this.UserStateHandler;
                EventHandler<UserStateEventArgs> handler2;
                do
                {
                    handler2 = handler;
                    EventHandler<UserStateEventArgs> handler3 = (EventHandler<UserStateEventArgs>)Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange<EventHandler<UserStateEventArgs>>(ref this.UserStateHandler, handler3, handler2);
                } while (handler != handler2);
            }
        }
        #endregion

        #region Error

        /// <summary>
        /// Same pattern as OnUserState; an override that skips the base call suppresses the Error
        /// event.
        /// </summary>
        protected virtual void OnError(ErrorEventArgs e)
        {
            this.RaiseEvent(ErrorHandler, e, false);
        }

        [Category("Marshaled Data"),
         Description("Raised when an unhandled Exception is thrown on a worker thread or Marshal(Exception) is used.")]
        public event EventHandler<ErrorEventArgs> Error
        {
            // Same lock-free add and remove loops as UserState, applied to ErrorHandler.
            add
            {
                EventHandler<ErrorEventArgs> handler = this.ErrorHandler;
                EventHandler<ErrorEventArgs> handler2;
                do
                {
                    handler2 = handler;
                    EventHandler<ErrorEventArgs> handler3 = (EventHandler<ErrorEventArgs>)Delegate.Combine(handler2, value);
                    handler = Interlocked.CompareExchange(ref this.ErrorHandler, handler3, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                EventHandler<ErrorEventArgs> handler = this.ErrorHandler;
                EventHandler<ErrorEventArgs> handler2;
                do
                {
                    handler2 = handler;
                    EventHandler<ErrorEventArgs> handler3 = (EventHandler<ErrorEventArgs>)Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange(ref this.ErrorHandler, handler3, handler2);
                } while (handler != handler2);
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Set to Encoding.Default by the constructor; virtual so subclasses can override it.
        /// </summary>
        [Browsable(false),
         DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual Encoding Encoding
        {
            get { return this._encoding; }
            set { this._encoding = value; }
        }

        /// <summary>
        /// Free-form caller data; nothing in this class reads it.
        /// </summary>
        [Browsable(false),
         DefaultValue(null)]
        public object Tag
        {
            get { return this._tag; }
            set { this._tag = value; }
        }

        #endregion

    }
}
