using System;
using System.Text;

namespace QuateTec
{
    /// <summary>
    /// A trap version 2 message is a more simple version of the <see cref="Trap1Message"/> format.
    /// It closely follows the standard <see cref="RequestMessage"/> structure and was designed
    /// for future inategration between requests and notifications.
    /// For details on the trap string format see: @"(RFC 3416) Version 2 of
    /// the Protocol Operations for the Simple Network Management Protocol (SNMP)" (December 2002).
    /// </summary>
    [Serializable()]
    public class Trap2Message : StandardMessage
    {
        /// <summary>
        /// A user definable description for the message
        /// </summary>
        public string Description;

        /// <summary>
        /// Indicates this message is a version 2 trap message.
        /// </summary>
        internal override AsnTag PduKind
        {
            get { return AsnTag.Trap2; }
        }

        /// <summary>
        /// Empty constructor
        /// </summary>
        public Trap2Message() : base()
        {
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="oid">OID of the trap</param>
        /// <param name="description">A user definable description for the message</param>
        /// <param name="sysUpTime">Timeticks for object generating the trap</param>
        public Trap2Message(string oid, string description, long sysUpTime) : base()
        {
            Version = SnmpVersion.Two;
            Oid = oid;
            Description = description;
            SysUpTime = sysUpTime;
        }

        /// <summary>
        /// Gets and sets the OID of this trap
        /// </summary>
        public string Oid { get; set; }

        /// <summary>
        /// Gets the uptime of the agent when the trap was generated.
        /// </summary>
        public long SysUpTime { get; set; }

        /// <summary>
        /// Converts a message to a byte array,
        /// which can be transmitted through a network
        /// stream
        /// </summary>
        /// <returns>Byte array representation of the message</returns>
        public override byte[] Encode()
        {
            return Encode(false);
        }

        /// <summary>
        /// Encodes the packet. The SysUpTime and SnmpTrapOid variables are
        /// inserted at the start of the variables while encoding and
        /// removed again afterwards.
        /// </summary>
        public override byte[] Encode(bool fipsMode)
        {
            // Both header bindings exist only while encoding, so Variables holds only user
            // bindings before and after.
            try
            {
                // Add in trapOid and temp variable
                Variables.Insert(0, new Variable(StandardMessage.snmpTrapOID, Oid));
                // Inserted second so sysUpTime ends at index 0 and the trap OID at index 1.
                Variables.Insert(0, new Variable(StandardMessage.sysUpTime, SysUpTime.ToString()));
                return base.Encode(fipsMode);
            }
            finally
            {
                // Runs even when encoding throws, so the two inserted bindings never stay in the
                // list.
                Variables.Remove(base.Variables[0]);
                Variables.Remove(base.Variables[0]);
            }
        }

        /// <summary>
        /// Standard Object.ToString() override which will give a nice string
        /// representation of the message.
        /// </summary>
        public override string ToString()
        {
            StringBuilder ret = new StringBuilder(base.ToString());
            ret.AppendLine("Description:" + Description);
            ret.AppendLine("SysUpTime: " + SysUpTime.ToString());
            ret.AppendLine("OID: " + Oid);
            return ret.ToString();
        }
    }
}
