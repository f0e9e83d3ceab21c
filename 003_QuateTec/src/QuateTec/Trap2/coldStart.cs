namespace QuateTec.Trap2
{
  /// <summary>
  /// Delineate and build a coldStart trap2
  /// </summary>
  public class coldStart : Trap2Message
  {
    /// <summary>
    /// The standard identifier for a coldStart notification, passed to the base message with its
    /// description.
    /// </summary>
    public const string OidConst = "1.3.6.1.6.3.1.1.5.1";

    /// <summary>
    /// Delineate and build a coldStart trap2
    /// </summary>
    /// <param name="sysUpTime">the current sysUpTime</param>
    public coldStart(long sysUpTime) : base(OidConst, "A coldStart trap signifies that the SNMP entity, supporting a notification originator application, is reinitializing itself and that its configuration may have been altered.", sysUpTime)
    {
    }
  }
}
