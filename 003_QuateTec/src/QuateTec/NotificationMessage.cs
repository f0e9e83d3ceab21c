using System;

namespace QuateTec
{
	/// <summary>
	/// A class for handling SNMP v2 notifications.
	/// </summary>
	public class NotificationMessage : StandardMessage
    {
        public readonly string Description;

		/// <summary>
		/// Gets the TagByte for this message.
		/// </summary>
		internal override TagByte TagByte { get { return TagByte.Notification; } }

		/// <summary>
		/// Constructs and initialises a version 2 notification.
		/// </summary>
		/// <param name="oid">Value passed as the oid.</param>
		/// <param name="description">Value passed as the description.</param>
		public NotificationMessage(string oid, string description)
		{
			// Every notification is sent as version 2; the two fixed variables added next must
			// stay first and in this order, since Encode and the Oid and SysUpTime getters rely on
			// that position.
			this.Version = SnmpVersion.Two;

			// NotificationType has two fixed variables.
			this.Variables.Add(new Variable(NotificationMessage.SysUpTimeOid, MessageBase.SysUpTime.ToString()));
			
			// Copy the oid.
			Variable v = new Variable(NotificationMessage.SnmpTrapOid);
			// The trap oid is carried as an object identifier value, so the string must be a
			// dotted oid such as 1.3.6.1.6.3.1.1.5.1.
			v.Value = new SimpleType.Id(oid);
			this.Variables.Add(v);
            // Description is only held on the object; nothing in this class adds it to the
            // variables or encodes it.
            this.Description = description;
		}
		/// <summary>
		/// Gets the encoded message.
		/// </summary>
		/// <returns></returns>
		public override byte[] Encode()
		{
			// The uptime variable is refreshed at encode time, so each send carries the current
			// uptime rather than the value from construction.
			base.Variables[0].Value = new QuateTec.SimpleType.TimeTicks(MessageBase.SysUpTime);
			return base.Encode();
		}
		/// <summary>
		/// Gets the Oid.
		/// </summary>
		public string Oid
		{
			get
			{
				return (this.Variables as ab.ao).Oid;
			}
		}
		/// <summary>
		/// Gets the SysUpTime.
		/// </summary>
		public long SysUpTime
		{
			get
			{
				return (this.Variables as ab.ao).SysUpTime;
			}
		}
	}

	/// <summary>
	/// Included v2 notifications derived from snmpModules 1.3.6.1.6.3.1.1.5.
	/// </summary>
	namespace Notification
	{
		/// <summary>
		/// v2 coldStart notification type 1.3.6.1.6.3.1.1.5.1
		/// </summary>
		public class coldStart : NotificationMessage
        {
            /// <summary>
            /// These constants are the standard snmpTraps oids; the description strings passed
            /// alongside are informational only.
            /// </summary>
            public const string OidConst = "1.3.6.1.6.3.1.1.5.1";
            public coldStart()
                : base(coldStart.OidConst, "A coldStart trap signifies that the SNMP entity, supporting a notification originator application, is reinitializing itself and that its configuration may have been altered.")
            {
            }
        }

		/// <summary>
		/// v2 warmStart notification type 1.3.6.1.6.3.1.1.5.2
		/// </summary>
		public class warmStart : NotificationMessage
        {
            public const string OidConst = "1.3.6.1.6.3.1.1.5.2";
            public warmStart()
                : base(warmStart.OidConst, "A warmStart trap signifies that the SNMP entity, supporting a notification originator application, is reinitializing itself such that its configuration is unaltered.")
            {
            }
        }

		/// <summary>
		/// v2 authenticationFailure notification type 1.3.6.1.6.3.1.1.5.5
		/// </summary>
		public class authenticationFailure : NotificationMessage
        {
            public const string OidConst = "1.3.6.1.6.3.1.1.5.5";
            public authenticationFailure()
                : base(authenticationFailure.OidConst, "An authenticationFailure trap signifies that the SNMP entity has received a protocol message that is not properly authenticated. While all implementations of SNMP entities MAY be capable of generating this trap, the snmpEnableAuthenTraps object indicates whether this trap will be generated.")
            {
            }
        }
	}
}
