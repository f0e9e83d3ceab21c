using System;

namespace QuateTec
{
	/// <summary>
	/// A class for handling SNMP v1 traps.
	/// </summary>
	public class TrapMessage : MessageBase
	{
		/// <summary>
		/// Constructs and initialises a version 1 trap.
		/// </summary>
		/// <param name="genericTrap">Value passed as the generic trap.</param>
		/// <param name="specificTrap">Value passed as the specific trap.</param>
		/// <param name="enterprise">Value passed as the enterprise.</param>
		public TrapMessage(int genericTrap, int specificTrap, string enterprise)
		{
			// The trap body fields go in fixed order (enterprise, agent address, generic,
			// specific, uptime, varbinds); every accessor below uses these positions.
			this.gl = new ab.an(TagByte.Trap);
			// The enterprise (sysObjectId) of the v1Trap.
			this.gl.hw(new QuateTec.SimpleType.Id(enterprise));
			// The agent address (statically set).
			this.gl.hw(new QuateTec.SimpleType.IpAddress("0.0.0.0"));
			// The generic trap value.
			this.gl.hw(new QuateTec.SimpleType.Integer(genericTrap));
			// The specific trap value.
			this.gl.hw(new QuateTec.SimpleType.Integer(specificTrap));
			// The sysUpTime value.
			this.gl.hw(new QuateTec.SimpleType.TimeTicks(0));
			// The varBind list.
			this.gl.hw(new VariableCollection());
		}
		/// <summary>
		/// Gets the encoded message.
		/// </summary>
		/// <returns></returns>
		public override byte[] Encode()
		{
			// Position 4 is the uptime, refreshed at encode time so it shows the moment of
			// sending.
			this.gl[4] = new QuateTec.SimpleType.TimeTicks(MessageBase.SysUpTime);
			return base.Encode();
		}
		/// <summary>
		/// Gets or sets agent address.
		/// </summary>
		public string AgentAddress
		{
			get
			{
				return this.gl[1].ToString();
			}
			set
			{
				this.gl[1] = new QuateTec.SimpleType.IpAddress(value);
			}
		}
		/// <summary>
		/// Gets Enterprise.
		/// </summary>
		public string Enterprise
		{
			get
			{
				return this.gl[0].ToString();
			}
		}
		/// <summary>
		/// Gets Generic trap value.
		/// </summary>
		public int GenericTrap
		{
			get
			{
				return ((QuateTec.SimpleType.Integer)this.gl[2]).Value;
			}
		}
		/// <summary>
		/// Gets Specific trap value.
		/// </summary>
		public int SpecificTrap
		{
			get
			{
				return ((QuateTec.SimpleType.Integer)this.gl[3]).Value;
			}
		}
		/// <summary>
		/// Gets system up time value.
		/// </summary>
		public long SysUpTime
		{
			get
			{
				// The uptime is read as an unsigned integer type, while a TimeTicks is stored in
				// this slot.
				return ((QuateTec.SimpleType.UInteger)this.gl[4]).Value;
			}
		}
		/// <summary>
		/// Gets or sets the VariableCollection for this message.
		/// </summary>
		public override VariableCollection Variables
		{
			get
			{
				return (VariableCollection)this.gl[5];
			}
			set
			{
				this.gl[5] = value;
			}
		}
	}
	/// <summary>
	/// A class for storing security credentials of a user
	/// </summary>
	[System.SerializableAttribute()]
	public class Passwords
	{
		private byte[] md5AuthenticationKey;
		private byte[] shaAuthenticationKey;
		private byte[] md5PrivacyKey;
		private byte[] shaPrivacyKey;
		private byte[] engineId;
		/// <summary>
		/// Holds the authentication password.
		/// </summary>
		public readonly string AuthenticationPassword;

		/// <summary>
		/// Holds the authentication algorithm.
		/// </summary>
		public readonly AuthenticationProtocol AuthenticationProtocol;

		/// <summary>
		/// Holds the privacy password.
		/// </summary>
		public readonly string PrivacyPassword;

		/// <summary>
		/// Holds the privacy algorithm.
		/// </summary>
		public readonly PrivacyProtocol PrivacyProtocol;
		
		/// <summary>
		/// Initialises passwords in preparation for producing keys.
		/// If Snmp.NET does not have access to the authentication password,
		/// set AuthenticationPassword to string.Empty and AuthenticationProtocol to
		/// Algorithm.None. Snmp.NET will then be able to produce requests.
		/// </summary>
		/// <param name="authenticationPassword">password used by
		/// chosen authentication algorithm.</param>
		/// <param name="authenticationProtocol">algorithm used in authentication.</param>
		/// <param name="privacyPassword">password for encrypting transmissions.</param>
		/// <param name="privacyProtocol">algorithm used for encrypting requests and decrypting responses.</param>
		public Passwords(string authenticationPassword,
			QuateTec.AuthenticationProtocol authenticationProtocol, string privacyPassword,
			QuateTec.PrivacyProtocol privacyProtocol)
		{
			// lo throws before any field is set, so a Passwords instance never holds an invalid
			// combination.
			this.lo(authenticationPassword, authenticationProtocol, privacyPassword, privacyProtocol);
			this.AuthenticationPassword = authenticationPassword;
			this.AuthenticationProtocol = authenticationProtocol;
			this.PrivacyPassword = privacyPassword;
			this.PrivacyProtocol = privacyProtocol;
		}
		
		/// <summary>
		/// Initialises passwords in preparation for producing keys.
		/// If Snmp.NET does not have access to the authentication password,
		/// set AuthenticationPassword to string.Empty and AuthenticationProtocol to
		/// Algorithm.None. Snmp.NET will then be able to produce requests.
		/// </summary>
		/// <param name="authenticationPassword">password used by
		/// chosen authentication algorithm.</param>
		/// <param name="authenticationProtocol">algorithm used in authentication.</param>
		public Passwords(string authenticationPassword,
			QuateTec.AuthenticationProtocol authenticationProtocol)
		{
			PrivacyProtocol privPro = QuateTec.PrivacyProtocol.None;
			string privPass = string.Empty;
			this.lo(authenticationPassword, authenticationProtocol, privPass, privPro);
			this.AuthenticationPassword = authenticationPassword;
			this.AuthenticationProtocol = authenticationProtocol;
			this.PrivacyPassword = privPass;
			this.PrivacyProtocol = privPro;
		}
		
		/// <summary>
		/// Initialises passwords in preparation for producing keys.
		/// </summary>
		public Passwords()
		{
			AuthenticationProtocol authPro = QuateTec.AuthenticationProtocol.None;
			string authPass = string.Empty;
			PrivacyProtocol privPro = QuateTec.PrivacyProtocol.None;
			string privPass = string.Empty;
			this.lo(authPass, authPro, privPass, privPro);
			this.AuthenticationPassword = authPass;
			this.AuthenticationProtocol = authPro;
			this.PrivacyPassword = privPass;
			this.PrivacyProtocol = privPro;
		}
		
		/// <summary>
		/// Rules: an authentication protocol needs a non-empty password and None needs none; the
		/// same holds for privacy, which also needs authentication.
		/// </summary>
		internal void lo(string authenticationPassword,
			AuthenticationProtocol authenticationProtocol,
			string privacyPassword, PrivacyProtocol privacyProtocol)
		{
			bool haveAuthPass = false;

			if (authenticationProtocol != QuateTec.AuthenticationProtocol.None)
			{
				if (string.IsNullOrEmpty(authenticationPassword))
				{
					throw new ArgumentException("authenticationPassword must be set if authenticationProtocol is not None.",
						"authenticationPassword");
				}
				haveAuthPass = true;
			}
			else
			{
				if (string.IsNullOrEmpty(authenticationPassword) == false)
				{
					throw new ArgumentException("authenticationPassword must not be set if authenticationProtocol is None.",
						"authenticationPassword");
				}
			}
			
			if (privacyProtocol != QuateTec.PrivacyProtocol.None)
			{
				if (string.IsNullOrEmpty(privacyPassword))
				{
					throw new ArgumentException("privacyPassword must be set when privacyProtocol is not None.",
						"privacyPassword");
				}
				if (haveAuthPass == false)
				{
					throw new ArgumentException("AuthenticationPassword and AuthenticationProtocol must be set when a privacy protocol is in use.");
				}
			}
			else
			{
				if (string.IsNullOrEmpty(privacyPassword) == false)
				{
					throw new ArgumentException("privacyPassword must not be set if privacyProtocol is None.",
						"privacyPassword");
				}
			} 
		}

		/// <summary>
		/// Returns a valid authentication key
		/// </summary>
		/// <param name="authenticationProtocol">Authentication Protocol</param>
		/// <param name="authoritativeEngineId">Agent's EngineId</param>
		/// <returns>A valid authentication key</returns>
		internal byte[] lp(AuthenticationProtocol authenticationProtocol, byte[] authoritativeEngineId)
		{
			// Check this is a new id, regenerate keys if so.
			if (this.IsSameEngineId(authoritativeEngineId) == false)
			{
				this.md5AuthenticationKey = null;
				this.shaAuthenticationKey = null;
				this.md5PrivacyKey = null;
				this.shaPrivacyKey = null;
				// The id is copied so a later change to the caller's array does not hide an engine
				// change.
				this.engineId = new byte[authoritativeEngineId.Length];
				authoritativeEngineId.CopyTo(this.engineId, 0);
			}

			if (authenticationProtocol == QuateTec.AuthenticationProtocol.Md5)
			{
				// Prepend the pre-processed password to EngineId + Password + EngineId 
				// and Md5 hash it.
				if (this.md5AuthenticationKey == null)
				{
					this.md5AuthenticationKey = this.lt(
						new System.Security.Cryptography.MD5CryptoServiceProvider(),
						System.Text.Encoding.Default.GetBytes(this.AuthenticationPassword),
						authoritativeEngineId);
				}
				return this.md5AuthenticationKey;
			}
			else if (authenticationProtocol == QuateTec.AuthenticationProtocol.Sha)
			{
				// Prepend the pre-processed password to EngineId + Password + EngineId 
				// and Sha1 hash it. Sha1 hash result is 20 octets wide.
				if (this.shaAuthenticationKey == null)
				{
					this.shaAuthenticationKey = this.lt(
						new System.Security.Cryptography.SHA1CryptoServiceProvider(),
						System.Text.Encoding.Default.GetBytes(this.AuthenticationPassword),
						authoritativeEngineId);
				}
				return this.shaAuthenticationKey;
			}

			// Reached for AuthenticationProtocol.None and any other value not handled above.
			throw new NotImplementedException("Unknown AuthenticationProtocol: " +
				authenticationProtocol.ToString());
		}

		/// <summary>
		/// Returns a valid privacy key
		/// </summary>
		/// <param name="authenticationProtocol">Authentication Protocol</param>
		/// <param name="privacyProtocol">Privacy Protocol</param>
		/// <param name="authoritativeEngineId">Agent's EngineId</param>
		/// <returns>A valid Privacy key</returns>
		internal byte[] lq(AuthenticationProtocol authenticationProtocol, PrivacyProtocol privacyProtocol, byte[] authoritativeEngineId)
		{
			// Check this is a new id, regenerate keys if so.
			if (this.IsSameEngineId(authoritativeEngineId) == false)
			{
				this.md5AuthenticationKey = null;
				this.shaAuthenticationKey = null;
				this.md5PrivacyKey = null;
				this.shaPrivacyKey = null;
				this.engineId = new byte[authoritativeEngineId.Length];
				authoritativeEngineId.CopyTo(this.engineId, 0);
			}

			if (authenticationProtocol == QuateTec.AuthenticationProtocol.Md5)
			{
				// Prepend the pre-processed password to EngineId + Password + EngineId 
				// and Md5 hash it.
				if (this.md5PrivacyKey == null)
				{
					this.md5PrivacyKey = this.lr(
						new System.Security.Cryptography.MD5CryptoServiceProvider(),
						privacyProtocol, authoritativeEngineId);
				}
				return this.md5PrivacyKey;
			}
			else if (authenticationProtocol == QuateTec.AuthenticationProtocol.Sha)
			{
				// Prepend the pre-processed password to EngineId + Password + EngineId 
				// and Sha1 hash it.
				if (this.shaPrivacyKey == null)
				{
					this.shaPrivacyKey = this.lr(
						new System.Security.Cryptography.SHA1CryptoServiceProvider(),
						privacyProtocol, authoritativeEngineId);
				}
				return this.shaPrivacyKey;
			}

			throw new NotImplementedException("Unknown AuthenticationProtocol: " +
				authenticationProtocol.ToString());
		}

		internal byte[] lr(System.Security.Cryptography.HashAlgorithm hashAlgorithm,
			PrivacyProtocol privacyProtocol, byte[] authoritativeEngineId)
		{
			// Create the authentication key
			byte[] authenticationKey = this.lt(hashAlgorithm,
						System.Text.Encoding.Default.GetBytes(this.PrivacyPassword),
						authoritativeEngineId);

			byte[] privacyKey = null;
			// The branch depends on the enum name: any privacy protocol whose name starts with
			// "Aes" takes this path.
			if (privacyProtocol.ToString().StartsWith("Aes"))
			{
				// Privacy key must be a specific length, 16 octets for aes128
				hashAlgorithm.Initialize();
				hashAlgorithm.ComputeHash(authenticationKey);

				privacyKey = hashAlgorithm.Hash;
			}
			else
			{
				// Privacy key must be a specific length, 24 octets for des-40
				privacyKey = this.lt(hashAlgorithm,
					authenticationKey, authoritativeEngineId);
			}

			// The returned key is the localised key followed by the second-stage digest; with
			// SHA-1 that is 20 + 20 = 40 bytes.
			byte[] finalKey = new byte[authenticationKey.Length + privacyKey.Length];
			Array.Copy(authenticationKey, 0, finalKey, 0, authenticationKey.Length);
			Array.Copy(privacyKey, 0, finalKey, authenticationKey.Length, privacyKey.Length);

			return finalKey;
		}

		/// <summary>
		/// Checks whether the supplied EngineId matches the stored one
		/// </summary>
		/// <param name="authoritativeEngineId">Agent's EngineId</param>
		/// <returns><i>True</i> if the same EngineId, <i>false</i> otherwise</returns>
		private bool IsSameEngineId(byte[] authoritativeEngineId)
		{
			bool sameId = false;

			// A null stored id never matches, so the first call always records the engine id.
			if (this.engineId != null && this.engineId.Length == authoritativeEngineId.Length)
			{
				int count = this.engineId.Length;
				int i = 0;
				for (; i < count; i++)
				{
					if (this.engineId[i] != authoritativeEngineId[i])
					{
						break;
					}
				}
				if (i == count)
				{
					sameId = true;
				}
			}
			return sameId;
		}

		/// <summary>
		/// Returns a valid authentication key
		/// </summary>
		/// <param name="hashAlgorithm">Hash algorithm to use</param>
		/// <param name="salt">Any given salt</param>
		/// <param name="authoritativeEngineId">Agent's EngineId</param>
		/// <returns>A valid authentication key</returns>
		internal byte[] lt(System.Security.Cryptography.HashAlgorithm hashAlgorithm,
			byte[] salt, byte[] authoritativeEngineId)
		{
			if (salt == null || salt.Length == 0)
			{
				// An empty password yields a null key, which callers must allow for.
				return null;
			}

			hashAlgorithm.Initialize();
			byte[] tmp;

			// Read 1,048,576 octets 64 at a time
			tmp = new byte[64];
			int tmpCounter = 0;
			int count = 0;
			int end = salt.Length;
			// The password is repeated cyclically to fill 1,048,576 bytes in 64-byte blocks; a
			// 6-byte password repeats about 174,763 times.
			while (count < 1048576)
			{
				for (int i = 0; i < 64; i++)
				{
					tmp[i] = salt[tmpCounter % end];
					tmpCounter++;
				}
				hashAlgorithm.TransformBlock(tmp, 0, 64, tmp, 0);
				count = count + 64;
			}
			// An empty final block finishes the hash over everything fed in so far.
			hashAlgorithm.TransformFinalBlock(tmp, 0, 0);

			int size = hashAlgorithm.HashSize / 8;
			// Prepend the pre-processed password to EngineId + Password + EngineId
			tmp = new byte[(2 * size) + authoritativeEngineId.Length];
			// Put the hash at the beginning.
			hashAlgorithm.Hash.CopyTo(tmp, 0);
			// Engine id in the middle.
			authoritativeEngineId.CopyTo(tmp, size);
			// Put the hash at the end as well.
			hashAlgorithm.Hash.CopyTo(tmp, size + authoritativeEngineId.Length);

			hashAlgorithm.Initialize();
			hashAlgorithm.ComputeHash(tmp, 0, tmp.Length);
			
			return hashAlgorithm.Hash;
		}
	}
}
