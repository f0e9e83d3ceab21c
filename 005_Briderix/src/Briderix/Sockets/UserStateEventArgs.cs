/*
 * Event arguments holding a message and an arbitrary user-state object, both fixed once
 * constructed since the setters are private and the constructor internal.
 */
namespace Briderix.Sockets
{
    using System;

    public class UserStateEventArgs : EventArgs
    {
        private string _message;
        private object _userState;

        internal UserStateEventArgs(string message, object userState)
        {
            this.Message = message;
            this.UserState = userState;
        }

        public string Message
        {
            get { return _message; }
            private set { _message = value; }
        }

        public object UserState
        {
            get { return _userState; }
            private set { _userState = value; }
        }
    }
}
