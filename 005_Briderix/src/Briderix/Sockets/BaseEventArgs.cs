/*
 * An EventArgs subclass that adds no data or behavior of its own.
 */
namespace Briderix.Sockets
{
    using System;

    public class BaseEventArgs : EventArgs
    {
        public BaseEventArgs()
        {
        }
    }
}
