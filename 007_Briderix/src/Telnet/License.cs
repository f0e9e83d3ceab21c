using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Xml;
using Briderix.Telnet;
using Briderix.Sockets;

/// <summary>
/// Class responsible for verifying Briderix Runtime Licenses.
/// </summary>
internal class LicenseValidator
{
	/// <summary>
	/// Verifies if the product license defined in the application config is valid.
	/// </summary>
	/// <param name="runtimeLicense">The license acquired by the user via App.config, Project Properties UI, etc.</param>
	/// <exception cref="BriderixLicenseException">Thrown when the license cannot be verified.</exception>
	internal LicenseValidator(string runtimeLicense)
	{
		try
		{
			// IsValid is set only if validation returns. Any exception propagates to the caller
			// unchanged.
			ValidateLicense(runtimeLicense);
		}
		catch
		{
			throw;
		}
		IsValid = true;
	}
	private bool _isVerified = false;
	internal bool IsValid { get { return _isVerified; } set { _isVerified = value; } }

	/// <summary>
	/// Splits the product license into its parts.
	/// </summary>
	/// <param name="productLicense">The product license.</param>
	/// <exception cref="BriderixLicenseException">Thrown when the license cannot be parsed.</exception>
	protected string[] SplitLicenseParts(string productLicense)
	{
		// Get the license, and make sure it's got a valid format.

		string[] licenseParts = productLicense.Split('-');

		// Make sure indexes exist. If an exception is thrown we don't want it to happen on the client.

		if (licenseParts.Length < 5)
		{
			StringBuilder licensePartsText = new StringBuilder();
			for (int i = 0; i < licenseParts.Length; i++)
			{
				licensePartsText.Append("Part [");
				licensePartsText.Append(i);
				licensePartsText.Append("] :");
				licensePartsText.AppendLine(licenseParts[i]);
			}
			string licensePartsString = licensePartsText.ToString();
			licensePartsText = null;
			throw new BriderixLicenseException(string.Format("There was an error parsing.\r\n Product License: {0}\r\n{1}", productLicense,licensePartsString));
		}

		return licenseParts;
	}

	/// <summary>
	/// Used to verify the license provided by the developer matches the expected format.
	/// </summary>
	/// <param name="productLicense">The license provided by the developer.</param>
	/// <exception cref="BriderixLicenseException">Thrown when the product license is invalid.</exception>
	/// <returns>Array containing license information arranged in the following order: Product code, major.minor version, build, checksum.</returns>
	protected string[] ValidateLicense(string productLicense)
	{
		// Get the license, and make sure it's got a valid format.

		string[] licenseParts = SplitLicenseParts(productLicense);

		// Make sure the license is for the current product.

		if (!licenseParts[0].StartsWith(Briderix.Common.LicenseManager.GetProductCode(), StringComparison.OrdinalIgnoreCase))
		{
			throw new BriderixLicenseException(string.Format("The runtime license {0} is for another product.", productLicense));
		}


		// Make sure the major and minor versions match the major and minor versions provided in the license.

		Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;

		// Part 1 must parse as a Version, for example "2.1". Otherwise Version throws an exception
		// that is not a BriderixLicenseException.
		Version licenseVersion = new Version(licenseParts[1]);

		// An assembly version of 1.x licenses all 1.x.x versions.

		if (assemblyVersion.Major != 1)
		{
			// When the assembly major version is 1, the license version is parsed but not
			// compared.
			if (assemblyVersion.Major != licenseVersion.Major)
				throw new BriderixLicenseException("The product license is for another version of the product.");

			  if (assemblyVersion.Minor != licenseVersion.Minor)
				throw new BriderixLicenseException("The product license is for another version of the product.");
		}

		  // Verify the checksum between the product code/major minor/build is what we expect.

		if (licenseParts[3] != ComputeLicenseChecksum(licenseParts))
			throw new BriderixLicenseException("The product license is invalid.");

		// If we've made it this far, we're good!
		return licenseParts;
	}

	/// <summary>
	/// Used to create the checksum value. It is derived from repeated CRC32 passes over the concatenated
	/// values of Product code, major/minor version, and build.
	/// </summary>
	/// <param name="licenseParts">An array where each index represents a part of the license.</param>
	/// <returns>Returns the 6 char checksum value that signifies the user's rights to use the product they are using.</returns>
	protected string ComputeLicenseChecksum(string[] licenseParts)
	{
		// The parts are rejoined with dashes before hashing, e.g. "X", "2.1", "005" hash as the
		// ASCII bytes of "X-2.1-005".
		byte[] hashValue = Encoding.ASCII.GetBytes(string.Format("{0}-{1}-{2}", licenseParts[0], licenseParts[1], licenseParts[2]));

		return ComputeCrc32Hex(hashValue);
	}

	private static int NUM_HASHES = 3;
	private static ulong INITIAL_SEED = 10;

	protected string ComputeCrc32Hex(byte[] hashValue)
	{
		byte[] hashBytes = new byte[hashValue.Length];

		// This is the same array as hashValue, so each pass overwrites the caller's bytes.
		byte[] hashValueCopy = hashValue;

		ulong[] crc32Table = new ulong[256];

		//init crc32 table
		generateCrc32Table(crc32Table);

		ulong seed = 0xAF23537E;

		// INITIAL_SEED serves as a pass count. Each of the ten passes rehashes the previous pass's
		// output with the same seed.
		for (ulong i = 0; i < INITIAL_SEED; i++)
		{
			// The returned CRC is discarded. Only the per-byte values written into hashBytes are
			// used.
			calculateCRC32(seed, hashValueCopy, hashBytes, crc32Table);
			hashBytes.CopyTo(hashValueCopy, 0);
		}
		string buffer = "";
		// Uses the first three output bytes, low nibble first, giving six hex characters. For
		// example, byte 0x4B yields "b4". Input shorter than three bytes throws.
		for (int j = 0; j < NUM_HASHES; j++)
		{
			buffer += convertByte((byte)(hashBytes[j] % 16)).ToString();
			buffer += convertByte((byte)(hashBytes[j] / 16)).ToString();
		}
		return buffer;
	}

	/// <summary>
	/// Init CRC32 Table.
	/// </summary>
	private void generateCrc32Table(ulong[] crc32Table)
	{
		ulong crc;

		//256 values representing ASCII character codes.
		for (ulong i = 0; i < 256; i++)
		{
			// Each entry is i shifted right eight times, XORed with the constant whenever the bit
			// shifted out is 1.
			crc = i;

			for (ulong j = 0; j < 8; j++)
			{
				if ((crc % 2) == 1)
				{
					crc = ((ulong)3988292384) ^ (crc >> 1);
				}
				else
				{
					crc = (crc >> 1);
				}
			}
			crc32Table[i] = crc;
		}
	}

	private ulong calculateCRC32(ulong seed, byte[] inputBytes, byte[] outputBytes, ulong[] crc32Table)
	{
		ulong crc = seed ^ 0xffffffff;

		for (uint i = 0; i < inputBytes.Length; i++)
		{
			crc = crc32Table[((crc ^ inputBytes[i]) % 256)] ^ (crc >> 8);
			// Output is written back to front: the running CRC's low byte after input byte i lands
			// at index Length-1-i. outputBytes must be at least as long as inputBytes.
			outputBytes[inputBytes.Length - i - 1] = (byte)(crc % 256);
		}
		return crc ^ 0xffffffff;
	}

	/// <summary>
	/// Convert a number to its lowercase hexadecimal digit.
	/// </summary>
	private char convertByte(byte num)
	{
		// Expects 0 to 15. For example, 10 maps to 'a' and 15 to 'f'.
		if (num < 10)
		{
			return (char)(num + '0');
		}
		else
		{
			return (char)(num - 10 + 'a');
		}
	}

	internal static void VerifyRuntimeLicense(string runtimeLicense)
	{
		Regex rX = new Regex(@"^(\d{4}[P]?-(\d.\d)-\d{3}-[0-9a-f]{6})");

		// Keys in the old dash-separated layout are rejected before any Base64 decoding.
		bool isOldFormat = rX.IsMatch(runtimeLicense);

		if (isOldFormat)
		{
			throw new BriderixLicenseException(string.Format("The runtime license {0} is in an old format. Please contact Briderix Communications or reference the online documentation for instructions on generating a new runtime license.", runtimeLicense));
		}

        RSAParameters pubKeyInfo;

	    using (Stream s = OpenKeyResource())
        {
            pubKeyInfo = ReadRsaParameters(s);
        }

        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
		{
		    rsa.ImportParameters(pubKeyInfo);

			using (SHA256 sha512 = SHA256.Create())
			{
                // Container layout is four ASCII digits giving the payload length, then the
                // payload, then the signature filling the rest. With 100 bytes and "0040", the
                // payload is 40 bytes and the signature 56.
                byte[] containerBytes = Convert.FromBase64String(runtimeLicense);

			    using(MemoryStream licStream = new MemoryStream(containerBytes))
			    {
			        byte[] licLength = new byte[4];
                    licStream.Read(licLength, 0, 4);
                    // Four digit characters cap the payload length at 9999. Non-digits throw
                    // FormatException.
                    Int32 licLengthHex = Int32.Parse(Encoding.UTF8.GetString(licLength));

                    byte[] logicalLicBytes = new byte[licLengthHex];
                    byte[] signatureBytes = new byte[containerBytes.Length - (licLengthHex + 4)];

                    licStream.Read(logicalLicBytes, 0, logicalLicBytes.Length);
                    licStream.Read(signatureBytes, 0, signatureBytes.Length);

                    // The signature bytes also supply the decryption key and IV. The payload is
                    // decrypted first, and the signature is then verified against the decrypted
                    // bytes.
                    logicalLicBytes = DecryptPayload(logicalLicBytes, signatureBytes);
                    bool isLicenseVerified = rsa.VerifyData(logicalLicBytes, "SHA256", signatureBytes);

			        if (isLicenseVerified == false)
			        {
			            throw new BriderixLicenseException(string.Format("The runtime license {0} is invalid.", runtimeLicense));
			        }

			        // The decrypted text is dash-separated, with the product code at index 0 and
			        // the version at index 1.
			        string[] containerParts = Encoding.UTF8.GetString(logicalLicBytes).Split(new[] { '-' });

			        string containerRuntimeProductCode = containerParts[0];

                    if (containerRuntimeProductCode.EndsWith("P"))
                    {
                        // A code ending in "P" is cut to its first four characters before
                        // comparison.
                        containerRuntimeProductCode = containerRuntimeProductCode.Substring(0,4);
                    }

                    string containerProduct = String.Format("{0}-{1}", containerRuntimeProductCode, containerParts[1]);
			        string executingAssemblyProduct = Briderix.Common.LicenseManager.GetProductCodeWithVersion();

			        if (containerProduct != executingAssemblyProduct)
			        {
			            throw new BriderixLicenseException("Assembly product code/version <" + executingAssemblyProduct + "> does not match provided runtimeLicense <" + containerProduct + ">.");
			        }
			    }
			}
		}
	}

    internal static Stream OpenKeyResource()
    {
        Assembly executingAssembly = Assembly.GetExecutingAssembly();

        Briderix.Common.ProductCodeAttribute productAttribute = (Attribute.GetCustomAttribute(executingAssembly, typeof(Briderix.Common.ProductCodeAttribute)) as Briderix.Common.ProductCodeAttribute) ?? throw (new InvalidOperationException("The product code could not be found."));

        // The resource name is the assembly name, then ".keys.", then the product code. A missing
        // ProductCodeAttribute throws InvalidOperationException.
        return executingAssembly.GetManifestResourceStream(executingAssembly.GetName().Name + ".keys." + productAttribute.ProductCode);
    }

    internal static byte[] DecryptPayload(byte[] inputBytes, byte[] inputKey)
    {
        using (MemoryStream inputStream = new MemoryStream(inputBytes))
        {
            CryptoStream dCryptStream = new CryptoStream(inputStream, GetDecryptTransform(inputKey), CryptoStreamMode.Read);
            byte[] decryptedInputBytes = new byte[inputBytes.Length + 8];
            int totalBytes = 0;
            int readBytes;
            // Reads until the stream returns 0, then trims the output to the bytes actually
            // produced.
            while ((readBytes = dCryptStream.Read(decryptedInputBytes, totalBytes, decryptedInputBytes.Length - totalBytes)) != 0)
            {
                totalBytes += readBytes;
            }
            byte[] outputBytes = new byte[totalBytes];
            Array.Copy(decryptedInputBytes, 0, outputBytes, 0, totalBytes);

            return outputBytes;
        }
    }

    internal static RSAParameters ReadRsaParameters(Stream s)
    {
        XmlDictionaryReader xmlDictionaryReader = XmlDictionaryReader.CreateTextReader(s, new XmlDictionaryReaderQuotas());
        var dcs = new DataContractSerializer(typeof(RSAParametersSerializable));

        RSAParametersSerializable data = dcs.ReadObject(xmlDictionaryReader, true) as RSAParametersSerializable;

        // A deserialized object of the wrong type comes back as null and is rejected here.
        if (data == null)
        {
            throw new InvalidOperationException("The runtime key could not be verified.");
        }

        xmlDictionaryReader.Close();

        return data.RSAParameters;
    }

    private static ICryptoTransform GetDecryptTransform(Byte[] byteArray)
    {
        int keylength = byteArray.Length;
        // Needs at least 24 bytes: the first 16 become the key and the next 8 the IV. Any further
        // bytes are ignored.
        if (keylength < 24)
            throw new Exception("Invalid runtime signature.");
        Byte[] saltValue = new Byte[16];
        Byte[] Vector = new Byte[8];
        Array.Copy(byteArray, 0, saltValue, 0, 16);
        Array.Copy(byteArray, 16, Vector, 0, 8);
        using (TripleDES dCrypt = TripleDES.Create())
        {
            return dCrypt.CreateDecryptor(saltValue, Vector);
        }
    }
}

namespace Briderix.Telnet
{
	/// <summary>
	/// The License class exists so that the user can set the runtime license sent by
	/// Briderix Communications.
	/// </summary>
	/// <exception cref="BriderixLicenseException">Thrown when the product license isn't in a valid format.</exception>
	/// <exception cref="ArgumentException">Thrown when the runtimeLicense argument is null or empty string.</exception>
	public class License
	{
		/// <summary>
		/// Supply the license issued to you by Briderix Communications. This must be called before the first
		/// instantiation of any products. Instantiating then calling Set() will result in a BriderixLicenseException.
		/// </summary>
		/// <param name="runtimeLicense">The license sent to you by Briderix Communications.</param>
		public static void Set(string runtimeLicense)
		{
			// Null and empty are rejected as ArgumentException before any wrapping.
			if (string.IsNullOrEmpty(runtimeLicense))
			{
				throw new ArgumentException("Parameter runtimeLicense must not be null or empty.", "runtimeLicense");
			}

			try
			{
				// Underscores become slashes before comparing and storing, so a key written with
				// '_' matches its '/' form.
				string adjustedRuntimeLicense = runtimeLicense.Replace('_', '/');

				// Setting the key already stored returns without validating again.
				if (adjustedRuntimeLicense == Briderix.Common.LicenseManager.RuntimeLicenseKey)
					return;

				Briderix.Common.LicenseManager.ValidateTrialLicense(adjustedRuntimeLicense);

				Briderix.Common.LicenseManager.RuntimeLicenseKey = adjustedRuntimeLicense;
			}
			catch(Exception ex) when (!(ex is BriderixLicenseException))
			{
				// BriderixLicenseException passes through unchanged. Every other exception is
				// wrapped in one, with the original as inner exception.
				throw new BriderixLicenseException("License.Set(\"" + runtimeLicense + "\") has an invalid runtime License argument. Remove License.Set() from your code to enable default licensing and operate as a free 30-day trial.", ex);
			}
		}
	}
}
