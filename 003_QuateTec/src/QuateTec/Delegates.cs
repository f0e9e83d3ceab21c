using System;

namespace QuateTec
{
    /// <summary>
    /// Raised when a notification is received.
    /// </summary>
    public delegate void NotificationReceived(Manager manager, MessageBase message, object state);


    /// <summary>
    /// Raised when a request is received.
    /// </summary>
    public delegate void RequestReceived(Agent agent, RequestMessage request, object state);


    /// <summary>
    /// Raised when a response is received.
    /// </summary>
    public delegate void ResponseReceived(RequestMessage request, ResponseMessage response, Exception exception, object state);
}
