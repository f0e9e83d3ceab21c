using System;

namespace QuateTec
{

    /// <summary>
    /// The <b>SetMessage</b> class is used when building
    /// and accessing data stored in a SNMP Set message.
    /// </summary>
    /// <seealso cref="RequestMessage"/>
    /// <seealso cref="Message"/>
    /// <seealso cref="GetMessage"/>
    /// <seealso cref="GetBulkMessage"/>
    [Serializable()]
    public class SetMessage : RequestMessage
    {

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public SetMessage()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="requestId">Request Id</param>
        internal SetMessage(int requestId)
            : base(requestId)
        {
        }

        /// <summary>
        /// Indicates this message is a <see cref="SetMessage"/>.
        /// </summary>
        internal override AsnTag PduKind
        {
            // This tag is what makes the response constructor apply the set instead of a read.
            get { return AsnTag.Set; }
        }
    }
}
