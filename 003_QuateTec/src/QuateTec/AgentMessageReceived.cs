/*
 * Defines a callback signature that receives an agent, its request message and an untyped state
 * object.
 */
using System.Net.Sockets;
using System.Windows.Forms;

namespace QuateTec {
  public delegate void AgentMessageReceived(Agent agent, RequestMessage request, object state);
}
