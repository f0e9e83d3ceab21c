/*
 * Builds and parses the security part of an SNMPv3 message at three levels: no authentication,
 * authentication only, and authentication with privacy. Encode assembles the version, header,
 * user-security data and scoped PDU, then encrypts and signs as the flags demand. Decode reads the
 * same layout back, loads the user's Passwords profile, then verifies and decrypts. Both go
 * through computeHmac for the 12-byte authentication parameters, and through Encrypt and Decrypt,
 * which pick a DES, Triple-DES or AES routine keyed from what Passwords returns for EngineId.
 * Decode overwrites the protocol, password and engine fields, so a later Encode or cipher call on
 * the same instance uses the sender's values.
 */
namespace QuateTec
{
	public class Security
	{
		/// <summary>
		/// Second header element as read by Decode; Encode writes 65535 there instead.
		/// </summary>
		private int messageMaxSize;
		/// <summary>
		/// User profile, looked up by Username in Decode or built by Encode from the public
		/// password and protocol fields when still null. Every key lookup for signing and
		/// encryption goes through it.
		/// </summary>
		private Passwords passwords;
		/// <summary>
		/// Third element of the scoped PDU, kept as decoded and emitted unchanged by Encode.
		/// </summary>
		internal j.ak ContextId1;

		public AuthenticationProtocol AuthenticationProtocol;
		public int EngineTime;
		public int EngineBoots;
		/// <summary>
		/// Message identifier: the first header element, read by Decode and written back by Encode.
		/// </summary>
		public int Id;
		public PrivacyProtocol PrivacyProtocol;
        public string AuthenticationPassword = string.Empty;
        /// <summary>
        /// These start as empty arrays, so Encode can test ContextId.Length and encode the others
        /// without a null value.
        /// </summary>
        public byte[] ContextId = new byte[0];
        public byte[] ContextName = new byte[0];
        public byte[] EngineId = new byte[0];
        public string PrivacyPassword = string.Empty;
        public string Username = string.Empty;
        /// <summary>
        /// Returns a new hash object on each call. Md5 and Sha are the only accepted protocols;
        /// anything else, None included, throws.
        /// </summary>
        internal static System.Security.Cryptography.HashAlgorithm CreateHashAlgorithm(AuthenticationProtocol protocol)
		{
			if (protocol == QuateTec.AuthenticationProtocol.Md5)
				return new System.Security.Cryptography.MD5CryptoServiceProvider();
			if (protocol == QuateTec.AuthenticationProtocol.Sha)
				return new System.Security.Cryptography.SHA1CryptoServiceProvider();
			throw new System.NotImplementedException("Unknown AuthenticationProtocol: " + protocol.ToString());
		}
		internal byte[] Encode(bool isTrap)
		{
			// Flag byte: 4 when isTrap is set, plus 3 for privacy or 1 for authentication only.
			// For example, a non-trap DES message gives 3 and a trap with only Sha gives 5.
			byte[] flags = new byte[1];
			flags[0] = (byte)(isTrap ? 4 : 0);
			if (this.PrivacyProtocol != QuateTec.PrivacyProtocol.None)
				flags[0] |= 3;
			else
				if (this.AuthenticationProtocol != QuateTec.AuthenticationProtocol.None)
					flags[0] |= 1;

			// An empty ContextId is replaced by EngineId, and the field keeps that value for later
			// calls.
			if (this.ContextId.Length == 0)
			{
				this.ContextId = this.EngineId;
			}

            /* Derive the passwords from the configured settings when none are known. */
            if (this.passwords == null)	this.passwords = new Passwords(this.AuthenticationPassword, this.AuthenticationProtocol, this.PrivacyPassword, this.PrivacyProtocol);
			
			/* Fill in the message. */
			var message = new Sequence();
			// Element 0 is the version, 1 the header, 2 the USM data as an octet string, and 3 the
			// scoped PDU or its ciphertext. The branches below patch index 2 by this position.
			message.Add(new QuateTec.SimpleType.Integer(3));

			/* Fill in the header data. */
			var headerData = new Sequence();
			headerData.Add(new QuateTec.SimpleType.Integer(Id));
			// The maximum size is always sent as 65535 and the security model as 3.
			headerData.Add(new QuateTec.SimpleType.Integer(65535));
			headerData.Add(new QuateTec.SimpleType.OctetString(flags));
			headerData.Add(new QuateTec.SimpleType.Integer(3));
			message.Add(headerData);

			/* Fill in the UserSecurityModel data. */
			var usmData = new Sequence();
			usmData.Add(new QuateTec.SimpleType.OctetString(this.EngineId));
			usmData.Add(new QuateTec.SimpleType.Integer(this.EngineBoots));
			usmData.Add(new QuateTec.SimpleType.Integer(this.EngineTime));
			usmData.Add(new QuateTec.SimpleType.OctetString(this.Username));
			// Twelve zero bytes reserve room for the authentication parameters. The message can
			// then be encoded and hashed before the real digest is copied in, without changing its
			// length.
			usmData.Add(new QuateTec.SimpleType.OctetString( new byte[this.AuthenticationProtocol != QuateTec.AuthenticationProtocol.None ? 12 : 0]));
			// Privacy parameters start empty; the authPriv branch replaces them with the salt from
			// Encrypt.
			usmData.Add(new QuateTec.SimpleType.OctetString( new byte[0]));

			QuateTec.SimpleType.OctetString usmOctetString = new QuateTec.SimpleType.OctetString(usmData.Encode());
			message.Add(usmOctetString);

			/* If snmpV3, noAuthNoPriv. */
			if ((flags[0] & 3) == 0)
			{
				// The scoped PDU is ContextId, ContextName and ContextId1 in that order; Decode
				// reads the same three positions.
				var plainText = new Sequence();
				plainText.Add(new QuateTec.SimpleType.OctetString(this.ContextId));
				plainText.Add(new QuateTec.SimpleType.OctetString(this.ContextName));
				plainText.Add(this.ContextId1);
				message.Add(plainText);
			}

				/* If snmpV3, authNoPriv. */
			else if ((flags[0] & 3) == 1)
			{
				/* Fill in the plainText data. */
				var plainText = new Sequence();
				plainText.Add(new QuateTec.SimpleType.OctetString(this.ContextId));
				plainText.Add(new QuateTec.SimpleType.OctetString(this.ContextName));
				plainText.Add(this.ContextId1);
				message.Add(plainText);

				/* Prepare the auth parameters. */
				byte[] hmac = new byte[12];

				/* Encode the message. */
				byte[] encoded = message.Encode();

				/* Calculate the hmac of the encoded plainText. */
				byte[] hash = this.computeHmac(this.passwords.GetAuthenticationKeyForEngineId(this.AuthenticationProtocol, this.EngineId), encoded, encoded.Length, hmac);

				/* Copy the authentication part. */
				byte[] authentication = new byte[12];
				// Only the first 12 bytes of the digest are kept. Because they replace 12 zero
				// bytes, re-encoding usmData keeps every offset the hash covered.
				System.Array.Copy(hash, 0, authentication, 0, 12);
				usmData[4] = new QuateTec.SimpleType.OctetString(authentication);

				/* Fill in the message parameters. */
				message[2 /* usmData offset */] = new QuateTec.SimpleType.OctetString(usmData.Encode());
			}
				/* SnmpV3, authPriv. */
			else if ((flags[0] & 3) == 3)
			{
				/* Fill in the plainText data. */
				var plainText = new Sequence();
				plainText.Add(new QuateTec.SimpleType.OctetString(this.ContextId));
				plainText.Add(new QuateTec.SimpleType.OctetString(this.ContextName));
				plainText.Add(this.ContextId1);

				/* Encrypt the plainText. */
				byte[] hmac = null;
				// Encrypt receives null here, so the cipher routine creates a fresh random salt
				// and hands it back through hmac.
				byte[] encrypted = this.Encrypt(plainText.Encode(), ref hmac);

				/* Set the encrypted plainText. */
				QuateTec.SimpleType.OctetString encryptedData = new QuateTec.SimpleType.OctetString(encrypted);
				// The salt must be stored in usmData and message[2] re-encoded before the digest
				// below is computed, because the digest covers the whole encoded message, salt
				// included.
				message.Add(encryptedData);

				/* Set the private parameters. */
				usmData[5] = new QuateTec.SimpleType.OctetString( hmac );

				/* Set the message parameters. */
				message[2] = new QuateTec.SimpleType.OctetString(usmData.Encode());

				/* Prepare the auth parameters. */
				byte[] hmac1 = new byte[12];

				/* Encode the message. */
				byte[] encoded = message.Encode();

				/* Calculate the hmac of the encoded plainText. */
				byte[] hash = this.computeHmac(this.passwords.GetAuthenticationKeyForEngineId(this.AuthenticationProtocol, this.EngineId), encoded, encoded.Length, hmac1);

				/* Copy the authentication part. */
				byte[] authentication = new byte[12];
				// As in the authNoPriv branch, 12 digest bytes replace the zero placeholder, and
				// message[2] is re-encoded a final time.
				System.Array.Copy(hash, 0, authentication, 0, 12);
				usmData[4] = new QuateTec.SimpleType.OctetString(authentication);

				/* Set the message parameters. */
				message[2 /* usmData offset */] = new QuateTec.SimpleType.OctetString(usmData.Encode());
			}
			return message.Encode();
		}
		internal void Decode(Sequence reqMsg, byte[] encodedMessage, int length, System.Net.IPEndPoint ep, System.Collections.Generic.IDictionary<string, Passwords> users, MibNodes mibNodes)
		{
			// Expects the already-parsed message sequence: the header at index 1, the USM octet
			// string at index 2, and the scoped PDU or ciphertext at index 3. encodedMessage and
			// length are the raw bytes the digest is checked over.
			Sequence headerDataArray = (Sequence)reqMsg[1];

			this.Id = ((QuateTec.SimpleType.Integer)headerDataArray[0]).Value;
			this.messageMaxSize = ((QuateTec.SimpleType.Integer)headerDataArray[1]).Value;
			byte[] headerDataFlags = ((QuateTec.SimpleType.OctetString)headerDataArray[2]).Value;
			int hdSecurityModel = ((QuateTec.SimpleType.Integer)headerDataArray[3]).Value;

			// The USM data is BER nested inside an octet string, so it is decoded separately.
			// start ends as the offset reached in that inner buffer, and later exceptions report
			// it.
			byte[] usmData = ((QuateTec.SimpleType.OctetString)reqMsg[2]).Value;
			int start = 0;
			Sequence usmDataArray = Sequence.Decode(usmData, ref start, mibNodes);
			this.EngineId = ((QuateTec.SimpleType.OctetString)usmDataArray[0]).Value;
			this.EngineBoots = ((QuateTec.SimpleType.Integer)usmDataArray[1]).Value;
			this.EngineTime = ((QuateTec.SimpleType.Integer)usmDataArray[2]).Value;
			byte[] Username = ((QuateTec.SimpleType.OctetString)usmDataArray[3]).Value;
			// The Username bytes are turned into text with the platform default encoding and used
			// as the lookup key into users.
			this.Username = System.Text.Encoding.Default.GetString(Username, 0, (int)Username.Length);

			/* Find the security profile for this username. */
			users.TryGetValue(this.Username, out passwords);
			/* Return an appropriate report message when we do not have a match for the username. */
			if (this.EngineId.Length > 0 && this.Username.Length > 0 && this.passwords == null)
			{
				// Reached only when EngineId and Username are both non-empty and no profile
				// exists. A request with an empty engine id or user passes here; a secured one is
				// stopped again below.
				throw new DecodingException(ErrorCode.UnknownUsername, "Username <" + this.Username + "> not known.", encodedMessage, 0, ep, this.Id, this.Username);
			}

			byte[] authenticationParameters = ((QuateTec.SimpleType.OctetString)usmDataArray[4]).Value;
			// Authentication parameters must be empty or exactly 12 bytes; any other length fails
			// before any hashing.
			if (authenticationParameters.Length != 0 && authenticationParameters.Length != 12)
			{
				throw new DecodingException(ErrorCode.AuthenticationFailed, "Message Authentication failed due to an unkown authParameters length", encodedMessage, start, ep, this.Id, this.Username);
			}
			byte[] privacyParameters = ((QuateTec.SimpleType.OctetString)usmDataArray[5]).Value;

			/* Overwrite passwords. */
			if ((headerDataFlags[0] & 3) != 0)
			{
				// Any auth or priv bit requires a profile. Its passwords and protocols then
				// replace the fields, so Verify, Decrypt and a later Encode use the user's
				// settings.
				if (this.passwords == null)
				{
					throw new DecodingException(ErrorCode.UnknownUsername, "Username <" + this.Username + "> not known.", encodedMessage, 0, ep, this.Id, this.Username);
				}
				this.AuthenticationPassword = this.passwords.AuthenticationPassword;
				this.AuthenticationProtocol = this.passwords.AuthenticationProtocol;
				this.PrivacyPassword = this.passwords.PrivacyPassword;
				this.PrivacyProtocol = this.passwords.PrivacyProtocol;
			}

			if ((headerDataFlags[0] & 3) == 0)
			{
				// With no security, the scoped PDU at index 3 is a plain sequence and is read
				// directly.
				Sequence pduArray = (Sequence)reqMsg[3];
				this.ContextId = ((QuateTec.SimpleType.OctetString)pduArray[0]).Value;
				this.ContextName = ((QuateTec.SimpleType.OctetString)pduArray[1]).Value;
				this.ContextId1 = (j.ak)pduArray[2];
			}
				/* authNoPriv*/
			else if ((headerDataFlags[0] & 3) == 1)
			{
				Sequence pduArray = (Sequence)reqMsg[3];

				this.ContextId = ((QuateTec.SimpleType.OctetString)pduArray[0]).Value;
				this.ContextName = ((QuateTec.SimpleType.OctetString)pduArray[1]).Value;
                this.ContextId1 = (j.ak)pduArray[2];

				// The PDU is parsed before the digest is checked, so a failed check still leaves
				// the context fields filled from the unverified message.
				if (!this.Verify(encodedMessage, length, authenticationParameters))
				{
					throw new DecodingException(ErrorCode.AuthenticationFailed, "Message Authentication failed", encodedMessage, start, ep, this.Id, this.Username);
				}
			}
				/* authPriv*/
			else if ((headerDataFlags[0] & 3) == 3)
			{
				/* Verify authentication. */
				if (!this.Verify(encodedMessage, length, authenticationParameters))
				{
					// The digest is checked on the raw bytes before decryption, so a bad digest
					// reports AuthenticationFailed even if the ciphertext is also bad.
					throw new DecodingException(ErrorCode.AuthenticationFailed, "Message Authentication failed", encodedMessage, start, ep, this.Id, this.Username);
				}

				QuateTec.SimpleType.OctetString encrypted = (QuateTec.SimpleType.OctetString)reqMsg[3];

				/* Decrypt message pdu part. */
				byte[] plainText = null;
				try
				{
					// Any exception from decryption is wrapped as DecryptionFailed, such as
					// privacy parameters shorter than 8 bytes.
					plainText = this.Decrypt(encrypted.Value, encrypted.Value.Length, privacyParameters);
				}
				catch (System.Exception ex)
				{
					throw new DecodingException(ErrorCode.DecryptionFailed, "Failure while decrypting Message", ex, encodedMessage, start, ep, this.Id, this.Username);
				}

				// The decrypted bytes form a new BER buffer, so start is reset and the scoped PDU
				// is decoded from offset 0.
				start = 0;
				Sequence pduArray = Sequence.Decode(plainText, ref start, mibNodes);
				this.ContextId = ((QuateTec.SimpleType.OctetString)pduArray[0]).Value;
				this.ContextName = ((QuateTec.SimpleType.OctetString)pduArray[1]).Value;
				this.ContextId1 = (j.ak)pduArray[2];
			}
			else
			{
				// Flag value 2, privacy without authentication, is the only masked value that
				// reaches here.
				throw new DecodingException(ErrorCode.InvalidSecurityFlag, "The Message contains an invalid set of Security Flags", encodedMessage, start, ep, this.Id, this.Username);
			}
		}
		/// <summary>
		/// Keyed hash in the two-pass form. The inner pass hashes the key block XOR 0x36 followed
		/// by the message. The outer pass hashes the key block XOR 0x5C followed by the inner hash.
		/// The key is zero-padded to 64 bytes; a longer key makes CopyTo throw.
		/// </summary>
		private byte[] computeHmac(byte[] key, byte[] message, int length, byte[] emptyHmac)
		{
			/* RFC  3414 Page 25/26 2.3 */
			int i;

			/* Extend the first 64 bytes from key. */
			byte[] firstKey = new byte[64];
			key.CopyTo(firstKey, 0);

			/* Variant of first 64 bytes where each byte is XOR-ed with the "0x36" byte. */
			byte[] firstVariant = new byte[64];
			for (i = 0; i < 64; i++)
			{
				firstVariant[i] = (byte)(firstKey[i] ^ (byte)0x36);
			}

			/* Variant of first 64 bytes where each byte is XOR-ed with the "0x5C" byte. */
			byte[] secondVariant = new byte[64];
			for (i = 0; i < 64; i++)
			{
				secondVariant[i] = (byte)(firstKey[i] ^ (byte)0x5C);
			}

			/* Concatenation of firstVariant and the message. */
			byte[] firstConc = new byte[64 + length];
			firstVariant.CopyTo(firstConc, 0);
			System.Array.Copy(message, 0, firstConc, 64, length);

			/* Find the emptyHmac. */
			for (i = 0; i < firstConc.Length - 12; i++)
			{
				// Before hashing, the first match of the 12 emptyHmac bytes in the buffer is
				// zeroed. A received message is thus hashed as if its authentication field were
				// still the placeholder; when emptyHmac is all zeros, nothing changes.
				int y;
				for (y = 0; y < 12; y++)
				{
					if (firstConc[i + y] != emptyHmac[y])
					{
						break;
					}
				}
				if (y == 12)
				{
					/* Found the hmac, set hmac. */
					for (y = 0; y < 12; y++)
					{
						firstConc[i + y] = 0x00;
					}
					break;
				}
			}

			/* Hash the firstConc. */
			var md = CreateHashAlgorithm(this.AuthenticationProtocol);
			byte[] firstPass = md.ComputeHash(firstConc);

			/* Concatenation of the secondVariant and the firstPass. */
			byte[] secondConc = new byte[firstPass.Length + secondVariant.Length];
			secondVariant.CopyTo(secondConc, 0);
			firstPass.CopyTo(secondConc, secondVariant.Length);

			/* Hash the secondConc. */
			return md.ComputeHash(secondConc);
		}
		/// <summary>
		/// Dispatches on PrivacyProtocol. privacyParameters is passed by reference so the salt
		/// chosen by the cipher routine reaches the caller. None and unknown values throw.
		/// </summary>
		internal byte[] Encrypt(byte[] plainText, ref byte[] privacyParameters)
		{
			switch (this.PrivacyProtocol)
			{
				case QuateTec.PrivacyProtocol.Des:
					return this.encryptDes(plainText, ref privacyParameters);
				case QuateTec.PrivacyProtocol.TripleDes:
					return this.encryptTripleDes(plainText, ref privacyParameters);
                case QuateTec.PrivacyProtocol.Aes128:
					return this.encryptAes(plainText, ref privacyParameters, 128);
                case QuateTec.PrivacyProtocol.Aes192:
					return this.encryptAes(plainText, ref privacyParameters, 192);
                case QuateTec.PrivacyProtocol.Aes256:
					return this.encryptAes(plainText, ref privacyParameters, 256);
				case QuateTec.PrivacyProtocol.None:
					throw new System.InvalidOperationException("Unable to Encrypt with PrivacyProtocol set to None!");
				default:
					throw new System.NotImplementedException();
			}
		}
		/// <summary>
		/// Dispatches on PrivacyProtocol, with privacyParameters as received in the peer's USM
		/// data; unlike Encrypt, it never creates a salt.
		/// </summary>
		internal byte[] Decrypt(byte[] cipherText, int cipherTextLength, byte[] privacyParameters)
		{
			switch (this.PrivacyProtocol)
			{
				case QuateTec.PrivacyProtocol.Des:
					return this.decryptDes(cipherText, cipherTextLength, privacyParameters);
				case QuateTec.PrivacyProtocol.TripleDes:
					return this.decryptTripleDes(cipherText, cipherTextLength, privacyParameters);
                case QuateTec.PrivacyProtocol.Aes128:
					return this.decryptAes(cipherText, cipherTextLength, privacyParameters, 128);
                case QuateTec.PrivacyProtocol.Aes192:
					return this.decryptAes(cipherText, cipherTextLength, privacyParameters, 192);
                case QuateTec.PrivacyProtocol.Aes256:
					return this.decryptAes(cipherText, cipherTextLength, privacyParameters, 256);
				case QuateTec.PrivacyProtocol.None:
					throw new System.InvalidOperationException("Unable to Decrypt with PrivacyProtocol set to None!");
				default:
					throw new System.NotImplementedException();
			}
		}
		/// <summary>
		/// The key is bytes 0 to 7 of the localized privacy key, and the IV is bytes 8 to 15 XOR-ed
		/// with the 8-byte salt. A salt shorter than 8 bytes throws IndexOutOfRangeException.
		/// </summary>
		internal byte[] decryptDes(byte[] cipherText, int cipherTextLength, byte[] privacyParameters)
		{
			var des = new System.Security.Cryptography.DESCryptoServiceProvider();
			byte[] test = this.passwords.GetAuthenticationKeyForEngineId(this.AuthenticationProtocol, this.PrivacyProtocol, EngineId);
			byte[] key = new byte[8];
            System.Array.Copy(test, 0, key, 0,8);
			byte[] iv = new byte[8];
            System.Array.Copy(test, 8, iv, 0, 8);
			for (int i = 0; i < 8; i++)
			{
				iv[i] = (byte)(iv[i] ^ privacyParameters[i]);
			}
			des.Key = key;
			des.IV = iv;
			des.Mode = System.Security.Cryptography.CipherMode.CBC;
			// Zero padding strips nothing on decryption, so filler zeros stay in the output. A
			// cipher length that is not a multiple of 8 makes the transform throw.
			des.Padding = System.Security.Cryptography.PaddingMode.Zeros;
			System.Security.Cryptography.ICryptoTransform dec = des.CreateDecryptor();
			var memStreamOut = new System.IO.MemoryStream();
			var cryptoStreamOut = new System.Security.Cryptography.CryptoStream(memStreamOut, dec, System.Security.Cryptography.CryptoStreamMode.Write);
			cryptoStreamOut.Write(cipherText, 0, cipherTextLength);
			cryptoStreamOut.FlushFinalBlock();
			cryptoStreamOut.Close();
			byte[] plainText = memStreamOut.ToArray();
			return plainText;
		}
		internal byte[] encryptDes(byte[] plainText, ref byte[] privacyParameters)
		{
			var des = new System.Security.Cryptography.DESCryptoServiceProvider();
			byte[] test = this.passwords.GetAuthenticationKeyForEngineId(this.AuthenticationProtocol, this.PrivacyProtocol, EngineId);
			byte[] key = new byte[8];
            System.Array.Copy(test, 0, key, 0, 8);
			byte[] iv = new byte[8];
            System.Array.Copy(test, 8, iv, 0, 8);
			// A caller-supplied salt is reused only when it is exactly 8 bytes long. Otherwise 8
			// random bytes are drawn and returned through the ref parameter for the USM privacy
			// field.
			if (privacyParameters == null || privacyParameters.Length != 8)
			{
				privacyParameters = new byte[8];
				var rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
				rng.GetBytes(privacyParameters);
			}
			for (int i = 0; i < 8; i++)
			{
				iv[i] = (byte)(iv[i] ^ privacyParameters[i]);
			}
			des.Key = key;
			des.IV = iv;
			des.Mode = System.Security.Cryptography.CipherMode.CBC;
			// Zero padding rounds the ciphertext up to whole 8-byte blocks: 45 bytes of plain text
			// give 48 bytes.
			des.Padding = System.Security.Cryptography.PaddingMode.Zeros;
			System.Security.Cryptography.ICryptoTransform enc = des.CreateEncryptor();
			var memStreamOut = new System.IO.MemoryStream();
			var cryptoStreamOut = new System.Security.Cryptography.CryptoStream(memStreamOut, enc, System.Security.Cryptography.CryptoStreamMode.Write);
			cryptoStreamOut.Write(plainText, 0, plainText.Length);
			cryptoStreamOut.FlushFinalBlock();
			cryptoStreamOut.Close();
			byte[] encrypted = memStreamOut.ToArray();
			return encrypted;
		}
		/// <summary>
		/// The key is the first privacyKeySize/8 bytes of the localized key: 16, 24 or 32. The
		/// 16-byte IV is built from EngineBoots, EngineTime and the 8-byte salt, so Decode must
		/// already have set boots and time from the incoming message.
		/// </summary>
		internal byte[] decryptAes(byte[] cipherText, int cipherTextLength, byte[] privacyParameters, int privacyKeySize)
		{
			var aes = new System.Security.Cryptography.RijndaelManaged();
			byte[] test = this.passwords.GetAuthenticationKeyForEngineId(this.AuthenticationProtocol, this.PrivacyProtocol, EngineId);
			int x = privacyKeySize / 8;
			byte[] key = new byte[x];
			System.Array.Copy(test, 0, key, 0, x);

			var salt = System.BitConverter.GetBytes(this.EngineBoots);
			var iv = System.BitConverter.GetBytes(this.EngineTime);
			byte[] newIV = new byte[16];
			// Bytes are taken in reverse of BitConverter's order, which on a little-endian machine
			// yields big-endian. For example, boots 1 and time 300 give IV bytes 00 00 00 01 00 00
			// 01 2C.
			newIV[0] = salt[3];
			newIV[1] = salt[2];
			newIV[2] = salt[1];
			newIV[3] = salt[0];
			newIV[4] = iv[3];
			newIV[5] = iv[2];
			newIV[6] = iv[1];
			newIV[7] = iv[0];
			newIV[8] = privacyParameters[0];
			newIV[9] = privacyParameters[1];
			newIV[10] = privacyParameters[2];
			newIV[11] = privacyParameters[3];
			newIV[12] = privacyParameters[4];
			newIV[13] = privacyParameters[5];
			newIV[14] = privacyParameters[6];
			newIV[15] = privacyParameters[7];
			aes.FeedbackSize = 128;
			aes.BlockSize = 128;
			aes.KeySize = privacyKeySize;
			aes.Key = key;
			aes.IV = newIV;
			aes.Mode = System.Security.Cryptography.CipherMode.CFB;
			aes.Padding = System.Security.Cryptography.PaddingMode.Zeros;

			var dec = aes.CreateDecryptor();
			var memStreamOut = new System.IO.MemoryStream();

			byte[] paddingBytes = null;
			int blockSize = aes.BlockSize / 8;
			// CFB here works on 16-byte blocks, so a short last block is topped up with zeros
			// first. For example, 45 cipher bytes get 3 zero bytes and decrypt to 48 bytes, the
			// last 3 coming from the filler.
			int mod = cipherTextLength % blockSize;
			if (mod > 0)
			{
				paddingBytes = new byte[blockSize - mod];
				System.Array.Clear(paddingBytes, 0, paddingBytes.Length);
			}
			var cryptoStreamOut = new System.Security.Cryptography.CryptoStream(memStreamOut, dec, System.Security.Cryptography.CryptoStreamMode.Write);
			cryptoStreamOut.Write(cipherText, 0, cipherTextLength);
			if (paddingBytes != null)
			{
				cryptoStreamOut.Write(paddingBytes, 0, paddingBytes.Length);
			}
			cryptoStreamOut.FlushFinalBlock();
			cryptoStreamOut.Close();
			byte[] plainText = memStreamOut.ToArray();
			return plainText;
		}
		/// <summary>
		/// Uses the same key slice and IV layout as decryptAes, built from this instance's
		/// EngineBoots and EngineTime. Encode also writes both into the USM data so the receiver
		/// can rebuild the IV.
		/// </summary>
		internal byte[] encryptAes(byte[] plainText, ref byte[] privacyParameters, int privacyKeySize)
		{
			var aes = new System.Security.Cryptography.RijndaelManaged();
			byte[] test = this.passwords.GetAuthenticationKeyForEngineId(this.AuthenticationProtocol, this.PrivacyProtocol, EngineId);
			int x = privacyKeySize / 8;
			byte[] key = new byte[x];
            System.Array.Copy(test, 0, key, 0, x);
			var salt = System.BitConverter.GetBytes(this.EngineBoots);
			var iv = System.BitConverter.GetBytes(this.EngineTime);
			// As in encryptDes, a caller salt is kept only if it is 8 bytes long; otherwise a
			// random one is generated and returned by reference.
			if (privacyParameters == null || privacyParameters.Length != 8)
			{
				privacyParameters = new byte[8];
				var rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
				rng.GetBytes(privacyParameters);
			}
			byte[] newIV = new byte[16];
			newIV[0] = salt[3];
			newIV[1] = salt[2];
			newIV[2] = salt[1];
			newIV[3] = salt[0];
			newIV[4] = iv[3];
			newIV[5] = iv[2];
			newIV[6] = iv[1];
			newIV[7] = iv[0];
			newIV[8] = privacyParameters[0];
			newIV[9] = privacyParameters[1];
			newIV[10] = privacyParameters[2];
			newIV[11] = privacyParameters[3];
			newIV[12] = privacyParameters[4];
			newIV[13] = privacyParameters[5];
			newIV[14] = privacyParameters[6];
			newIV[15] = privacyParameters[7];

			aes.FeedbackSize = 128;
			aes.BlockSize = 128;
			aes.KeySize = privacyKeySize;
			aes.Key = key;
			aes.IV = newIV;
			aes.Mode = System.Security.Cryptography.CipherMode.CFB;
			aes.Padding = System.Security.Cryptography.PaddingMode.Zeros;

			var enc = aes.CreateEncryptor();
			var memStreamOut = new System.IO.MemoryStream();
			var cryptoStreamOut = new System.Security.Cryptography.CryptoStream(memStreamOut, enc, System.Security.Cryptography.CryptoStreamMode.Write);
			cryptoStreamOut.Write(plainText, 0, plainText.Length);
			cryptoStreamOut.FlushFinalBlock();
			cryptoStreamOut.Close();
			// Zero padding makes encrypted a multiple of 16 bytes, for example 48 for 45 bytes of
			// input. Only the first 45 are copied back over the caller's plainText array, which is
			// then returned, so the input buffer now holds ciphertext.
			byte[] encrypted = memStreamOut.ToArray();
			/* The cipher text keeps the length of the plain text. */
			System.Array.Copy(encrypted, plainText, plainText.Length);
			return plainText;
		}
		/// <summary>
		/// The key is the first 24 bytes of the localized key, and the IV is bytes 24 to 31 XOR-ed
		/// with the salt, so that key must be at least 32 bytes. Decryption uses CBC with 8-byte
		/// blocks and zero padding, as in decryptDes.
		/// </summary>
		internal byte[] decryptTripleDes(byte[] cipherText, int cipherTextLength, byte[] privacyParameters)
		{
			var tdes = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
			byte[] test = this.passwords.GetAuthenticationKeyForEngineId(this.AuthenticationProtocol, this.PrivacyProtocol, EngineId);
			byte[] key = new byte[24];
			System.Array.Copy(test, 0, key, 0, key.Length);
			byte[] iv = new byte[8];
			System.Array.Copy(test, 24, iv, 0, 8);
			for (int i = 0; i < 8; i++)
			{
				iv[i] = (byte)(iv[i] ^ (byte)privacyParameters[i]);
			}
			tdes.BlockSize = 64;
			tdes.Key = key;
			tdes.IV = iv;
			tdes.Mode = System.Security.Cryptography.CipherMode.CBC;
			tdes.Padding = System.Security.Cryptography.PaddingMode.Zeros;

			var dec = tdes.CreateDecryptor();
			var memStreamOut = new System.IO.MemoryStream();
			var cryptoStreamOut = new System.Security.Cryptography.CryptoStream(memStreamOut, dec, System.Security.Cryptography.CryptoStreamMode.Write);
			cryptoStreamOut.Write(cipherText, 0, cipherTextLength);
			cryptoStreamOut.FlushFinalBlock();
			cryptoStreamOut.Close();
			byte[] plainText = memStreamOut.ToArray();
			return plainText;
		}
		internal byte[] encryptTripleDes(byte[] plainText, ref byte[] privacyParameters)
		{
			var tdes = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
			byte[] test = this.passwords.GetAuthenticationKeyForEngineId(this.AuthenticationProtocol, this.PrivacyProtocol, EngineId);
			byte[] key = new byte[24];
			System.Array.Copy(test, 0, key, 0, key.Length);
			byte[] iv = new byte[8];
            System.Array.Copy(test, 24, iv, 0, 8);
			// A fresh salt keeps its first 4 random bytes and gets EngineBoots in the last 4, in
			// BitConverter's byte order. A reused 8-byte salt is left as given.
			if (privacyParameters == null || privacyParameters.Length != 8)
			{
				privacyParameters = new byte[8];
				var rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
				rng.GetBytes(privacyParameters);
				/* RFC3414 PAGE 35 Section 8.1.1.1 C. */
                System.Array.Copy(System.BitConverter.GetBytes(this.EngineBoots), 0, privacyParameters, 4, 4);
			}
			for (int i = 0; i < 8; i++)
			{
				iv[i] = (byte)(iv[i] ^ (byte)privacyParameters[i]);
			}
			tdes.BlockSize = 64;
			tdes.Key = key;
			tdes.IV = iv;
			tdes.Mode = System.Security.Cryptography.CipherMode.CBC;
			tdes.Padding = System.Security.Cryptography.PaddingMode.Zeros;

			var enc = tdes.CreateEncryptor();
			var memStreamOut = new System.IO.MemoryStream();
			var cryptoStreamOut = new System.Security.Cryptography.CryptoStream(memStreamOut, enc, System.Security.Cryptography.CryptoStreamMode.Write);
			cryptoStreamOut.Write(plainText, 0, plainText.Length);
			cryptoStreamOut.FlushFinalBlock();
			cryptoStreamOut.Close();
			byte[] encrypted = memStreamOut.ToArray();
			return encrypted;
		}
		/// <summary>
		/// Returns false at once for missing or non-12-byte parameters, which rejects an
		/// authenticated message with an empty authentication field. Otherwise the digest of the
		/// first length bytes, with the received parameters zeroed in place, must match all 12 of
		/// them.
		/// </summary>
		internal bool Verify(byte[] message, int length, byte[] emptyHmac)
		{
			if (emptyHmac == null || emptyHmac.Length != 12)
			{
				return false;
			}
			byte[] hash = this.computeHmac(this.passwords.GetAuthenticationKeyForEngineId(this.AuthenticationProtocol, this.EngineId), message, length, emptyHmac);
			for (int i = 0; i < 12; i++)
			{
				if (hash[i] != emptyHmac[i])
				{
					return false;
				}
			}
			return true;
		}
	}
}
