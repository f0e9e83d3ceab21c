using System;
using QuateTec.SimpleType;

namespace QuateTec
{
    /// <summary>
    /// An inform is an SNMPv2 message sent by an agent to a manager
    /// to notify an event.  Unlike Traps, inform messages can be
    /// logically ordered and require response confirmation from
    /// a manager. The response confirmation mechanism is described in
    /// @"RFC 3416 – Version 2 of the Protocol Operations for the Simple Network Management Protocol".
    /// </summary>
    [Serializable()]
    public class InformMessage : RequestMessage
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sysUpTime"></param>
        /// <param name="oid"></param>
        public InformMessage(long sysUpTime, string oid)
        {
            // Setting Oid before SysUpTime makes Oid fill binding 0 with a placeholder uptime of
            // 0, which SysUpTime then replaces.
            Version = SnmpVersion.Two;
            Oid = oid;
            SysUpTime = sysUpTime;
        }

        /// <summary>
        /// This is the normal public constructor.
        /// </summary>
        /// <param name="requestId">Request Id</param>
        internal InformMessage(int requestId)
            : base(requestId)
        {
        }

        /// <summary>
        /// Indicates this message is an inform message.
        /// </summary>
        internal override AsnTag PduKind
        {
            get { return AsnTag.Inform; }
        }

        /// <summary>
        /// Gets the sys up time of this message.
        /// </summary>
        public long SysUpTime
        {
            get
            {
                // Only binding 0 is checked, every pass; -1 means no unsigned value is there.
                for (int i = 0; i < Variables.Count; i++)
                {
                    // search for sysuptime in trap
                    if (Variables[0].Value is UIntegerBase)
                        return ((UIntegerBase)Variables[0].Value).Value;
                }
                return -1;
            }

            set
            {

                Variable time = new Variable(RequestMessage.sysUpTime, value.ToString());
                // SysUpTime always sits in binding 0, replacing whatever was there.
                if (Variables.Count > 0)
                    Variables[0] = time;
                else Variables.Add(time);
            }
        }


        /// <summary>
        /// Gets the OID (event generator) of this message.
        /// </summary>
        public string Oid
        {
            get
            {
                // search for sysuptime in trap
                if (Variables.Count > 1 && Variables[0].Value is UIntegerBase)
                {
                    return Variables[1].Value.ToString();
                }
                return String.Empty;
            }
            set
            {
                Variable oid = new Variable(RequestMessage.snmpTrapOID, value);
                // Adds a placeholder at binding 0 only when the list is empty, so the OID lands at
                // index 1.
                for (int i = Variables.Count; i < 1; i++)
                    Variables.Add(new Variable(RequestMessage.sysUpTime, "0"));
                if (Variables.Count > 1)
                    Variables[1] = oid;
                else Variables.Add(oid);
            }
        }



        /// <summary>
        /// Encodes this inform message.
        /// The Sysuptime and oid variables need to be set in their proper
        /// positions before the message can be encoded.
        /// </summary>
        public override byte[] Encode()
        {
            // Encoding needs sysUpTime.0 at index 0 and snmpTrapOID.0 at index 1; anything else
            // throws before encoding.
            if (Variables.Count < 2)
                throw new InvalidOperationException("InformMessage must include SysUpTime and TrapOid variables");
            if( Variables[0].Id != sysUpTime.Oid + ".0")
                throw new InvalidOperationException("InformMessage.Variables[0] must be " + sysUpTime.Oid+".0");
            if (Variables[1].Id != snmpTrapOID.Oid + ".0")
                throw new InvalidOperationException("InformMessage.Variables[1] must be " + snmpTrapOID?.ToString()+".0");
            return base.Encode();
        }
    }
}
