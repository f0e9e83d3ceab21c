using System;

namespace QuateTec
{
    /// <summary>
    /// A <see cref="ResponseMessage"/> that is used to report status
    /// </summary>
    [Serializable()]
    public class ReportMessage : ResponseMessage
    {
        /// <summary>
        /// Empty constructor
        /// </summary>
        public ReportMessage() : base()
        {
            // Reports exist only from v2 onward, so an empty report starts at version two.
            this.Version = SnmpVersion.Two;
        }
        /// <summary>
        /// Constructor for the report notification
        /// </summary>
        /// <param name="request">
        /// The request that the report is replying to
        /// </param>
        public ReportMessage(RequestMessage request)
            : base(request)
        {

        }

        /// <summary>
        /// Returns the type of report message from the first variable of the report.
        /// Returns <see cref="ReportType.None"/> if the report has no variables
        /// or the first variable is not a known report variable.
        /// </summary>
        public ReportType Type
        {
            get
            {
                // A report with no bindings has type None.
                if (this.Variables.Count != 0)
                {
                    // Matched by exact string, so an id without the trailing .0 instance, or
                    // written in another form, gives None.
                    switch (Variables[0].Id)
                    {
                        case "1.3.6.1.6.3.15.1.1.1.0":
                            return ReportType.UnsupportedSecurityLevel;
                        case "1.3.6.1.6.3.15.1.1.2.0":
                            return ReportType.NotInTimeWindow;
                        case "1.3.6.1.6.3.15.1.1.3.0":
                            return ReportType.UnknownUsername;
                        case "1.3.6.1.6.3.15.1.1.4.0":
                            return ReportType.UnknownEngineId;
                        case "1.3.6.1.6.3.15.1.1.5.0":
                            return ReportType.AuthenticationFailed;
                        case "1.3.6.1.6.3.15.1.1.6.0":
                            return ReportType.DecryptionFailed;
                            
                    }
                }
                return ReportType.None;
            }
        }

        /// <summary>
        /// Indicates this message is a report message.
        /// </summary>
        internal override AsnTag PduKind
        {
            get { return AsnTag.Report; }
        }
    }
}
