using System.Diagnostics.CodeAnalysis;

namespace QuateTec
{
	/// <summary>
	/// Represents the basic SNMP message.
	/// </summary>
	[System.Serializable]
	public abstract class StandardMessage : MessageBase
	{
		/// <summary>
		/// The object identifier of the sysUpTime variable.
		/// </summary>
		internal const string sysUpTimeOid = @"1.3.6.1.2.1.1.3";
		/// <summary>
		/// The object identifier of the snmpEngineID variable.
		/// </summary>
		[SuppressMessage( "Microsoft.Design", "CA1707:IdentifiersShouldNotContainUnderscores", Justification = "This is accurate for SNMP." )]
		internal const string snmpEngineIdOid = @"1.3.6.1.6.3.10.2.1.1";

		/// <summary>
		/// The SNMP message's <see cref="Security"/> data.
		/// </summary>
		public Security Security;
		/// <summary>
		/// Gets the PDU tag of the message.
		/// </summary>
		[SuppressMessage( "Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "This property provides default implementation for derived classes" )]
		internal virtual AsnTag PduKind
		{
			get
			{
				return AsnTag.Uninitialized;
			}
		}

		/// <summary>
		/// A <see cref="MibNode"/> object representing the
		/// iso.org.dod.internet.mgmt.mib-2.system.sysUpTime variable.
		/// </summary>
		internal static readonly MibNode sysUpTime = new MibNode( Usage.Object, sysUpTimeOid, @"TimeTicks", Access.ReadOnly, Status.Mandatory, @"The time (in hundredths of a second) since the network management portion of the system was last re-initialized.", @"sysUpTime", typeof(QuateTec.SimpleType.TimeTicks), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, @"RFC1213-MIB", @"TimeTicks", string.Empty );
		/// <summary>
		/// A <see cref="MibNode"/> object representing the snmpTrapOID variable.
		/// </summary>
		internal static readonly MibNode snmpTrapOID = new MibNode( Usage.Object, @"1.3.6.1.6.3.1.1.4.1", @"OBJECT IDENTIFIER", Access.AccessibleForNotify, Status.Current, @"The authoritative identification of the notification currently being sent. This variable occurs as the second varbind in every SNMPv2-Trap-PDU and InformRequest-PDU.", @"snmpTrapOID", typeof(QuateTec.SimpleType.Id), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, @"RFC1213-MIB", @"OBJECT IDENTIFIER", string.Empty );

		/// <summary>
		/// Create a new V2 request message with VarBind, Error and
		/// RequestID
		/// </summary>
		internal StandardMessage()
		{
			// PduKind is virtual and read from the base constructor, so subclasses must return a
			// constant and not depend on their own field initializers.
			Pdu = new Pdu( PduKind );
			// Slots 0 to 3 are id, error status, error index and the variable list; Id and
			// Variables read them by these positions.
			Pdu.AddValue( new QuateTec.SimpleType.Integer( 0 ) );
			Pdu.AddValue( new QuateTec.SimpleType.Integer( 0 ) );
			Pdu.AddValue( new QuateTec.SimpleType.Integer( 0 ) );
			Pdu.AddValue( new VariableCollection() );
			Security = new Security();
		}

		/// <summary>
		/// Encodes the entire message.
		/// </summary>
		/// <returns>The encoded message.</returns>
		public override byte[] Encode()
		{
			return Encode( false );
		}

		/// <summary>
		/// Encodes the entire message.
		/// </summary>
		/// <param name="fipsMode">If <see langword="true"/> FIPS encryption is used.</param>
		/// <returns>The encoded message.</returns>
		public virtual byte[] Encode( bool fipsMode )
		{
			// Each encode restamps the time, so TimeStamp shows the last encoding rather than
			// creation.
			TimeStamp = System.DateTime.Now;
			switch ( Version )
			{
				case SnmpVersion.One:
				case SnmpVersion.Two:
					return base.Encode();
				case SnmpVersion.Three:
					Security.Pdu = Pdu;
					// Version 3 encoding goes through the security object, which receives the
					// current PDU just before building; only request messages pass true for the
					// first argument.
					m_EncodedMessage = Security.BuildMessage( this is RequestMessage, fipsMode );
					return m_EncodedMessage;
				default:
					return new byte[ 0 ];
			}
		}

		/// <summary>
		/// Gets or sets the transaction identifier.
		/// </summary>
		/// <remarks>This id is used to match responses from a request.</remarks>
		/// <value>Id transaction identifier.</value>
		public int Id
		{
			get
			{
				return Pdu == null ? 0 : ( (QuateTec.SimpleType.Integer)Pdu[ 0 ] ).Value;
			}
			set
			{
				Pdu[ 0 ] = new QuateTec.SimpleType.Integer( value );
			}
		}

		/// <summary>
		/// Local authoritiative engine id.
		/// </summary>
		internal static byte[] localEngineId = { 0x80, 0x00, 0x00, 0x00, 0x06 };
	}

	/// <summary>
	/// A retrieval message used to request a protocol entity's information.
	/// </summary>
	[System.Serializable]
	public class RequestMessage : StandardMessage
	{
		/// <summary>
		/// Creates a new instance of the <see cref="RequestMessage"/> class.
		/// </summary>
		internal RequestMessage()
		{
			// The shared counter is read and incremented atomically, so requests made on
			// different threads at once get distinct ids; it also wraps negative after
			// int.MaxValue.
			int i = System.Threading.Interlocked.Increment( ref s_NextId ) - 1;
			Id = i;
			Security.Id = i;
		}

		/// <summary>
		/// Creates a new instance of the <see cref="RequestMessage"/> class.
		/// </summary>
		internal RequestMessage( int id )
		{
			// Decoded messages keep the id from the wire and do not advance the shared counter.
			Security.Id = Id = id;
		}

		/// <summary>
		/// Gets the value of a request identifier to increment.
		/// </summary>
		[SuppressMessage( "Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "(Need access by other class objects.)" )]
		internal static int s_NextId = 1;
	}

	/// <summary>
	/// A retrieval message used to request a protocol entity's information.
	/// </summary>
	[System.Serializable]
	public class GetMessage : RequestMessage
	{
		/// <summary>
		/// Creates a new instance of the <see cref="GetMessage"/> class.
		/// </summary>
		public GetMessage()
			: base()
		{
		}

		/// <summary>
		/// Creates a new instance of the <see cref="GetMessage"/> class.
		/// </summary>
		/// <param name="id">Message id.</param>
		internal GetMessage( int id )
			: base( id )
		{
		}

		/// <summary>
		/// Overridden to get GetRequest PDU type code.
		/// </summary>
		internal override AsnTag PduKind
		{
			get
			{
				return AsnTag.Get;
			}
		}
	}

	/// <summary>
	/// A message used to retrieve a protocol entity's information according to a
	/// lexicographically ordered list.
	/// </summary>
	[System.Serializable]
	public class GetNextMessage : RequestMessage
	{
		/// <summary>
		/// Create a new instance of the <see cref="GetNextMessage"/> class.
		/// </summary>
		public GetNextMessage()
			: base()
		{
		}

		/// <summary>
		/// Create a new instance of the <see cref="GetNextMessage"/> class.
		/// </summary>
		/// <param name="id">Message id.</param>
		internal GetNextMessage( int id )
			: base( id )
		{
		}

		/// <summary>
		/// Overridden to get GetNextRequest PDU type code.
		/// </summary>
		internal override AsnTag PduKind
		{
			get
			{
				return AsnTag.GetNext;
			}
		}
	}
}
