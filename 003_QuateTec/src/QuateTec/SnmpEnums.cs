namespace QuateTec
{
    /// <summary>
    /// Security Level.
    /// </summary>
    public enum SecurityLevel
    {
        None,       // no authentication or privacy
        AuthOnly,   // authentication protocol only
        AuthPriv    // authentication and privacy protocol
    }


    /// <summary>
    /// Security Model.
    /// </summary>
    public enum SecurityModel
    {
        /// <summary>
        /// Explicit values are the SNMP security model numbers; default(SecurityModel) is 0 and
        /// equals no member.
        /// </summary>
        USM = 3,
        TSM = 4
    }


    /// <summary>
    /// Report type.
    /// </summary>
    public enum ReportType
    {
        None,
        AuthenticationFailed,
        UnknownUsername,
        NotInTimeWindow,
        DecryptionFailed,
        UnknownEngineId,
        UnsupportedSecurityLevel
    }


    /// <summary>
    /// Trap name.
    /// </summary>
    public enum TrapName
    {
        /// <summary>
        /// Implicit values 0 to 5 follow the SNMPv1 generic-trap numbering, so order matters.
        /// </summary>
        coldStart,
        warmStart,
        linkDown,
        linkUp,
        authenticationFailure,
        egpNeighborLoss
    }


    /// <summary>
    /// Transport.
    /// </summary>
    public enum Transport
    {
        UDP,
        DTLS,
    }
}
