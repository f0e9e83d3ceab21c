namespace QuateTec.Trap2
{
  /// <summary>
  /// Delineate and build a warmStart trap2
  /// </summary>
  public class warmStart : Trap2Message
  {
    /// <summary>
    /// The standard identifier for warmStart, differing from coldStart only in its last part.
    /// </summary>
    public const string OidConst = "1.3.6.1.6.3.1.1.5.2";

    /// <summary>
    /// Delineate and build a warmStart trap2
    /// </summary>
    /// <param name="sysUpTime">the current sysUpTime</param>
    public warmStart(long sysUpTime) : base(OidConst, "A warmStart trap signifies that the SNMP entity, supporting a notification originator application, is reinitializing itself such that its configuration is unaltered.", sysUpTime)
    {
    }
  }
}
