/*
 * Builds and parses SNMPv3 messages, choosing the security level, encoding the header and USM or
 * TSM security parameters, and applying HMAC authentication and DES, TripleDES or AES privacy to
 * the scoped PDU. On send, BuildMessage fills in the level and context from the current state,
 * encrypts before it authenticates, and returns the encoded bytes. On receive, DecodeIncoming
 * reads the header and parameters, picks a User, updates the engine cache, and either fills
 * ContextId, ContextName and Pdu or records a ReportFlag or DecodingException. The encrypt and
 * decrypt helpers and ComputeHmac all read User, EngineId, EngineBoots and EngineTime from the
 * instance, so those must be set before the crypto paths run.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using QuateTec.SimpleType;

namespace QuateTec
{
	/// <summary>
	/// Provides information regarding security as it applies to Messages exchanged by <see cref="SnmpBase">SnmpBase</see> objects.
	/// </summary>
	[Serializable]
	public class Security
	{
		/// <summary>
		/// Holds the max message size read from an incoming header by DecodeIncoming; BuildMessage
		/// always writes a fixed 65535 instead.
		/// </summary>
		private int m_MaxMsgSize;

		/// <summary>
		/// A Decoding Exception or null if no exception occurred.
		/// </summary>
		[XmlIgnore]
		public DecodingException DecodingException { get; private set; }

		/// <summary>
		/// The snmpEngineID is an OctetString that unambiguously identifies an SNMP entity.
		/// By convention it is the "first" SNMP engine to receive a message containing this value.
		/// </summary>
		public byte[] EngineId {
			get { return m_EngineId; }
			set { m_EngineId = value; }
		}

		/// <summary>
		/// Starts empty rather than null, so the Length checks in BuildMessage and DecodeIncoming
		/// work before any engine has been discovered.
		/// </summary>
		private byte[] m_EngineId = new byte[0];

		/// <summary>
		/// The Security.EngineTime variable is not usually set directly but is appropriately updated as a result of SNMP communication.
		/// </summary>
		[XmlIgnore]
		public int EngineTime {
			get { return engineTime; }
			internal set { engineTime = value; }
		}
		/// <summary>
		/// The Security.EngineBoots variable is not usually set directly but is appropriately updated as a result of SNMP communication.
		/// </summary>
		[XmlIgnore]
		public int EngineBoots {
			get { return engineBoots; }
			internal set { engineBoots = value; }
		}

		/// <summary>
		/// The identifier that uniquely identifies an administrtively unique one-to-one correspondence between each Message.Id and each Message.Request (Manager) or Message.Response (Agent) that may be received.
		/// </summary>
		public int Id;

		/// <summary>
		/// The security level to use for a Message object.
		/// </summary>
		public SecurityLevel Level { get; set; }

		/// <summary>
		/// Never null on a new instance; DecodeIncoming may set it to null and then replace it with
		/// a placeholder User when no credentials are found.
		/// </summary>
		private User m_User = new User();

		/// <summary>
		/// Gets/sets the <see cref="User">User</see>.
		/// </summary>
		public User User {
			get { return m_User; }
			set { m_User = value; }
		}

		/// <summary>
		/// Gets/sets the report condition that applies to a Message.
		/// </summary>
		public ReportType ReportFlag { get; set; }

		/// <summary>
		/// Identifies an snmpEngine uniquely and unambiguously within an administrative domain.
		/// </summary>
		public byte[] ContextId = new byte[0];
		/// <summary>
		/// Identifies, together with a contextEngineID value, a particular context. Because a particular context may be realized by different entities at different times, the contextName alone is not enough to unambiguously denote a context.
		/// </summary>
		public byte[] ContextName = new byte[0];

		/// <summary>
		/// The parsed SNMP RFC Pdu (Protocol Data Unit).
		/// </summary>
		internal Pdu Pdu;

		/// <summary>
		/// The security model to use for a Message object.
		/// </summary>
		[XmlIgnore]
		public SecurityModel Model { get; internal set; }

		/// <summary>
		/// Together with XmlIgnore on the properties, this keeps engine time and boots out of both
		/// binary and XML serialization.
		/// </summary>
		[NonSerialized]
		private int engineTime;

		[NonSerialized]
		private int engineBoots;

		/// <summary>
		/// Limits DecryptAes to one retry with the other key expansion algorithm; it is cleared
		/// again before DecryptAes returns.
		/// </summary>
		private bool triedAll;

		/// <summary>
		/// Instantiates a default Security object.
		/// </summary>
		public Security()
		{
			// The defaults describe an unauthenticated USM message with no pending report.
			Level = SecurityLevel.None;
			ReportFlag = ReportType.None;
			Model = SecurityModel.USM;
		}

		/// <summary>
		/// Converts the input to a hexadecimal string in the format xx-xx...xx-xx.
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public static string ToHexString(byte[] bytes)
		{
			// Produces the dash-separated form that the dash branch of ParseHexString reads back,
			// e.g. {0x0A, 0x1B} gives "0A-1B".
			return BitConverter.ToString(bytes);
		}

		/// <summary>
		/// Converts the input hexadecimal string in the format xx-xx...xx-xx to a byte array.
		/// </summary>
		/// <param name="hexString">The hexadecimal string in the format xx-xx...xx-xx.</param>
		/// <returns></returns>
		public static Byte[] ParseHexString(string hexString)
		{
			// Both null and "" map to an empty array rather than throwing.
			if (string.IsNullOrEmpty(hexString)) return new byte[0];
			// The 0x form only checks its length here; its bytes are parsed after the if/else
			// chain. For example "0x0A1B" has 4 digits and yields {0x0A, 0x1B}.
			if (hexString.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				// "0xABC" leaves 3 digits and is rejected, since pairs could not be formed.
				if (hexString.Substring(2).Length % 2 != 0) throw new FormatException("Hex string must have an even number of characters.");
			}
			else if (hexString.Contains("-"))
			{
				// Each dash-separated piece is parsed as a base-16 byte, so "0A-1B" gives {0x0A,
				// 0x1B}.
				var split = hexString.Split('-');
				var results = new byte[split.Length];
				for (var i = 0; i < results.Length; i++)
				{
					results[i] = Convert.ToByte(split[i], 16);
				}
				return results;
			}
			else
			{
				throw new FormatException("Hex string must be of format \"xx-xx...xx-xx\" or start with \"0x\".");
			}

			// Only the 0x branch reaches this point; two hex digits after the prefix produce one
			// byte.
			var bytes = new byte[hexString.Substring(2).Length / 2];
			for (var i = 0; i < bytes.Length; i++)
			{
				bytes[i] = Convert.ToByte(hexString.Substring((i * 2) + 2, 2), 16);
			}

			return bytes;
		}

		/// <summary>
		/// Mutates Level, and possibly ContextId, on this instance as a side effect, so later calls
		/// see the level that was chosen here. Pdu must already be set.
		/// </summary>
		internal byte[] BuildMessage(bool v3, bool FipsMode)
		{
			var user = this.User;
			user.xi();
			// Works on a copy so that clearing or replacing its variable list for discovery does
			// not change this.Pdu.
			var pdu = this.Pdu.CreateCopy() as Pdu;
			// USM without a known engine ID sends an unauthenticated request with an empty
			// variable list.
			if (Model == SecurityModel.USM && (EngineId != null && EngineId.Length == 0 || EngineId == null))
			{
				Level = SecurityLevel.None;
				(pdu.Values[3] as VariableCollection).Clear();
			}
			else if (Model == SecurityModel.TSM && EngineId.Length == 0 && ContextId.Length == 0)
			{
				// TSM with no engine or context sends a Get for a single fixed OID, using the
				// local engine ID as the context.
				Level = SecurityLevel.None;
				ContextId = StandardMessage.localEngineId;
				pdu.SavedTag = AsnTag.Get;
				(pdu.Values[3] as VariableCollection).Clear();
				(pdu.Values[3] as VariableCollection).Add(new Variable("1.3.6.1.6.3.10.2.1.1.0"));
			}
			else if (Model == SecurityModel.USM && EngineBoots == 0 && EngineTime == 0 && this.User.AuthenticationProtocol != AuthenticationProtocol.None)
			{
				// With a known engine but zero boots and time, the message is authenticated but
				// carries no variables.
				Level = SecurityLevel.AuthOnly;
				(pdu.Values[3] as VariableCollection).Clear();
			}
			else if (Model == SecurityModel.USM)
			{
				// Otherwise the level is the one configured on the User.
				Level = this.User.SecurityLevel;
			}
			else if (Model == SecurityModel.TSM && !ByteArrayEqualityComparer.AreEqual(StandardMessage.localEngineId, ContextId))
			{
				// A TSM message whose context is not the local engine is marked AuthPriv.
				Level = SecurityLevel.AuthPriv;
			}

			var flags = new byte[1];
			// In msgFlags, bit 2 is reportable, bit 0 is auth and bit 1 is priv. A reportable
			// AuthPriv message therefore gets 4 | 3 = 7, and a reportable AuthOnly message gets 5.
			flags[0] = (byte)(v3 ? 4 : 0);

			if (Level == SecurityLevel.AuthOnly)
				flags[0] |= 1;
			else if (Level == SecurityLevel.AuthPriv)
				flags[0] |= 3;

			// A message with no context ID falls back to the engine ID, and both fields then refer
			// to the same array.
			if (ContextId.Length == 0)
				ContextId = EngineId;

			var msg = new Sequence();

			// msgVersion 3 is followed by the header, the security parameters and the scoped PDU,
			// in that order, and the indexes used below rely on it.
			msg.AddValue(new Integer(3));

			var msgGlobalData = new Sequence();
			msgGlobalData.AddValue(new Integer(Id));
			msgGlobalData.AddValue(new Integer(65535)); // MAX MESSAGE SIZE
			msgGlobalData.AddValue(new OctetString(flags));
			msgGlobalData.AddValue(new Integer((int)Model));

			msg.AddValue(msgGlobalData);

			var securityParameters = new Sequence();

			// This is 0 for None or an unknown protocol, which leaves the authentication
			// placeholder empty.
			var authCodeLength = GetAuthCodeLength(this.User.AuthenticationProtocol);

			if (Model == SecurityModel.USM)
			{
				securityParameters.AddValue(new OctetString(EngineId));

				securityParameters.AddValue(new Integer(EngineBoots));
				securityParameters.AddValue(new Integer(EngineTime));

				// The user name is left out while the engine is still unknown, matching the
				// discovery case chosen above.
				securityParameters.AddValue(new OctetString(EngineId.Length == 0 ? string.Empty : this.User.Name));
				// This zero-filled placeholder has the same length as the final code, so replacing
				// it later keeps the encoded length and layout unchanged.
				securityParameters.AddValue(new OctetString(Level == SecurityLevel.None ? new byte[0] : new byte[authCodeLength]));

				// The privacy parameters start empty; the AuthPriv branch replaces them with the
				// salt.
				securityParameters.AddValue(new OctetString(new byte[0]));

				// USM parameters travel as a BER sequence wrapped in an OctetString, which is why
				// msg[2] is rebuilt each time securityParameters changes.
				var securityParametersWrapper = new OctetString(securityParameters.Encode());

				msg.AddValue(securityParametersWrapper);
			}
			else if (Model == SecurityModel.TSM)
			{
				// TSM carries an empty security parameters OctetString.
				var tsmSecurityParameters = new OctetString(new byte[0]);
				msg.AddValue(tsmSecurityParameters);
			}

			var unencryptedScopedPdu = new Sequence();
			unencryptedScopedPdu.AddValue(new OctetString(ContextId));
			unencryptedScopedPdu.AddValue(new OctetString(ContextName));
			unencryptedScopedPdu.AddValue(pdu);

			// Models other than USM and TSM get no scoped PDU at all.
			if (Model != SecurityModel.USM)
			{
				if (Model == SecurityModel.TSM)
					msg.AddValue(unencryptedScopedPdu);
			}
			else switch (Level)
				{
					case SecurityLevel.None:
						msg.AddValue(unencryptedScopedPdu);
						break;
					// The MAC is computed over the whole encoded message with the zeroed
					// placeholder in place, then truncated to authCodeLength and written into slot
					// 4.
					case SecurityLevel.AuthOnly:
						msg.AddValue(unencryptedScopedPdu);

						var authCodeOnly = new byte[authCodeLength];

						var msgBytesOnly = msg.Encode();
						// Here the key argument is User.xj(EngineId), and the zero-filled buffer
						// is passed so that ComputeHmac can search for the placeholder.
						var hashOnly = ComputeHmac(this.User.xj(EngineId), msgBytesOnly, msgBytesOnly.Length, authCodeOnly);

						var authParamOnly = new byte[authCodeLength];
						Array.Copy(hashOnly, 0, authParamOnly, 0, authCodeLength);
						securityParameters[4] = new OctetString(authParamOnly);
						// The wrapper is rebuilt because msg[2] holds the encoded bytes, not the
						// sequence itself.
						msg[2] = new OctetString(securityParameters.Encode());
						break;
					// The order matters: encrypt first, store the salt, and only then compute the
					// MAC, so that the MAC covers both the salt and the ciphertext.
					case SecurityLevel.AuthPriv:
						byte[] salt = null;
						var encBytes = unencryptedScopedPdu.Encode();
						// The salt starts as null, so the encrypt helper generates a fresh one and
						// hands it back through the ref parameter.
						var encryptedScopedPduOctetString = new OctetString(EncryptPdu(encBytes, ref salt, FipsMode));
						msg.AddValue(encryptedScopedPduOctetString);
						securityParameters[5] = new OctetString(salt);
						msg[2] = new OctetString(securityParameters.Encode());

						// No search value is passed here because the slot still holds the zero
						// placeholder from the initial build.
						var msgBytesPriv = msg.Encode();
						var hashPriv = ComputeHmac(this.User.xj(EngineId), msgBytesPriv, msgBytesPriv.Length, null);
						var authParamPriv = new byte[authCodeLength];
						Array.Copy(hashPriv, 0, authParamPriv, 0, authCodeLength);
						// Writing in the truncated code leaves the length unchanged, so the MAC
						// stays valid for the final bytes.
						securityParameters[4] = new OctetString(authParamPriv);
						msg[2] = new OctetString(securityParameters.Encode());
						break;
				}

			return msg.Encode();
		}

		/// <summary>
		/// Builds the engine cache key "address:port"; for example, address A and port 161 give
		/// "A:161". A null Address yields ":161".
		/// </summary>
		internal static string EndpointKey(IPEndPoint endpoint)
		{
			lock (getEngineKeyLock)
			{
				return string.Format((endpoint.Address?.ToString() ?? null) + ":" + endpoint.Port.ToString());
			};
		}

		private static object getEngineKeyLock = new object();

		/// <summary>
		/// message must already be decoded. Index 1 is the header sequence (id, max size, flags,
		/// model), index 2 is the security parameters OctetString and index 3 is the scoped PDU or
		/// its ciphertext. msgBytes and offset are used for MAC verification; x, when non-null,
		/// supplies the user to adopt, and y supplies the MIB, caches and role.
		/// </summary>
		internal void DecodeIncoming(Sequence message, byte[] msgBytes, int offset, IPEndPoint v, Security x, SnmpBase y)
		{
			var v3Sequence = (Sequence)message[1];
			Id = ((Integer)v3Sequence[0]).Value;
			var maxMessageSize = ((Integer)v3Sequence[1]).Value;
			this.m_MaxMsgSize = maxMessageSize;

			var flags = ((OctetString)v3Sequence[2]).Value;
			Model = (SecurityModel)((Integer)v3Sequence[3]).Value;

			// Only bits 0 and 1 are read. A value of 2 matches none of these branches and leaves
			// Level as it was.
			if ((flags[0] & 3) == 0) Level = SecurityLevel.None;
			else if ((flags[0] & 3) == 1) Level = SecurityLevel.AuthOnly;
			else if ((flags[0] & 3) == 3) Level = SecurityLevel.AuthPriv;

			var securityParametersBytes = ((OctetString)message[2]).Value;

			var username = string.Empty;
			Sequence securityParameters = null;
			var seqLen = 0;
			// Only USM parameters are parsed; every other model goes straight to reading an
			// unencrypted scoped PDU.
			if (Model == SecurityModel.USM)
			{
				securityParameters = new Sequence(securityParametersBytes, ref seqLen, y.Mib);

				EngineId = ((OctetString)securityParameters[0]).Value;

				EngineBoots = ((Integer)securityParameters[1]).Value;
				EngineTime = ((Integer)securityParameters[2]).Value;

				var usernameBytes = ((OctetString)securityParameters[3]).Value;

				// Decodes the name with the platform default encoding; the result is used for user
				// lookups and error reports.
				username = Encoding.Default.GetString(usernameBytes, 0, usernameBytes.Length);

				// Clearing the user lets the branches below decide which one applies; if none sets
				// it, a placeholder User is created further down.
				m_User = null;

				// When x is given, its User is adopted and the sender's engine values are recorded
				// in the cache for this endpoint.
				if (x != null)
				{
					m_User = x.User;
					// A user without an engine ID takes the one the peer just reported.
					if (m_User.EngineId.Length == 0)
						m_User.EngineId = EngineId;

					// An existing cache entry is updated in place; otherwise a new Engine entry is
					// added under the same key.
					if (y.Security.EngineCache.TryGetValue(EndpointKey(v), out Engine engine))
					{
						engine.Boots = EngineBoots;
						engine.Id = EngineId;
						engine.Time = EngineTime;
					}
					else
					{
						y.Security.EngineCache[EndpointKey(v)] = new Engine(EngineId, EngineBoots, EngineTime);
					}
				}
				else if (EngineId.Length == 0)
				{
					// An empty engine ID from the peer calls for an unknown-engine report.
					ReportFlag = ReportType.UnknownEngineId;
				}
				else if (ByteArrayEqualityComparer.AreEqual(EngineId, y.Security.AuthoritativeEngine.Id)) // Communicating with a local proxy
				{
					// A failed TryGetValue leaves m_User null, so the placeholder path below runs.
					if (y.Security.AuthoritativeEngine.Users.TryGetValue(username, out m_User))
					{
						// Authenticated messages must match the local boots exactly, and their
						// time may differ by at most 150. For example, a local time of 1000
						// against a received 1200 triggers NotInTimeWindow.
						if (Level != SecurityLevel.None && (EngineBoots != y.Security.AuthoritativeEngine.Boots || Math.Abs(y.Security.AuthoritativeEngine.Time - EngineTime) > 150))
						{
							ReportFlag = ReportType.NotInTimeWindow;
						}
					}
					else
					{
						ReportFlag = ReportType.UnknownUsername;
					}
				}
				else if (y is Manager)
				{
					// A manager looks up trap credentials by engine ID and name; a null result
					// leads to the placeholder user.
					User = y.Security.TrapUsers.FindUser(EngineId, username);
				}
				else if (y is Agent)
				{
					ReportFlag = ReportType.UnknownEngineId;
					User = new User(username);
					// An agent facing an unknown engine stops here, so no Pdu or context is
					// decoded from this message.
					return;
				}

				// userExists records whether real credentials were found, as opposed to a
				// placeholder created only to carry the name.
				var userExists = true;

				if (this.User == null)
				{
					userExists = false;
					this.User = new User(username);
				}

				var authenticationParametersBytes = ((OctetString)securityParameters[4]).Value;
				var privacyParametersBytes = ((OctetString)securityParameters[5]).Value;

				// A level mismatch is reported only when no earlier report has been set.
				if (userExists && this.User.SecurityLevel != Level && ReportFlag == ReportType.None)
				{
					ReportFlag = ReportType.UnsupportedSecurityLevel;
				}

				switch (Level)
				{
					case SecurityLevel.None:
						var unencryptedScopedPdu = (Sequence)message[3];
						ContextId = ((OctetString)unencryptedScopedPdu[0]).Value;
						ContextName = ((OctetString)unencryptedScopedPdu[1]).Value;
						this.Pdu = (Pdu)unencryptedScopedPdu[2];

						break;
					case SecurityLevel.AuthOnly:
						// Without credentials the MAC cannot be checked, so the PDU is not read.
						if (!userExists)
						{
							this.DecodingException = new DecodingException(ErrorCode.MissingUserCredentials, "Missing user credentials. See DecodingException.Username for the required user name.", null, msgBytes, 0, v, Id, username);
							ReportFlag = ReportType.UnknownUsername;
							break;
						}
						var unencryptedWrappedScopedPduAuthOnly = (Sequence)message[3];
						ContextId = ((OctetString)unencryptedWrappedScopedPduAuthOnly[0]).Value;
						ContextName = ((OctetString)unencryptedWrappedScopedPduAuthOnly[1]).Value;
						this.Pdu = (Pdu)unencryptedWrappedScopedPduAuthOnly[2];

						// offset is passed as the byte count, so the MAC covers the first offset
						// bytes of msgBytes.
						var verification0 = VerifyAuthentication(msgBytes, offset, authenticationParametersBytes);

						if (!verification0 && ReportFlag == ReportType.None)
						{
							ReportFlag = ReportType.AuthenticationFailed;
						}

						break;
					case SecurityLevel.AuthPriv:
						// Unlike AuthOnly, this path does not set a ReportFlag.
						if (!userExists)
						{
							this.DecodingException = new DecodingException(ErrorCode.MissingUserCredentials, "Missing user credentials. See DecodingException.Username for the required user name.", null, msgBytes, 0, v, Id, username);
							break;
						}

						// The MAC is checked before decryption, and a failure throws instead of
						// only setting a report.
						var verification = VerifyAuthentication(msgBytes, offset, authenticationParametersBytes);

						if (!verification && ReportFlag == ReportType.None)
						{
							ReportFlag = ReportType.AuthenticationFailed;
							throw new DecodingException(ErrorCode.AuthenticationFailed, $"Failed to authenticate message with User <{User.Name}>.", msgBytes, 0, v, Id, username);
						}

						var encryptedScopedPduOctetString = (OctetString)message[3];
						try
						{
							// Decryption uses the privacy parameters, which hold the salt, and the
							// FIPS setting of y.
							var decryptedBytes = DecryptPdu(encryptedScopedPduOctetString.Value, encryptedScopedPduOctetString.m_Length, privacyParametersBytes, y.FipsMode);

							if (decryptedBytes.Length == 0 || decryptedBytes[0] != 48) //0x30 -> Sequence
							{
								throw new DecodingException(ErrorCode.DecryptionFailed, $"Failed to decrypt encrypted PDU with User <{User.Name}>.", msgBytes, 0, v, Id, username);
							}

							// seqLen is reset because it still holds the length from parsing the
							// security parameters.
							seqLen = 0;
							var decryptedPduSequence = new Sequence(decryptedBytes, ref seqLen, y.Mib);

							ContextId = ((OctetString)decryptedPduSequence[0]).Value;
							ContextName = ((OctetString)decryptedPduSequence[1]).Value;
							this.Pdu = (Pdu)decryptedPduSequence[2];
						}
						catch (DecodingException)
						{
							// Decoding failures raised inside the try, including the non-sequence
							// check above, are reported as authentication failures and rethrown.
							ReportFlag = ReportType.AuthenticationFailed;
							throw;
						}
						catch (Exception e)
						{
							// Any other exception is stored rather than thrown, and the report is
							// set only if none was already pending.
							if (ReportFlag == ReportType.None)
							{
								ReportFlag = ReportType.DecryptionFailed;
							}
							this.DecodingException = new DecodingException(ErrorCode.DecryptionFailed, "Unknown decryption failure.", e, msgBytes, 0, v, Id, this.User.Name);
						}
						break;
					default:
						// An earlier DecodingException takes precedence over the invalid-flags
						// one.
						if (this.DecodingException == null)
						{
							this.DecodingException = new DecodingException(ErrorCode.InvalidSecurityFlag, "The Message contains an invalid set of Security Flags", msgBytes, seqLen, v, Id, this.User.Name);
						}
						break;
				}
			}
			else
			{
				// For non-USM models the scoped PDU is read unencrypted.
				var unencryptedScopedPdu = (Sequence)message[3];
				ContextId = ((OctetString)unencryptedScopedPdu[0]).Value;
				ContextName = ((OctetString)unencryptedScopedPdu[1]).Value;
				this.Pdu = (Pdu)unencryptedScopedPdu[2];
			}
		}

		/// <summary>
		/// Gives the truncated MAC length for each protocol: 12 bytes for MD5 and SHA-1, up to 48
		/// for SHA-512. None and unknown values give 0.
		/// </summary>
		private int GetAuthCodeLength(AuthenticationProtocol a)
		{
			switch (a)
			{
				case AuthenticationProtocol.Md5:
				case AuthenticationProtocol.Sha:
					return 12;
				case AuthenticationProtocol.Sha224:
					return 16;
				case AuthenticationProtocol.Sha256:
					return 24;
				case AuthenticationProtocol.Sha384:
					return 32;
				case AuthenticationProtocol.Sha512:
					return 48;
				default:
					return 0;
			}
		}

		/// <summary>
		/// Computes an HMAC over the first o bytes of b, keyed by a. If v is non-null, the first
		/// occurrence of v's first authCodeLength bytes in the padded input is zeroed before
		/// hashing, so a received MAC can be checked as if its slot were still the placeholder.
		/// </summary>
		private byte[] ComputeHmac(byte[] a, byte[] b, int o, byte[] v)
		{
			var authCodeLength = GetAuthCodeLength(this.User.AuthenticationProtocol);

			// These are the hash block sizes: 128 bytes for SHA-384 and SHA-512, 64 bytes for the
			// others.
			int blocklen = this.User.AuthenticationProtocol == AuthenticationProtocol.Sha512 || this.User.AuthenticationProtocol == AuthenticationProtocol.Sha384 ? 128 : 64;

			var newkey0 = new byte[blocklen];
			// The key is zero-padded to the block length; a key longer than blocklen makes CopyTo
			// throw.
			a.CopyTo(newkey0, 0);
			var innerkey = new byte[blocklen];

			// These are the standard HMAC inner (0x36) and outer (0x5C) pads.
			for (var i = 0; i < blocklen; i++)
			{
				innerkey[i] = (byte)(newkey0[i] ^ 0x36);
			}

			var outerkey = new byte[blocklen];

			for (var i = 0; i < blocklen; i++)
			{
				outerkey[i] = (byte)(newkey0[i] ^ 0x5C);
			}

			// h1 holds the inner pad followed by the first o bytes of the message.
			var h1 = new byte[blocklen + o];

			innerkey.CopyTo(h1, 0);
			Array.Copy(b, 0, h1, blocklen, o);

			//Reset auth code to 0 before hashing
			if (v != null)
			{
				// The scan starts at index 0, so it also covers the pad bytes in front of the
				// message.
				for (var i = 0; i < h1.Length - authCodeLength; i++)
				{
					var foundIndex = 0;
					for (var j = 0; j < authCodeLength; j++)
					{
						if (h1[i + j] != v[j])
							break;
						foundIndex = j;
					}
					// foundIndex reaches authCodeLength - 1 only when every byte compared equal.
					if (foundIndex == authCodeLength - 1)
					{
						for (var j = 0; j < authCodeLength; j++)
						{
							h1[i + j] = 0;
						}
						break;
					}
				}
			}

			// MD5 is handled with the platform MD5 class and returns the full 16-byte digest;
			// callers truncate it.
			if (this.User.AuthenticationProtocol == AuthenticationProtocol.Md5)
			{
				using (var authHmac = MD5.Create())
				{
					// Inner hash of pad and message, then outer hash of outer pad and inner hash.
					var hash1 = authHmac.ComputeHash(h1);

					var h2 = new byte[hash1.Length + outerkey.Length];

					outerkey.CopyTo(h2, 0);
					hash1.CopyTo(h2, outerkey.Length);

					return authHmac.ComputeHash(h2);
				}
			}

			CryptoHelper.anc(true);

			// Every other protocol uses a hash provider chosen per protocol from DigestOids.
			HashProvider<DigestOids.DigestOid> hashf = null;
			HashTransform<Hash> hmfunct = null;

			switch (this.User.AuthenticationProtocol)
			{
				case AuthenticationProtocol.Sha:
					hashf = CryptoHelper.ani<HashProvider<DigestOids.DigestOid>>(DigestOids.bfl);
					hmfunct = hashf.__n7d3e0822be61a1e8ee3f13ba();
					break;
				case AuthenticationProtocol.Sha224:
					hashf = CryptoHelper.ani<HashProvider<DigestOids.DigestOid>>(DigestOids.bfh);
					hmfunct = hashf.__n7d3e0822be61a1e8ee3f13ba();
					break;
				case AuthenticationProtocol.Sha256:
					hashf = CryptoHelper.ani<HashProvider<DigestOids.DigestOid>>(DigestOids.bfi);
					hmfunct = hashf.__n7d3e0822be61a1e8ee3f13ba();
					break;
				case AuthenticationProtocol.Sha384:
					hashf = CryptoHelper.ani<HashProvider<DigestOids.DigestOid>>(DigestOids.bfj);
					hmfunct = hashf.__n7d3e0822be61a1e8ee3f13ba();
					break;
				case AuthenticationProtocol.Sha512:
					hashf = CryptoHelper.ani<HashProvider<DigestOids.DigestOid>>(DigestOids.bfk);
					hmfunct = hashf.__n7d3e0822be61a1e8ee3f13ba();
					break;
				// None reaches here because only MD5 returned earlier, so it also throws.
				default:
					throw new NotImplementedException("Unknown AuthenticationProtocol: " + this.User.AuthenticationProtocol.ToString());
			}

			// The stream is closed before the digest is read so that all of h1 is included.
			var hmstream = hmfunct.bmz;
			hmstream.Write(h1, 0, h1.Length);
			hmstream.Close();
			var innerhash = hmfunct.__na6894668f1efaa422f1e68b0().__ne224790a925abe47c0bf7a1e();

			// The outer input is the outer pad followed by the inner digest.
			var outerInput = new byte[innerhash.Length + outerkey.Length];
			outerkey.CopyTo(outerInput, 0);
			innerhash.CopyTo(outerInput, outerkey.Length);

			// A fresh transform is taken so the outer hash does not continue the inner one's
			// state.
			hmfunct = hashf.__n7d3e0822be61a1e8ee3f13ba();
			hmstream = hmfunct.bmz;
			hmstream.Write(outerInput, 0, outerInput.Length);
			hmstream.Close();
			return hmfunct.__na6894668f1efaa422f1e68b0().__ne224790a925abe47c0bf7a1e();
		}

		/// <summary>
		/// Returns true when the array is non-empty and its first byte is 48 (0x30, a BER
		/// sequence); the loop body always returns on its first pass.
		/// </summary>
		private bool StartsWithSequence(byte[] a)
		{
			var count = a.Length;
			while (count != 0 && a[0] == 48) { return true; }
			return false;
		}

		/// <summary>
		/// Decrypts the first b bytes of a with salt o, choosing the cipher from
		/// User.PrivacyProtocol. v enables the FIPS check.
		/// </summary>
		internal byte[] DecryptPdu(byte[] a, int b, byte[] o, bool v)
		{
			if (v)
			{
				// In FIPS mode this rejects DES, no privacy, MD5 and no authentication before any
				// key work is done.
				if (this.User.PrivacyProtocol == PrivacyProtocol.Des || this.User.PrivacyProtocol == PrivacyProtocol.None || this.User.AuthenticationProtocol == AuthenticationProtocol.Md5 || this.User.AuthenticationProtocol == AuthenticationProtocol.None)
					throw new Exception("FIPS");
			}

			// A user without an engine ID takes this message's engine ID before the key is
			// computed.
			if (this.User.EngineId.Length == 0)
				this.User.EngineId = EngineId;

			switch (this.User.PrivacyProtocol)
			{
				case PrivacyProtocol.Des:
					return DecryptDes(a, b, o);
				case PrivacyProtocol.TripleDes:
					return DecryptTripleDes(a, b, o);
				case PrivacyProtocol.Aes128:
					return DecryptAes(a, b, o, 128, this.User.AesKeyExpansionAlgorithm);
				case PrivacyProtocol.Aes192:
					return DecryptAes(a, b, o, 192, this.User.AesKeyExpansionAlgorithm);
				case PrivacyProtocol.Aes256:
					return DecryptAes(a, b, o, 256, this.User.AesKeyExpansionAlgorithm);
				case PrivacyProtocol.None:
					throw new InvalidOperationException("Unable to Decrypt with PrivacyProtocol set to None.");
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Encrypts a and returns the ciphertext. The salt goes in and out through b: a null or
		/// wrong-length salt is replaced with a fresh one.
		/// </summary>
		internal byte[] EncryptPdu(byte[] a, ref byte[] b, bool v)
		{
			if (v)
			{
				// The FIPS check lists every offending algorithm in the message. For example, DES
				// with MD5 names both on separate lines.
				if (this.User.PrivacyProtocol == PrivacyProtocol.Des || this.User.AuthenticationProtocol == AuthenticationProtocol.Md5)
				{
					string mssg = String.Empty;
					if (this.User.PrivacyProtocol == PrivacyProtocol.Des)
						mssg = string.Concat(mssg, "\r\nPrivacy Protocol: DES");
					if (this.User.AuthenticationProtocol == AuthenticationProtocol.Md5)
						mssg = string.Concat(mssg, "\r\nAuthentication Protocol: MD5");
					throw new InvalidOperationException("FIPS 140-2 compliant mode is enabled but the following non-compliant algorithms were attempted:" + mssg);
				}
			}

			if (this.User.EngineId.Length == 0)
				this.User.EngineId = EngineId;

			switch (this.User.PrivacyProtocol)
			{
				case PrivacyProtocol.Des:
					return EncryptDes(a, ref b);
				case PrivacyProtocol.TripleDes:
					return EncryptTripleDes(a, ref b);
				case PrivacyProtocol.Aes128:
					return EncryptAes(a, ref b, 128);
				case PrivacyProtocol.Aes192:
					return EncryptAes(a, ref b, 192);
				case PrivacyProtocol.Aes256:
					return EncryptAes(a, ref b, 256);
				case PrivacyProtocol.None:
					throw new InvalidOperationException("Unable to Encrypt with PrivacyProtocol set to None!");
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Uses bytes 0–7 of the User.xp(EngineId) result as the DES key and bytes 8–15 as a pre-IV
		/// that is XORed with the 8-byte salt o. It uses CBC with zero padding.
		/// </summary>
		internal byte[] DecryptDes(byte[] a, int b, byte[] o)
		{
			var des = DES.Create();

			byte[] key = User.xp(EngineId);
			byte[] desKey = new byte[8];
			Array.Copy(key, 0, desKey, 0, 8);
			byte[] IV = new byte[8];
			Array.Copy(key, 8, IV, 0, 8);

			// o must hold at least 8 bytes, or indexing throws.
			for (var i = 0; i < 8; i++)
			{
				IV[i] = (byte)(IV[i] ^ o[i]);
			}

			des.Key = desKey;
			des.IV = IV;
			des.Mode = CipherMode.CBC;
			des.Padding = PaddingMode.Zeros;

			var decryptor = des.CreateDecryptor();

			var output = new MemoryStream();
			var des3Stream = new CryptoStream(output, decryptor, CryptoStreamMode.Write);
			// Only the first b bytes are decrypted, so any trailing bytes in a are ignored.
			des3Stream.Write(a, 0, b);
			des3Stream.FlushFinalBlock();
			des3Stream.Close();

			return output.ToArray();
		}

		/// <summary>
		/// Uses the same key split and IV derivation as DecryptDes, so a salt returned here lets
		/// DecryptDes reproduce the IV.
		/// </summary>
		internal byte[] EncryptDes(byte[] a, ref byte[] b)
		{
			var des = DES.Create();

			byte[] key = User.xp(EngineId);
			byte[] desKey = new byte[8];
			Array.Copy(key, 0, desKey, 0, 8);
			byte[] IV = new byte[8];
			Array.Copy(key, 8, IV, 0, 8);

			// An 8-byte salt supplied by the caller is reused; anything else is replaced with 8
			// random bytes.
			if (b == null || b.Length != 8)
			{
				b = new byte[8];
				new RNGCryptoServiceProvider().GetBytes(b);
			}

			// Zero padding rounds the output up to a multiple of 8, so a 13-byte input gives 16
			// bytes.
			for (var i = 0; i < 8; i++)
			{
				IV[i] = (byte)(IV[i] ^ b[i]);
			}

			des.Key = desKey;
			des.IV = IV;
			des.Mode = CipherMode.CBC;
			des.Padding = PaddingMode.Zeros;

			var encryptor = des.CreateEncryptor();

			var output = new MemoryStream();
			var des3Stream = new CryptoStream(output, encryptor, CryptoStreamMode.Write);
			des3Stream.Write(a, 0, a.Length);
			des3Stream.FlushFinalBlock();
			des3Stream.Close();

			return output.ToArray();
		}

		/// <summary>
		/// Decrypts with AES in CFB-128, using a key truncated to v/8 bytes and an IV built from
		/// boots, time and salt o. x selects the key expansion algorithm passed to User.xq.
		/// </summary>
		internal byte[] DecryptAes(byte[] a, int b, byte[] o, int v, KeyExpansionAlgorithm x)
		{
			CryptoHelper.anc(true);

			byte[] key = User.xq(EngineId, x);

			// For example, v = 192 takes the first 24 bytes of the expanded key.
			var neededlength = v / 8;

			byte[] localizedKey = new byte[neededlength];

			var fromIndex = 0;
			var toIndex = 0;
			var copylength = neededlength;

			Array.Copy(key, fromIndex, localizedKey, toIndex, copylength);

			CipherTransform aesTransform = CryptoHelper.anh<CipherTransform>(new FipsAes.AesKey(localizedKey));

			var tbits = BitConverter.GetBytes(EngineBoots);
			var ebits = BitConverter.GetBytes(EngineTime);
			// The IV is 4 boots bytes, then 4 time bytes, then the 8 salt bytes. Reversing
			// BitConverter's output gives big-endian order on little-endian hosts, so boots = 1
			// becomes 00 00 00 01.
			var iv = new byte[]{
			tbits[3],
			tbits[2],
			tbits[1],
			tbits[0],
			ebits[3],
			ebits[2],
			ebits[1],
			ebits[0],
			o[0],
			o[1],
			o[2],
			o[3],
			o[4],
			o[5],
			o[6],
			o[7],
		};

			var aesDecInput = new MemoryStream(a);
			FipsAes.AesBlockMode aesIV = FipsAes.Cfb128Mode.CreateFromBytes(iv);
			CipherResult output = ((CipherContext<CipherProcessor<CipherEngine>>)aesTransform.__n924239a4f238acb76e946436<FipsAes.AesBlockMode>(aesIV)).__n17f1d30c5d259c8cf0f1f7c6(aesDecInput);
			var output2 = new MemoryStream();
			using (var stream = output.bmk)
			{
				stream.CopyTo(output2);
			}

			var vx = output2.ToArray();

			// Output that is not a BER sequence triggers one retry with the other expansion
			// algorithm. The switch reads the User's setting, not x.
			if ((vx.Length == 0 || vx[0] != 48) && !triedAll)
			{
				switch (this.User.AesKeyExpansionAlgorithm)
				{
					case KeyExpansionAlgorithm.Blumenthall:
						triedAll = true;
						return DecryptAes(a, b, o, v, KeyExpansionAlgorithm.Reeder);
					case KeyExpansionAlgorithm.Reeder:
						triedAll = true;
						return DecryptAes(a, b, o, v, KeyExpansionAlgorithm.Blumenthall);
				}
			}
			// Reset so the next call gets its own retry; this also runs inside the recursive call
			// before it returns.
			triedAll = false;
			return vx;
		}

		/// <summary>
		/// AES-CFB128 encryption with the key taken from User.xp(EngineId) and truncated to o/8
		/// bytes. The salt in b is reused if it is 8 bytes, otherwise replaced with random bytes.
		/// </summary>
		internal byte[] EncryptAes(byte[] a, ref byte[] b, int o)
		{
			CryptoHelper.anc(true);

			byte[] key = User.xp(EngineId);

			var neededlength = o / 8;

			byte[] localizedKey = new byte[neededlength];

			var fromIndex = 0;
			var toIndex = 0;
			var copylength = neededlength;

			Array.Copy(key, fromIndex, localizedKey, toIndex, copylength);

			CipherTransform aesTransform = CryptoHelper.anh<CipherTransform>(new FipsAes.AesKey(localizedKey));

			var tbits = BitConverter.GetBytes(EngineBoots);
			var ebits = BitConverter.GetBytes(EngineTime);
			if (b == null || b.Length != 8)
			{
				b = new byte[8];
				new RNGCryptoServiceProvider().GetBytes(b);
			}
			// The IV layout matches DecryptAes, so the receiver can rebuild it from the header
			// boots and time and the salt.
			var iv = new byte[]{
			tbits[3],
			tbits[2],
			tbits[1],
			tbits[0],
			ebits[3],
			ebits[2],
			ebits[1],
			ebits[0],
			b[0],
			b[1],
			b[2],
			b[3],
			b[4],
			b[5],
			b[6],
			b[7],
		};

			var output = new MemoryStream();
			FipsAes.AesBlockMode aesIV = FipsAes.Cfb128Mode.CreateFromBytes(iv);
			// Writing into this stream writes the ciphertext into output.
			var aesOutput = ((CipherContext<CipherProcessor<CipherEngine>>)aesTransform.__nd282a0fcf9126c58ae960244<FipsAes.AesBlockMode>(aesIV)).__n17f1d30c5d259c8cf0f1f7c6(output).bmk;

			try
			{
				aesOutput.Write(a, 0, a.Length);
			}
			finally
			{
				// Disposing flushes the cipher stream, which must happen before output.ToArray()
				// is read.
				if (aesOutput != null) ((IDisposable)aesOutput).Dispose();
			}
			return output.ToArray();
		}

		/// <summary>
		/// Uses the first 24 bytes of the User.xp(EngineId) result as the TripleDES key and bytes
		/// 24–31 as the pre-IV, XORed with salt o. It uses 64-bit-block CBC with zero padding.
		/// </summary>
		internal byte[] DecryptTripleDes(byte[] a, int b, byte[] o)
		{
			var tdes = TripleDES.Create();

			byte[] key = User.xp(EngineId);

			byte[] keylocalized = new byte[24];
			Array.Copy(key, 0, keylocalized, 0, keylocalized.Length);

			byte[] IV = new byte[8];
			Array.Copy(key, 24, IV, 0, 8);

			for (var i = 0; i < 8; i++)
			{
				IV[i] = (byte)(IV[i] ^ o[i]);
			}

			tdes.BlockSize = 64;
			tdes.Key = keylocalized;
			tdes.IV = IV;
			tdes.Mode = CipherMode.CBC;
			tdes.Padding = PaddingMode.Zeros;

			var decryptor = tdes.CreateDecryptor();

			var output = new MemoryStream();
			var des3Stream = new CryptoStream(output, decryptor, CryptoStreamMode.Write);
			// Only the first b bytes are decrypted.
			des3Stream.Write(a, 0, b);
			des3Stream.FlushFinalBlock();
			des3Stream.Close();

			return output.ToArray();
		}

		/// <summary>
		/// Same key and IV layout as DecryptTripleDes, so the salt returned here decrypts there.
		/// </summary>
		internal byte[] EncryptTripleDes(byte[] a, ref byte[] b)
		{
			var tdes = TripleDES.Create();

			byte[] key = User.xp(EngineId);

			byte[] keylocalized = new byte[24];
			Array.Copy(key, 0, keylocalized, 0, keylocalized.Length);

			byte[] IV = new byte[8];
			Array.Copy(key, 24, IV, 0, 8);

			if (b == null || b.Length != 8)
			{
				b = new byte[8];
				new RNGCryptoServiceProvider().GetBytes(b);
				// A newly generated salt has bytes 4–7 overwritten with EngineBoots in
				// BitConverter byte order, leaving 4 random bytes.
				Array.Copy(BitConverter.GetBytes(EngineBoots), 0, b, 4, 4);
			}

			for (var i = 0; i < 8; i++)
			{
				IV[i] = (byte)(IV[i] ^ b[i]);
			}

			tdes.BlockSize = 64;
			tdes.Key = keylocalized;
			tdes.IV = IV;
			tdes.Mode = CipherMode.CBC;
			tdes.Padding = PaddingMode.Zeros;

			var encryptor = tdes.CreateEncryptor();

			var output = new MemoryStream();
			var des3Stream = new CryptoStream(output, encryptor, CryptoStreamMode.Write);
			des3Stream.Write(a, 0, a.Length);
			des3Stream.FlushFinalBlock();
			des3Stream.Close();

			return output.ToArray();
		}

		/// <summary>
		/// Returns true only if the first authCodeLength bytes of the recomputed MAC match o. The
		/// MAC is taken over the first b bytes of a, with o's first occurrence zeroed.
		/// </summary>
		internal bool VerifyAuthentication(byte[] a, int b, byte[] o)
		{
			var authCodeLength = GetAuthCodeLength(this.User.AuthenticationProtocol);

			// With no authentication protocol, verification always fails.
			if (this.User.AuthenticationProtocol == AuthenticationProtocol.None)
				return false;

			var key = User.xj(EngineId);

			var store = ComputeHmac(key, a, b, o);

			// o must hold at least authCodeLength bytes, or indexing throws.
			for (var i = 0; i < authCodeLength; i++)
			{
				if (store[i] != o[i])
					return false;
			}

			return true;
		}

		/// <summary>
		/// Returns a copy of this Security object.
		/// </summary>
		/// <returns></returns>
		internal Security Copy()
		{
			// The engine and context IDs are cloned; ContextName and Pdu keep the same references,
			// and User is taken from User.Clone(). ReportFlag and DecodingException are not
			// carried over.
			return new Security()
			{
				ContextId = ContextId.Clone() as byte[],
				ContextName = ContextName,
				EngineId = EngineId.Clone() as byte[],
				EngineTime = EngineTime,
				EngineBoots = EngineBoots,
				Id = Id,
				Level = Level,
				Pdu = Pdu,
				User = User.Clone(),
				Model = Model
			};
		}
	}
}
