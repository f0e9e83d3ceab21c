/*
 * Delegate passed to Manager.Start, receiving a ManagerSlave and caller state.
 */
namespace QuateTec
{
    public delegate void SlaveThreadStart(ManagerSlave master, object state);
}
