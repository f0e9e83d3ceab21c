namespace QuateTec
{
    /// <summary>
    /// Device operation.
    /// </summary>
    public enum DeviceOperation
    {
        /// <summary>
        /// DiscoverSnmp is 0, so default(DeviceOperation) is SNMP discovery, not Update.
        /// </summary>
        DiscoverSnmp,
        DiscoverPing,
        Update
    }
}
