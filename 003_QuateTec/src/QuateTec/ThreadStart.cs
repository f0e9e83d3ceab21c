namespace QuateTec
{
    /// <summary>
    /// Thread start callback.
    /// </summary>
    public delegate void ThreadStart(SnmpSocket socket, object state);
}
