/*
 * Callback signature receiving the Agent, a request message and caller state.
 */
namespace QuateTec
{
    public delegate void AgentMessageReceived(Agent sender, RequestMessage message, object state);
}
