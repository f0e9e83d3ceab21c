/*
 * Decides, on the authoritative side of SNMPv3, when a report must be returned instead of a normal
 * reply. ProcessAuthoritativeDecodingException turns a failed decode into a report.
 * ProcessAuthoritativeRequestMessage checks a decoded request's engine id, boots and time. Every
 * report these methods return carries this engine's Id, Boots and Time, and each one increments
 * one of the private counters. A null result from either method means no report is due.
 */
namespace QuateTec
{
    public class AuthoritativeEngine
    {
        /// <summary>
        /// Report counters. Each is pre-incremented when used, so the first report of a kind
        /// carries 1, and they only grow for the life of the instance.
        /// </summary>
        private int initCount1;
        private int authenticationErrorCount1;
        private int unknownUsernameCount1;
        private int notInTimeWindowCount1;
        private int decryptionErrorCount1;

        public byte[] Id = System.Text.Encoding.Default.GetBytes("Briderix.PowerSNMP");
        public System.DateTime StartTime = System.DateTime.Now;
        /// <summary>
        /// Seconds elapsed since StartTime, truncated to a whole number; for example, 90.7 seconds
        /// gives 90. It follows DateTime.Now, so a change to the local clock shifts it.
        /// </summary>
        public int Time
        {
            get
            {
                System.TimeSpan diff = System.DateTime.Now.Subtract(StartTime);
                return (int)diff.TotalSeconds;
            }
        }
        public int Boots = 1;
        public readonly System.Collections.Generic.Dictionary<string, Passwords> Users = new System.Collections.Generic.Dictionary<string, Passwords>();

        internal ReportMessage ProcessAuthoritativeDecodingException(DecodingException ex)
        {
            var res = new ReportMessage();
            res.Version = SnmpVersion.Three;
            res.Security.EngineId = this.Id;
            res.Security.EngineBoots = this.Boots;
            res.Security.EngineTime = this.Time;
            res.Security.Id = ex.Id;
            res.Security.Username = ex.Username;

            // Each handled error code adds exactly one counter variable; any other code, such as
            // InvalidSecurityFlag, yields null.
            if (ex.ErrorCode == ErrorCode.UnknownUsername)
            {
                res.Variables.Add(new Variable("1.3.6.1.6.3.15.1.1.3.0", new QuateTec.SimpleType.Integer(this.unknownUsernameCount1 += 1)));
                return res;
            }
            else if (ex.ErrorCode == ErrorCode.AuthenticationFailed)
            {
                res.Variables.Add(new Variable("1.3.6.1.6.3.15.1.1.5.0", new QuateTec.SimpleType.Integer(this.authenticationErrorCount1 += 1)));
                return res;
            }
            else if (ex.ErrorCode == ErrorCode.DecryptionFailed)
            {
                res.Variables.Add(new Variable("1.3.6.1.6.3.15.1.1.6.0", new QuateTec.SimpleType.Integer(this.decryptionErrorCount1 += 1)));
                return res;
            }
            else
            {
                return null;
            }
        }
        internal ReportMessage ProcessAuthoritativeRequestMessage(RequestMessage decodedMessage)
        {
            // A mismatch, including an empty id sent for discovery, returns this engine's Id,
            // Boots and Time so the sender can adopt them.
            if (this.SameId1(decodedMessage.Security.EngineId) == false) /*rfc 3412, chapter 7.4.4 + rfc3411, chapter 5.2.3 */
            {
                decodedMessage.Variables.Clear();
                var res = new ReportMessage(decodedMessage);
                res.Variables.Add(new Variable("1.3.6.1.6.3.15.1.1.4.0", new QuateTec.SimpleType.Integer(this.initCount1 += 1)));
                res.Security.EngineId = this.Id;
                res.Security.EngineTime = this.Time;
                res.Security.EngineBoots = this.Boots;

                return res;
            }

            int timeDifference = System.Math.Abs(this.Time - decodedMessage.Security.EngineTime);

            if (decodedMessage.Security.AuthenticationProtocol != QuateTec.AuthenticationProtocol.None)
            {
                // Only authenticated requests are time-checked. With Time 1000, a request time of
                // 820 differs by 180 and gets a report, while 900 differs by 100 and passes.
                if (decodedMessage.Security.EngineBoots != this.Boots || timeDifference > 150)
                {
                    var res = new ReportMessage(decodedMessage);
                    res.Variables.Clear();
                    res.Variables.Add(new Variable("1.3.6.1.6.3.15.1.1.2.0", new SimpleType.Integer(this.notInTimeWindowCount1 += 1)));
                    if ((decodedMessage.Security.EngineBoots == 0 && decodedMessage.Security.EngineTime == 0) || (decodedMessage.Security.EngineBoots != this.Boots) || timeDifference > 150)
                    {
                        res.Security.EngineTime = this.Time;
                        res.Security.EngineBoots = this.Boots;
                    }
                    return res;
                }
            }

            return null;
        }
        internal bool SameId1(byte[] Id)	{
			// Byte-for-byte comparison; arrays of different length never match.
			if (this.Id.Length != Id.Length)
				return false;
			for (int index = 0; index < Id.Length; index++)
				if (this.Id[index] != Id[index])
					return false;
			return true;
		}
	}
}
