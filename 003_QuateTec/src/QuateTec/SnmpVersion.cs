namespace QuateTec
{
    /// <summary>
    /// SNMP version.
    /// </summary>
    public enum SnmpVersion
    {
        /// <summary>
        /// Values match the SNMP message version field: Two is 1, Three is 3.
        /// </summary>
        One = 0,
        Two = 1,
        Three = 3
    }
}
