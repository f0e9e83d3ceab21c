namespace Briderix.Telnet
{
    /// <summary>
    /// Completion delegate for ReadTcpAsync function invocations
    /// </summary>
    /// <param name="tcp">TcpBase object</param>
    /// <param name="data">Data returned from the ReadAsync call</param>
    /// <param name="state">User-specified state object</param>
    public delegate void ReadAsyncCompleted(TcpBase tcp, Data data, object state);
}
