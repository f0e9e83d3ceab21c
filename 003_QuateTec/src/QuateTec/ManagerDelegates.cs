namespace QuateTec
{
	/// <summary>
	/// The delegate for an event called when the manager has successfully received a
	/// response to a request and decoded the response.
	/// </summary>
	public delegate void ManagerMessageReceived(Manager manager, MessageBase receivedMessage, object state);

	/// <summary>
	/// The delegate for a threadstart method that takes a state obj
	/// </summary>
	public delegate void SlaveThreadStart(ManagerSlave worker, object state);
}
