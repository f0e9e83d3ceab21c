/*
 * Checks runtime license strings against the executing assembly in two ways. The constructor runs
 * ValidateLicense on a dash-separated key, comparing product code, version and a six-character
 * checksum. The checksum comes from a table-driven CRC fed back on itself for ten rounds.
 * VerifyLicense rejects that dash format and expects a Base64 blob instead: a length prefix,
 * Triple DES ciphertext, then an RSA signature whose leading bytes also supply the decryption key
 * and IV. The RSA public key comes from a resource embedded in the assembly and chosen by its
 * product code attribute.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using System.Runtime.Serialization;
using Briderix.Common;

internal class ProductLicenseVerifier {

	#region Fields

	/// <summary>
	/// Three result bytes, each written as two characters, make the six-character checksum.
	/// </summary>
	private static int CRCLen = 3;
	private static ulong CRCRounds = 10;

	#endregion

	#region Constructors

	/// <summary>
	/// Any exception from ValidateLicense propagates unchanged, so IsValid is set true only when
	/// every check passed.
	/// </summary>
	internal ProductLicenseVerifier(string runtimeLicense) {
		try {
			string[] parts = ValidateLicense(runtimeLicense);
		}
		catch {
			throw;
		}

		IsValid = true;
	}

	#endregion

	private bool valid;

	#region Properties

	internal bool IsValid {
		get { return valid; }
		set { valid = value; }
	}
	#endregion

	#region Methods

	/// <summary>
	/// Fewer than five groups throws, listing each parsed group in the message, e.g. "a-b" lists
	/// Part [0] and Part [1].
	/// </summary>
	protected string[] ParseLicenseParts(string license) {
		string[] parts = license.Split('-');

		if (parts.Length < 5) {
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < parts.Length; i++) {
				sb.Append("Part [").Append(i).Append("] :");
				sb.AppendLine(parts[i]);
			}
			string parsed = sb.ToString();
			sb = null;
			throw new Briderix.Sockets.BriderixLicenseException(string.Format("There was an error parsing.\r\n Product License: {0}\r\n{1}", license, parsed));
		}

		return parts;
	}

	protected string[] ValidateLicense(string runtimeLicense) {
		string[] licenseBits = ParseLicenseParts(runtimeLicense);
		string productSignature = ProductInfo.GetProductCode();

		// The match is a case-insensitive prefix, so a first group "3550P" passes for product code
		// "3550".
		if (!licenseBits[0].StartsWith(productSignature, StringComparison.OrdinalIgnoreCase)) {
			throw new Briderix.Sockets.BriderixLicenseException(string.Format("The runtime license {0} is for another product.", runtimeLicense));
		}

		Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
		Version licenseVersion = new Version(licenseBits[1]);

		// When the executing assembly's major version is 1 the version test is skipped; otherwise
		// major and minor must match the license's second group.
		if (currentVersion.Major != 1 && (currentVersion.Major != licenseVersion.Major || currentVersion.Minor != licenseVersion.Minor)) {
			throw new Briderix.Sockets.BriderixLicenseException("The product license is for another version of the product.");
		}
		else if (licenseBits[3] != ComputeChecksum(licenseBits)) {
			throw new Briderix.Sockets.BriderixLicenseException("The product license is invalid.");
		}

		return licenseBits;
	}

	protected string ComputeChecksum(string[] licenseParts) {
		// Only the first three groups feed the checksum, joined with dashes as in the key itself.
		var payload = Encoding.ASCII.GetBytes(string.Format("{0}-{1}-{2}", licenseParts[0], licenseParts[1], licenseParts[2]));
		return ComputeCrc32Hex(payload);
	}

	/// <summary>
	/// Each round hashes the buffer and writes one byte per input byte into result, then copies
	/// result over the input, so each round hashes the last one's output; the caller's array is
	/// overwritten.
	/// </summary>
	protected string ComputeCrc32Hex(byte[] bytes2hash) {
		byte[] bytes = new byte[bytes2hash.Length];
		ulong[] CRC_TABLE = new ulong[256];

		ulong magic = 2938327934;
		InitializeCRC_TABLE(CRC_TABLE);
		for (ulong i = 0; i < CRCRounds; i++) {
			BlackBoxTransformation(magic, bytes2hash, bytes, CRC_TABLE);
			bytes.CopyTo(bytes2hash, 0);
		}

		string crcResult = "";
		for (int i = 0; i < CRCLen; i++) {
			// Low nibble first, so byte 0xA3 gives "3" then "a".
			crcResult += GetCrcChar((byte)(bytes[i] % 16)).ToString();
			crcResult += GetCrcChar((byte)(bytes[i] / 16)).ToString();
		}

		return crcResult;
	}

	/// <summary>
	/// Builds the standard 256-entry reflected CRC-32 table: each byte is shifted right eight
	/// times, XORed with the polynomial whenever the bit shifted out is 1.
	/// </summary>
	private void InitializeCRC_TABLE(ulong[] CRC_TABLE) {
		for (ulong n = 0; n < 256; n++) {
			ulong c = n;
			for (int k = 0; k < 8; k++) {
				if ((c % 2) == 1)
					c = 0xEDB88320 ^ (c >> 1);

				else
					c = (c >> 1);
			}
			CRC_TABLE[n] = c;
		}
	}

	/// <summary>
	/// Runs a CRC-32 step per byte, inverting the start and end values, and stores the low byte of
	/// the running value after each step in reverse position; result must be at least as long as
	/// buf.
	/// </summary>
	private ulong BlackBoxTransformation(ulong init_crc, byte[] buf, byte[] result, ulong[] CRC_TABLE) {
		ulong c = init_crc ^ 0xFFFFFFFF;
		for (uint n = 0; n < buf.Length; n++) {
			c = CRC_TABLE[(c ^ buf[n]) % 256] ^ (c >> 8);
			result[buf.Length - n - 1] = (byte)(c % 256);
		}
		return (c ^ 0xFFFFFFFF);
	}

	/// <summary>
	/// Values 0 to 9 map to '0' to '9' and 10 to 15 to 'a' to 'f', giving lowercase hex digits.
	/// </summary>
	private char GetCrcChar(byte val) {
		if (val < 10) {
			return (char)(val + (byte)'0');
		}
		else {
			return (char)(val + (byte)'W');
		}
	}

	#endregion

	#region Private Methods

	internal static void VerifyLicense(string runtimeLicense) {
		// Keys in the dash format (four digits, optional P, version, three digits, six hex) are
		// refused before any Base64 decoding.
		Regex regex = new Regex("^(\\d{4}[P]?-(\\d.\\d)-\\d{3}-[0-9a-f]{6})");
		if (regex.IsMatch(runtimeLicense)) {
			throw new Briderix.Sockets.BriderixLicenseException(string.Format("The runtime license {0} is in an old format. Please contact Briderix Communications or reference the online documentation for instructions on generating a new runtime license.", runtimeLicense));
		}

		RSAParameters parameters;
		using (Stream keyStream = OpenPublicKeyStream()) {
			parameters = ReadPublicKey(keyStream);
		}

		using (RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider()) {
			rsaProvider.ImportParameters(parameters);

			using (SHA256 sha = SHA256.Create()) {
				// Layout is four ASCII digits giving the ciphertext length, that many ciphertext
				// bytes, then the signature; a 300-byte blob with prefix "0040" yields 40
				// ciphertext bytes and a 256-byte signature.
				byte[] byteLicense = Convert.FromBase64String(runtimeLicense);

				using (MemoryStream stream = new MemoryStream(byteLicense)) {
					byte[] lenBuf = new byte[4];
					stream.Read(lenBuf, 0, 4);
					int len = int.Parse(Encoding.UTF8.GetString(lenBuf));
					byte[] plainText = new byte[len];
					byte[] signature = new byte[byteLicense.Length - (len + 4)];

					stream.Read(plainText, 0, plainText.Length);
					stream.Read(signature, 0, signature.Length);

					// The ciphertext is decrypted with key material from the signature, and the
					// signature is then verified against the decrypted text.
					plainText = DecryptBytes(plainText, signature);

					if (!rsaProvider.VerifyData(plainText, "SHA256", signature)) {
						throw new Briderix.Sockets.BriderixLicenseException(string.Format("The runtime license {0} is invalid.", runtimeLicense));
					}

					string[] parts = Encoding.UTF8.GetString(plainText).Split('-');

					string productCode = parts[0];
					// A trailing "P" is cut by keeping the first four characters, so "3550P-6.1"
					// compares as "3550-6.1".
					if (productCode.EndsWith("P")) {
						productCode = productCode.Substring(0, 4);
					}

					string licenseProduct = string.Format("{0}-{1}", productCode, parts[1]);

					string assemblyProduct = ProductInfo.GetProductCodeAndVersion();
					if (licenseProduct != assemblyProduct) {
						throw new Briderix.Sockets.BriderixLicenseException("Assembly product code/version <" + assemblyProduct + "> does not match provided runtimeLicense <" + licenseProduct + ">.");
					}
					return;
				}
			}
		}
	}

	internal static Stream OpenPublicKeyStream() {
		Assembly licenseAssembly = Assembly.GetExecutingAssembly();
		ProductCodeAttribute product = Attribute.GetCustomAttribute(licenseAssembly, typeof(ProductCodeAttribute)) as ProductCodeAttribute
			?? throw new InvalidOperationException("The product code could not be found.");
		// The resource name is the assembly name, ".keys.", then the product code;
		// GetManifestResourceStream returns null if no such resource exists.
		return licenseAssembly.GetManifestResourceStream(licenseAssembly.GetName().Name + ".keys." + product.ProductCode);
	}

	/// <summary>
	/// Uses the same oversized buffer read loop as the text decryption, then copies out exactly the
	/// bytes read.
	/// </summary>
	internal static byte[] DecryptBytes(byte[] msg, byte[] IV) {
		using (var stream = new MemoryStream(msg)) {
			var cryptoStream = new CryptoStream(stream, Create3DesCryptoTransform(false, IV), CryptoStreamMode.Read);
			byte[] bytes = new byte[msg.Length + 8];

			int num = 0;
			int num2;

			while ((num2 = cryptoStream.Read(bytes, num, bytes.Length - num)) != 0) {
				num += num2;
			}

			var finalResult = new byte[num];
			Array.Copy(bytes, 0, finalResult, 0, num);
			return finalResult;
		}
	}

	internal static RSAParameters ReadPublicKey(Stream stream) {
		var reader = XmlDictionaryReader.CreateTextReader(stream,
			new XmlDictionaryReaderQuotas());

		// Passing true makes the serializer require the root element to match the contract name; a
		// null result throws.
		var xml = (new DataContractSerializer(typeof(RSAParametersSerializable))
			.ReadObject(reader, true) as RSAParametersSerializable);
		if (xml == null) {
			throw new InvalidOperationException("The runtime key could not be verified.");
		}

		reader.Close();
		return xml.RSAParameters;
	}

	private static ICryptoTransform Create3DesCryptoTransform(bool encrypt, byte[] IV) {
		var len = IV.Length;
		const int sizeOfGuid = 24;

		// The first 16 bytes become the key and the next 8 the IV, so at least 24 are needed and
		// any further bytes are ignored.
		if (len < sizeOfGuid) {
			throw new Exception("Invalid runtime signature.");
		}

		var key = new byte[16];
		var vector = new byte[8];
		Array.Copy(IV, 0, key, 0, 16);
		Array.Copy(IV, 16, vector, 0, 8);
		using (var tripDes = TripleDES.Create()) {
			if (encrypt) {
				return tripDes.CreateEncryptor(key, vector);
			}
			return tripDes.CreateDecryptor(key, vector);
		}
	}

	#endregion Private Methods
}
