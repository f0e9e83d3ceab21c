using System;

namespace QuateTec
{

    /// <summary>
    /// The <b>GetBulkMessage</b> class is used when building
    /// and accessing data stored in a SNMP GetBulk messages.
    /// </summary>
    /// <remarks>
    /// This object cannot be used with the SNMPv1 protocol.
    /// </remarks>
    /// <seealso cref="RequestMessage"/>
    /// <seealso cref="GetNextMessage"/>
    /// <seealso cref="Message"/>
    [Serializable()]
    public class GetBulkMessage : RequestMessage
    {
        /// <summary>
        /// Empty constructor.
        /// </summary>
        public GetBulkMessage()
        {
            // GetBulk does not exist in v1, so the version is fixed to two.
            Version = SnmpVersion.Two;
            
        }

        /// <summary>
        /// This is the normal public constructor.
        /// </summary>
        /// <param name="requestId">Request Id</param>
        internal GetBulkMessage(int requestId)
            : base(requestId)
        {
            Version = SnmpVersion.Two;
        }

        /// <summary>
        /// The number of non-repeater variables used during a GetBulk operation.
        /// </summary>
        /// <remarks>
        /// The non repeaters value actually refers to the number
        /// of non-repeater variables in the variable list.
        /// These variables are assumed to be scalar variables,
        /// the ones that are not part of a tree,  and responses are built without repeating.
        /// Repeater variables are part of a defined tree where the variables
        /// in order of a lexigraphical ordering reveal useful consecutive information in a tree.
        /// For example, to repeat a route for equivelant metric paths,
        /// you can GetBulk the routing table with the following parameters:
        /// <code>
        /// GetBulkMessage msg;
        /// msg.NonRepeaters = 0;
        /// msg.Repetitions = 100;
        /// msg.Variables.Add("1.3.6.1.2.1.4.21"); // Routing Table
        /// </code>
        /// </remarks>
        public int NonRepeaters
        {
            // Slot 1 holds non-repeaters; the responder clamps it to the binding count.
            get { return ((QuateTec.SimpleType.Integer)Pdu[1]).Value; }
            set { Pdu[1] = new SimpleType.Integer(value); }
        }

        /// <summary>
        /// The maximum repetitions to make based on the repeaters listed
        /// in the variable list.
        /// </summary>
        /// <remarks>
        /// The GetBulk operation does not check overall size
        /// of the message when defining the maximum repetitions parameter.
        /// Be careful when specifying the GetBulk parameters, if there are
        /// too many variables to process for the defining agent,
        /// the response/request message may not make it back 
        /// the agent, eventually timing out rather than  returning
        /// too big message.
        /// </remarks>
        public int Repetitions
        {
            // Slot 2 holds max-repetitions; the responder treats a negative value as 0.
            get { return ((SimpleType.Integer)Pdu[2]).Value; }
            set { Pdu[2] = new SimpleType.Integer(value); }
        }

        /// <summary>
        /// Indicates this Message is a <see cref="GetBulkMessage"/>.
        /// </summary>
        internal override AsnTag PduKind
        {
            get { return AsnTag.GetBulk; }
        }
    }
}
