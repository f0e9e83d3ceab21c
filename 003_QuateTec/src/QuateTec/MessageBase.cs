using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Xml.Serialization;

namespace QuateTec
{
	using Briderix.Sockets;

	/// <summary>
	/// Represents the basic SNMP message.
	/// </summary>
	[System.Serializable]
	public abstract class MessageBase
	{
		/// <summary>
		/// Gets the encoded SNMP message.
		/// </summary>
		[SuppressMessage( "Microsoft.Usage", "CA2236:CallBaseClassMethodsOnISerializableTypes", Justification = "Acceptable" )]
		[SuppressMessage( "Microsoft.Usage", "CA2240:ImplementISerializableCorrectly", Justification = "Acceptable" )]
		[SuppressMessage( "Microsoft.Usage", "CA2229:ImplementSerializationConstructors", Justification = "Acceptable (can only deserialize MessageBase, so this is not necessary)." )]
		internal byte[] m_EncodedMessage;

		/// <summary>
		/// An optional data tag.
		/// </summary>
		public object Tag;
		/// <summary>
		/// Internally stored PDU.
		/// </summary>
		internal Pdu Pdu;

		/// <summary>
		/// Gets an error value resultant from a failed incoming communique.
		/// </summary>
		[XmlIgnore]
		public DecodingException DecodingException
		{
			get
			{
				if ( Pdu == null )
				{
					return null;
				}

				return Pdu.DecodingException;
			}
		}

		/// <summary>
		/// Decodes an encoded message.
		/// </summary>
		/// <param name="encodedMessage">The encoded SNMP message.</param>
		/// <param name="origin">The sender's <see cref="System.Net.IPEndPoint"/>.</param>
		/// <param name="requestSecurity">The security information to use.</param>
		/// <param name="entity">Protocol agent or manager entity.</param>
		/// <returns>The decoded message.</returns>
		public static MessageBase Create( Segment encodedMessage, System.Net.IPEndPoint origin, Security requestSecurity, SnmpBase entity )
		{
			// Only origin is checked; a null entity or an empty buffer fails further down when the
			// sequence is parsed or the MIB is read.
			if ( origin == null )
			{
				throw new System.ArgumentNullException( "origin", "origin must not be null" );
			}

			int offset = encodedMessage.Offset;
			// Parsing starts at encodedMessage.Offset in the buffer, matching the later copies.
			Sequence s = new Sequence( encodedMessage.Buffer, ref offset, entity.Mib );
			SnmpVersion v = (SnmpVersion)( (QuateTec.SimpleType.Integer)s[ 0 ] ).Value;
			Security sec = new Security();
			Pdu pdu;
			string community;
			if ( v == SnmpVersion.Three )
			{
				// For version 3 the PDU comes out of the security layer; a null PDU means it could
				// not be produced, such as a discovery exchange, and the raw bytes are returned in
				// a bare RequestMessage.
				sec.DecodeIncoming( s, encodedMessage.Buffer, encodedMessage.Count, origin, requestSecurity, entity );
				if ( sec.Pdu == null )
				{
					RequestMessage r = new RequestMessage();
					r.Security = sec;
					r.Origin = origin;
					r.Version = v;
					r.m_EncodedMessage = new byte[ encodedMessage.Count ];
					System.Array.Copy( encodedMessage.Buffer, encodedMessage.Offset, r.m_EncodedMessage, 0, encodedMessage.Count );
					return r;
				}

				pdu = sec.Pdu;
				// Version 3 has no community, so the field is set empty and ToString skips it for
				// that version.
				community = string.Empty;
			}
			else
			{
				pdu = (Pdu)s[ 2 ];
				byte[] bytes = ( (QuateTec.SimpleType.OctetString)s[ 1 ] ).Value;
				// Community bytes are decoded with the system default code page, so non-ASCII
				// communities can read differently on machines with different settings.
				community = System.Text.Encoding.Default.GetString( bytes, 0, bytes.Length );
			}

			StandardMessage sm = null;
			switch ( pdu.Tag )
			{
				case AsnTag.Get:
					sm = new GetMessage( ( (QuateTec.SimpleType.Integer)pdu[ 0 ] ).Value );
					break;
				case AsnTag.GetNext:
					sm = new GetNextMessage( ( (QuateTec.SimpleType.Integer)pdu[ 0 ] ).Value );
					break;
				case AsnTag.Response:
					sm = new ResponseMessage();
					break;
				case AsnTag.Set:
					sm = new SetMessage( ( (QuateTec.SimpleType.Integer)pdu[ 0 ] ).Value );
					break;
				case AsnTag.Trap:
				{
					Trap1Message trap = null;
					int generic = ( (QuateTec.SimpleType.Integer)pdu[ 2 ] ).Value;
					int specific = ( (QuateTec.SimpleType.Integer)pdu[ 3 ] ).Value;
					string enterprise = ( (QuateTec.SimpleType.Id)pdu[ 0 ] ).ToString();
					long ipAddress = ( (QuateTec.SimpleType.UIntegerBase)pdu[ 4 ] ).Value;
					// Only a specific code of 0 with a generic code of 0 to 5 maps to a named trap
					// class; every other pair, such as generic 6 for enterprise traps, falls back
					// to the general Trap1Message.
					if ( specific == 0 )
					{
						if ( generic == 0 )
						{
							trap = new Trap1.coldStart( enterprise, ipAddress );
						}
						else if ( 1 == generic )
						{
							trap = new Trap1.warmStart( enterprise, ipAddress );
						}
						else if ( 2 == generic )
						{
							trap = new Trap1.linkDown( enterprise, ipAddress );
						}
						else if ( 3 == generic )
						{
							trap = new Trap1.linkUp( enterprise, ipAddress );
						}
						else if ( 4 == generic )
						{
							trap = new Trap1.authenticationFailure( enterprise, ipAddress );
						}
						else if ( 5 == generic )
						{
							trap = new Trap1.egpNeighborLoss( enterprise, ipAddress );
						}
					}

					if ( trap == null )
					{
						trap = new Trap1Message( generic, specific, enterprise, ipAddress );
					}

					VariableCollection trapVariables = pdu[ 5 ] as VariableCollection;
					if ( trapVariables == null )
					{
						// A trap whose variable slot is not a collection yields null rather than a
						// partial message.
						return null;
					}

					trap.Community = community;
					trap.AgentAddress = pdu[ 1 ].ToString();
					// The time value is copied rather than shared so that the new message does not
					// alias a node of the decoded PDU.
					trap.Pdu[ 4 ] = pdu[ 4 ].CreateCopy();
					trap.Variables = trapVariables;
					trap.Origin = origin;
					trap.m_EncodedMessage = new byte[ encodedMessage.Count ];
					System.Array.Copy( encodedMessage.Buffer, encodedMessage.Offset, trap.m_EncodedMessage, 0, encodedMessage.Count );
					// Version-1 traps return early and skip the common assignments below, so
					// Security, Version and Pdu stay as the trap constructor set them.
					return trap;
				}
				case AsnTag.GetBulk:
					sm = new GetBulkMessage( ( (QuateTec.SimpleType.Integer)pdu[ 0 ] ).Value );
					break;
				case AsnTag.Inform:
					sm = new InformMessage( ( (QuateTec.SimpleType.Integer)pdu[ 0 ] ).Value );
					break;
				case AsnTag.Trap2:
				{
					VariableCollection cl = pdu[ 3 ] as VariableCollection;
					// A version-2 trap must carry at least the uptime and trap OID variables, with
					// the second holding a value, or decoding yields null.
					if ( cl == null || cl.Count < 2 || cl[ 1 ].Value == null )
					{
						return null;
					}

					// The uptime stays 0 when the first variable is not an unsigned integer type.
					long sys = 0;
					if ( cl[ 0 ].Value is QuateTec.SimpleType.UIntegerBase )
					{
						sys = ( cl[ 0 ].Value as QuateTec.SimpleType.UIntegerBase ).Value;
					}

					string t = cl[ 1 ].Value.ToString();
					if ( t == "1.3.6.1.6.3.1.1.5.1" )
					{
						sm = new Trap2.coldStart( sys );
					}
					else if ( t == "1.3.6.1.6.3.1.1.5.2" )
					{
						sm = new Trap2.warmStart( sys );
					}
					else if ( t == "1.3.6.1.6.3.1.1.5.5" )
					{
						sm = new Trap2.authenticationFailure( sys );
					}
					else
					{
						sm = new Trap2Message( t, string.Empty, sys );
					}

					// The first two variables (uptime and trap OID) are removed twice at index 0,
					// so only the payload variables stay in Variables; the second call removes
					// what was originally at index 1.
					cl.Remove( cl[ 0 ] );
					cl.Remove( cl[ 0 ] );
				}

				break;
				case AsnTag.Report:
					sm = new ReportMessage();
					break;
			}

			if ( sm == null )
			{
				// Unknown PDU tags give null, not an exception, so callers must check the result.
				return null;
			}

			sm.Security = sec;
			sm.Version = v;
			sm.Pdu = pdu;
			sm.Community = community;
			sm.Origin = origin;
			sm.m_EncodedMessage = new byte[ encodedMessage.Count ];
			System.Array.Copy( encodedMessage.Buffer, encodedMessage.Offset, sm.m_EncodedMessage, 0, encodedMessage.Count );
			return sm;
		}

		/// <summary>
		/// Encodes the message as a community-based (version one or two) message.
		/// </summary>
		/// <returns>
		/// The encoded message, or an empty array for other versions.
		/// </returns>
		public virtual byte[] Encode()
		{
			// The base encoder only handles community-based versions; version 3 gets an empty
			// array here and relies on the override in StandardMessage.
			switch ( Version )
			{
				case SnmpVersion.One:
				case SnmpVersion.Two:
					break;
				default:
					return new byte[ 0 ];
			}

			Sequence s = new Sequence();
			s.Values.Add( new QuateTec.SimpleType.Integer( (int)Version ) );
			s.Values.Add( new QuateTec.SimpleType.OctetString( Community ) );
			s.Values.Add( Pdu );
			m_EncodedMessage = s.Encode();
			return m_EncodedMessage;
		}

		/// <summary>
		/// Gets or sets the sender's <see cref="System.Net.IPEndPoint"/>.
		/// </summary>
		/// <value>Sender IPEndPoint object reference.</value>
		[XmlIgnore]
		public System.Net.IPEndPoint Origin
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the recipent's <see cref="System.Net.IPEndPoint"/>.
		/// </summary>
		/// <value>Recipient IPEndPoint object reference.</value>
		[XmlIgnore]
		public System.Net.IPEndPoint Destination
		{
			get;
			set;
		}

		/// <summary>
		/// The time at which the message was created, sent or received.
		/// </summary>
		public System.DateTime TimeStamp
		{
			get;
			set;
		}

		/// <summary>
		/// The status of the message.
		/// </summary>
		public DeliveryStatus DeliveryStatus
		{
			get;
			set;
		}

		/// <summary>
		/// Displayable data from a <see cref="MessageBase"/>.
		/// </summary>
		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append( @"Message Type: " + GetType().Name );
			if ( this is ReportMessage )
			{
				sb.AppendLine( @" (" + ( ( this as ReportMessage ).Type ).ToString() + @")" );
			}
			else
			{
				sb.AppendLine();
			}

			if ( this is GetBulkMessage )
			{
				sb.AppendLine( @"Non-repeaters: " + ( ( this as GetBulkMessage ).NonRepeaters ).ToString() );
				// The repeater count is derived as Variables minus NonRepeaters; for example, 5
				// variables with 2 non-repeaters prints 3.
				sb.AppendLine( @"Repeaters:     " + ( Variables.Count - ( this as GetBulkMessage ).NonRepeaters ).ToString() );
				sb.AppendLine( @"Reps (rows):   " + ( ( this as GetBulkMessage ).Repetitions ).ToString() );
			}

			if ( DeliveryStatus == DeliveryStatus.None )
			{
				sb.AppendLine( @"Time Created: " + TimeStamp.ToString() );
			}
			else if ( DeliveryStatus == DeliveryStatus.Received )
			{
				sb.AppendLine( @"Time Received: " + TimeStamp.ToString() );
			}
			else
			{
				sb.AppendLine( @"Time Sent: " + TimeStamp.ToString() );
			}

			sb.AppendLine( @"SNMP Version: " + Version.ToString() );
			if ( Origin != null )
			{
				sb.AppendLine( @"Origin Address/Port: " + Origin.ToString() );
			}

			if ( Destination != null )
			{
				sb.AppendLine( @"Destination Address/Port: " + Destination.ToString() );
			}

			if ( Version != SnmpVersion.Three )
			{
				// Community is a public field and can be set to null, in which case this line
				// throws.
				sb.AppendLine( @"Community: " + Community.ToString() );
			}

			if ( this is StandardMessage )
			{
				sb.AppendLine( @"Id: " + ( this as StandardMessage ).Id.ToString() );
				if ( Version == SnmpVersion.Three )
				{
					if ( ( this as StandardMessage ).Security.Model == SecurityModel.USM )
					{
						sb.AppendLine( @"Version 3 USM Security:" );
						sb.AppendLine( @"    Engine Id: " + Security.ToHexString( ( this as StandardMessage ).Security.EngineId ) );
						sb.AppendLine( @"    Engine Time: " + ( this as StandardMessage ).Security.EngineTime.ToString() );
						sb.AppendLine( @"    Engine Boots: " + ( this as StandardMessage ).Security.EngineBoots.ToString() );
						sb.AppendLine( @"    Security Level: " + ( this as StandardMessage ).Security.Level.ToString() );
						sb.AppendLine( @"    UserName: " + ( this as StandardMessage ).Security.User.Name );
						sb.AppendLine( @"    AuthenticationProtocol: " + ( this as StandardMessage ).Security.User.AuthenticationProtocol.ToString() );
						sb.AppendLine( @"    PrivacyProtocol: " + ( this as StandardMessage ).Security.User.PrivacyProtocol.ToString() );
					}
					else
					{
						sb.AppendLine( @"Version 3 TSM Security:" );
						sb.AppendLine( @"    ContextEngineId: " + Security.ToHexString( ( this as StandardMessage ).Security.ContextId ) );
						sb.AppendLine( @"    Security Level: " + ( this as StandardMessage ).Security.Level.ToString() );
					}
				}
			}

			if ( Variables.Count > 0 )
			{
				sb.AppendLine( @"Variable IIDs and Values:" );
			}

			foreach ( Variable v in Variables )
			{
				sb.AppendLine( @"    " + v.ToString() );
			}

			return sb.ToString();
		}

		/// <summary>
		/// Gets the Encoded message for <strong>Test purposes </strong>.
		/// </summary>
		/// <value><see cref="m_EncodedMessage"/>. </value>
		public byte[] EncodedMessage
		{
			get
			{
				return m_EncodedMessage;
			}
		}

		/// <summary>
		/// Gets or sets the collection of variables to be included in the
		/// message.
		/// </summary>
		/// <value>The <see cref="VariableCollection"/>.</value>
		public virtual VariableCollection Variables
		{
			get
			{
				// Slot 3 of the PDU holds the variable collection; this getter returns null when
				// there is no PDU, but the setter assumes one exists.
				return Pdu == null ? null : (VariableCollection)Pdu[ 3 ];
			}
			set
			{
				Pdu[ 3 ] = value;
			}
		}

		/// <summary>
		/// Gets or sets the SNMP protocol version used its message.
		/// </summary>
		/// <value>A <see cref="SnmpVersion"/> SNMP version value.</value>
		/// <remarks>
		/// Value must be SnmpVersion.One when the message is
		/// an instance of <see cref="Trap1Message"/>, otherwise
		/// SnmpVersion.Two or SnmpVersion.Three.
		/// </remarks>
		public SnmpVersion Version
		{
			get
			{
				return m_Version;
			}
			set
			{
				switch ( value )
				{
					case SnmpVersion.One:
						// Bulk, version-2 trap and inform messages have no version-1 form, and a
						// version-1 trap allows only version 1; any other value is stored without
						// a check.
						if ( this is GetBulkMessage || this is Trap2Message || this is InformMessage )
						{
							throw new System.ArgumentException( "SnmpVersion.One cannot be specified for this message." );
						}

						break;
					case SnmpVersion.Two:
					case SnmpVersion.Three:
						if ( this is Trap1Message )
						{
							throw new System.ArgumentException( "Trap1Message.Version must be SnmpVersion.One." );
						}

						break;
				}

				m_Version = value;
			}
		}

		/// <summary>
		/// Gets or sets the SNMP community.
		/// </summary>
		public string Community = @"public";

		/// <summary>
		/// The SNMP api supported SNMP version.
		/// </summary>
		private SnmpVersion m_Version;

		/// <summary>
		/// Initializes a new instance of the <see cref="MessageBase"/> class.
		/// </summary>
		internal MessageBase()
		{
			// Runs before the timestamp is set for every message type, including each subclass,
			// since it is called with the runtime type.
			ProductInfo.EnsureLicensed( GetType() );
			TimeStamp = System.DateTime.Now;
			DeliveryStatus = DeliveryStatus.None;
		}
	}
}
