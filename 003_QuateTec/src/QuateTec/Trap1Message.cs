using System;
using QuateTec.SimpleType;
using System.Text;

namespace QuateTec
{
    /// <summary>
    /// A Trap message sent by an <see cref="Agent"/>. 
    /// </summary>
    [Serializable()]
    public class Trap1Message : MessageBase
    {
        /// <summary>
        /// Empty constructor that initializes the Pdu type
        /// to a trap.
        /// </summary>
        public Trap1Message()
        {
            // Slot order enterprise, agent address, generic, specific, timestamp, bindings is what
            // the properties below index into.
            Pdu = new Pdu(AsnTag.Trap);

            Pdu.AddValue(new Id());
            Pdu.AddValue(new IpAddress("0.0.0.0"));
            Pdu.AddValue(new Integer());
            Pdu.AddValue(new Integer());
            Pdu.AddValue(new TimeTicks());
            Pdu.AddValue(new VariableCollection());
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="genericTrap">Generic Trap value</param>
        /// <param name="specificTrap">Specific value</param>
        /// <param name="enterprise">Enterprise ID</param>
        /// <param name="sysUpTime">System uptime</param>
        public Trap1Message(int genericTrap, int specificTrap, string enterprise, long sysUpTime)
        {
            Pdu = new Pdu(AsnTag.Trap);

            // An enterprise string that Id cannot parse fails here.
            Pdu.AddValue(new Id(enterprise));
            Pdu.AddValue(new IpAddress("0.0.0.0"));
            Pdu.AddValue(new Integer(genericTrap));
            Pdu.AddValue(new Integer(specificTrap));
            Pdu.AddValue(new TimeTicks(sysUpTime));
            Pdu.AddValue(new VariableCollection());
        }

        /// <summary>
        /// Standard Object.ToString() override which will give a nice string
        /// representation of the message.
        /// </summary>
        public override string ToString()
        {
            StringBuilder ret = new StringBuilder(base.ToString());
            ret.AppendLine("Agent IP:" + AgentAddress);
            ret.AppendLine("Enterprise: " + Enterprise.ToString());
            ret.AppendLine("Generic Trap: " + GenericTrap.ToString());
            ret.AppendLine("Specific Trap: " + SpecificTrap.ToString());
            return ret.ToString();
        }


        /// <summary>
        /// Agent IP (in dotted-form) of the agent sending the trap.
        /// </summary>
        public string AgentAddress
        {
            // Slot 1; returned as dotted text.
            get { return Pdu[1].ToString(); }
            set { Pdu[1] = new IpAddress(value); }
        }

        /// <summary>
        /// Enterprise type of the message. 
        /// For proprietary enterprise specific Mibs, the value is
        /// typically "1.3.6.1.4.1.[enterprise id].  For example,
        /// Microsoft's enterprise "ID" goes to 311, so references to
        /// Microsoft's enterprise mibs can be found in directory structures
        /// with the "1.3.6.1.4.1.311" prefix.
        /// </summary>
        public string Enterprise
        {
            get { return Pdu[0].ToString(); }
            set { Pdu[0] = new Id(value); }
        }


        /// <summary>
        /// A value representing the generic type of this trap messsage.
        /// If this value is less than 6, refer to RFC1157 for a list of
        /// trap types.
        /// These traps all generally indicate the status of various 
        /// agent tasks.
        /// If the value is 6 or more, the trap message type can be derived
        /// from the <see cref="SpecificTrap"/> property.
        /// The specific trap property in this case is one of the traps
        /// listed in the Mibs specified by the <see cref="Enterprise"/> id.
        /// </summary>
        /// <seealso cref="SpecificTrap"/>
        /// <seealso cref="Enterprise"/>
        public int GenericTrap
        {
            get { return ((Integer)Pdu[2]).Value; }
            set { Pdu[2] = new Integer(value); }
        }


        /// <summary>
        /// A value describing the specific type of trap message.
        /// This value can be interpreted using the <see cref="GenericTrap"/>
        /// property.  If the <see cref="GenericTrap"/> is less than 6, then
        /// the <see cref="SpecificTrap"/> value indicates the type of trap
        /// where as if <see cref="GenericTrap"/> is greater than 5, then
        /// the <see cref="SpecificTrap"/> is a custom trap value listed in one of
        /// the Mibs included in the Enterprise product.
        /// </summary>
        public int SpecificTrap
        {
            get { return ((Integer)Pdu[3]).Value; }
            set { Pdu[3] = new Integer(value); }
        }


        /// <summary>
        /// A Timeticks value indicating the time between the reboot of the
        /// agent and the point where the message was sent.
        /// </summary>
        public long SysUpTime
        {
            get { return ((TimeTicks)Pdu[4]).Value; }
            set { Pdu[4] = new TimeTicks(value); }
        }


        /// <summary>
        /// The <see cref="VariableCollection"/> of additional <see cref="Variable"/>s
        /// associated with the trap.  Some traps, such as the EnterpriseSpecific TrapType,
        /// can have variables associated that are unique to the enterprise Mib.
        /// </summary>
        public override VariableCollection Variables
        {
            // Slot 5 must stay a VariableCollection or the cast throws.
            get { return (VariableCollection)Pdu[5]; }
            set { Pdu[5] = value; }
        }
    }
}
