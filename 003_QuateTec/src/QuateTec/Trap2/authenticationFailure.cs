namespace QuateTec.Trap2
{
  /// <summary>
  /// Delineate and build an authenticationFailure trap2
  /// </summary>
  public class authenticationFailure : Trap2Message
  {
    /// <summary>
    /// The standard identifier for authenticationFailure, whose sending depends on
    /// snmpEnableAuthenTraps.
    /// </summary>
    public const string OidConst = "1.3.6.1.6.3.1.1.5.5";

    /// <summary>
    /// Delineate and build an authenticationFailure trap2
    /// </summary>
    /// <param name="sysUpTime">the current sysUpTime</param>
    public authenticationFailure(long sysUpTime) : base(OidConst, "An authenticationFailure trap signifies that the SNMP entity has received a protocol message that is not properly authenticated. While all implementations of SNMP entities MAY be capable of generating this trap, the snmpEnableAuthenTraps object indicates whether this trap will be generated.", sysUpTime)
    {
    }
  }
}
