/*
 * Event arguments carrying one exception, returned unchanged by GetException; it may be null if
 * constructed with null.
 */
namespace Briderix.Sockets
{
    using System;

    public class ErrorEventArgs : EventArgs
    {
        private Exception _exception;

        public ErrorEventArgs(Exception exception)
        {
            this._exception = exception;
        }

        public System.Exception GetException()
        {
            return _exception;
        }
    }
}
