using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace QuateTec
{
	/// <summary>
	/// Describes a user of the User-based Security Model (USM): its name, protocols and passwords, and the keys made from them (RFC 3414).
	/// </summary>
	[Serializable]
	public class User
	{
		[NonSerialized]
		private byte[] authenticationKu;
		[NonSerialized]
		private byte[] privacyKu;
		[NonSerialized]
		private string kuSource;

		/// <summary>
		/// User name (securityName).
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Engine id of the authoritative engine; empty matches any engine.
		/// </summary>
		public byte[] EngineId { get; set; }
		/// <summary>
		/// Authentication password.
		/// </summary>
		public string AuthenticationPassword { get; set; }
		/// <summary>
		/// Authentication protocol.
		/// </summary>
		public AuthenticationProtocol AuthenticationProtocol { get; set; }
		/// <summary>
		/// Privacy password.
		/// </summary>
		public string PrivacyPassword { get; set; }
		/// <summary>
		/// Privacy protocol.
		/// </summary>
		public PrivacyProtocol PrivacyProtocol { get; set; }
		/// <summary>
		/// How a privacy key too short for AES-192 or AES-256 is extended.
		/// </summary>
		public KeyExpansionAlgorithm AesKeyExpansionAlgorithm { get; set; }

		/// <summary>
		/// Creates a user with no name, authentication or privacy.
		/// </summary>
		public User() : this(new byte[0], string.Empty, string.Empty, AuthenticationProtocol.None, string.Empty, PrivacyProtocol.None) { }

		/// <summary>
		/// Creates a user with no authentication or privacy.
		/// </summary>
		public User(string name) : this(new byte[0], name, string.Empty, AuthenticationProtocol.None, string.Empty, PrivacyProtocol.None) { }

		/// <summary>
		/// Creates a user.
		/// </summary>
		/// <param name="engineId">Engine id of the authoritative engine; empty matches any engine.</param>
		/// <param name="name">User name.</param>
		/// <param name="authenticationPassword">Authentication password.</param>
		/// <param name="authenticationProtocol">Authentication protocol.</param>
		/// <param name="privacyPassword">Privacy password.</param>
		/// <param name="privacyProtocol">Privacy protocol.</param>
		public User(byte[] engineId, string name, string authenticationPassword, AuthenticationProtocol authenticationProtocol, string privacyPassword, PrivacyProtocol privacyProtocol)
		{
			EngineId = engineId ?? new byte[0];
			Name = name;
			AuthenticationPassword = authenticationPassword;
			AuthenticationProtocol = authenticationProtocol;
			PrivacyPassword = privacyPassword;
			PrivacyProtocol = privacyProtocol;
		}

		/// <summary>
		/// The security level the protocols give.
		/// </summary>
		public SecurityLevel SecurityLevel
		{
			get
			{
				if (AuthenticationProtocol == AuthenticationProtocol.None)
					return SecurityLevel.None;
				return PrivacyProtocol == PrivacyProtocol.None ? SecurityLevel.AuthOnly : SecurityLevel.AuthPriv;
			}
		}

		/// <summary>
		/// Returns a copy of this user.
		/// </summary>
		public User Clone()
		{
			var clone = (User)MemberwiseClone();
			clone.EngineId = EngineId == null ? new byte[0] : (byte[])EngineId.Clone();
			return clone;
		}

		/// <summary>
		/// Makes the keys of the passwords (Ku) for the current authentication protocol, once for each protocol and password.
		/// </summary>
		internal void xi()
		{
			var source = AuthenticationProtocol + "\0" + AuthenticationPassword + "\0" + PrivacyPassword;
			if (source == kuSource)
				return;
			authenticationKu = PasswordToKey(AuthenticationPassword);
			privacyKu = PasswordToKey(PrivacyPassword);
			kuSource = source;
		}

		/// <summary>
		/// The authentication key localized to an engine (Kul).
		/// </summary>
		internal byte[] xj(byte[] engineId)
		{
			xi();
			return LocalizeKey(authenticationKu, engineId);
		}

		/// <summary>
		/// The privacy key localized to an engine, extended to the length the privacy protocol needs.
		/// </summary>
		internal byte[] xp(byte[] engineId)
		{
			return xq(engineId, PrivacyProtocol == PrivacyProtocol.TripleDes ? KeyExpansionAlgorithm.Reeder : AesKeyExpansionAlgorithm);
		}

		/// <summary>
		/// The privacy key localized to an engine, extended with the given algorithm: Blumenthal appends the hash of the key so far,
		/// Reeder the localized key made from the last part taken as a password.
		/// </summary>
		internal byte[] xq(byte[] engineId, KeyExpansionAlgorithm algorithm)
		{
			xi();
			var key = LocalizeKey(privacyKu, engineId);
			int needed = PrivacyProtocol == PrivacyProtocol.TripleDes || PrivacyProtocol == PrivacyProtocol.Aes256 ? 32 : PrivacyProtocol == PrivacyProtocol.Aes192 ? 24 : 16;
			var part = key;
			while (key.Length < needed)
			{
				part = algorithm == KeyExpansionAlgorithm.Blumenthall ? Hash(key) : LocalizeKey(PasswordToKey(part), engineId);
				var longer = new byte[key.Length + part.Length];
				key.CopyTo(longer, 0);
				part.CopyTo(longer, key.Length);
				key = longer;
			}
			return key;
		}

		private IDigest CreateDigest()
		{
			switch (AuthenticationProtocol)
			{
				case AuthenticationProtocol.Md5: return DigestUtilities.GetDigest("MD5");
				case AuthenticationProtocol.Sha: return DigestUtilities.GetDigest("SHA-1");
				case AuthenticationProtocol.Sha224: return DigestUtilities.GetDigest("SHA-224");
				case AuthenticationProtocol.Sha256: return DigestUtilities.GetDigest("SHA-256");
				case AuthenticationProtocol.Sha384: return DigestUtilities.GetDigest("SHA-384");
				case AuthenticationProtocol.Sha512: return DigestUtilities.GetDigest("SHA-512");
				default: throw new NotImplementedException("Unknown AuthenticationProtocol: " + AuthenticationProtocol.ToString());
			}
		}

		private byte[] Hash(params byte[][] parts)
		{
			var digest = CreateDigest();
			foreach (var part in parts)
				digest.BlockUpdate(part, 0, part.Length);
			var result = new byte[digest.GetDigestSize()];
			digest.DoFinal(result, 0);
			return result;
		}

		/// <summary>
		/// RFC 3414 A.2: the digest of 1,048,576 octets of the password repeated; null for no password or protocol.
		/// </summary>
		private byte[] PasswordToKey(string password)
		{
			return string.IsNullOrEmpty(password) ? null : PasswordToKey(Encoding.Default.GetBytes(password));
		}

		private byte[] PasswordToKey(byte[] password)
		{
			if (AuthenticationProtocol == AuthenticationProtocol.None)
				return null;
			var digest = CreateDigest();
			var block = new byte[64];
			int index = 0;
			for (int count = 0; count < 1048576; count += 64)
			{
				for (int i = 0; i < 64; i++)
					block[i] = password[index++ % password.Length];
				digest.BlockUpdate(block, 0, 64);
			}
			var key = new byte[digest.GetDigestSize()];
			digest.DoFinal(key, 0);
			return key;
		}

		/// <summary>
		/// RFC 3414 2.6: Kul = H(Ku | engineId | Ku).
		/// </summary>
		private byte[] LocalizeKey(byte[] ku, byte[] engineId)
		{
			if (ku == null)
				throw new InvalidOperationException("User <" + Name + "> has no password for " + AuthenticationProtocol.ToString() + ".");
			return Hash(ku, engineId ?? new byte[0], ku);
		}
	}
}
