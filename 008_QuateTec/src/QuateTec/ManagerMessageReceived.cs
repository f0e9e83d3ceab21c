/*
 * Callback signature receiving the Manager, any MessageBase rather than only requests, and caller
 * state.
 */
namespace QuateTec
{
    public delegate void ManagerMessageReceived(Manager sender, MessageBase message, object state);
}
