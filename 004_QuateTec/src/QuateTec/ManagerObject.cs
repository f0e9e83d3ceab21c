/*
 * Declares the callbacks for manager message receipt and slave thread start.
 */
namespace QuateTec
{
	public delegate void ManagerMessageReceived(Manager manager, MessageBase receivedMessage, object state);

	public delegate void SlaveThreadStart(ManagerSlave worker, object state);
}
