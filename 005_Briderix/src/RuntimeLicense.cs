/*
 * Checks license strings in two ways. The constructor splits a dash-separated key and requires at
 * least five parts. It matches the product code from the assembly attribute and, unless the
 * assembly's major version is 1, also major and minor version. It then compares part 3 with a
 * checksum of parts 0–2. VerifyRuntimeLicense instead decodes a base64 blob holding a length, an
 * encrypted payload and an RSA signature, decrypts the payload with key material cut from the
 * signature, verifies the signature with a public key from an embedded resource, and compares
 * product code and version with the assembly's.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using Briderix.Common;
using Briderix.Sockets;

internal class RuntimeLicense
{
    /// <summary>
    /// Number of output bytes turned into hex; each gives two characters, so a checksum is six
    /// characters long.
    /// </summary>
    private static int hexByteCount = 3;
    /// <summary>
    /// How many CRC passes run, each pass taking the previous pass's output as its input.
    /// </summary>
    private static ulong checksumRounds = 10;

    private bool isLicensed;

    internal bool IsLicensed
    {
        get { return isLicensed; }
        set { isLicensed = value; }
    }

    /// <summary>
    /// Every failed check throws, so any instance that finishes construction has IsLicensed true.
    /// </summary>
    internal RuntimeLicense(string license)
    {
        ValidateLicenseFields(license);
        IsLicensed = true;
    }

    protected string[] ParseLicenseParts(string license)
    {
        // Extra dashes yield extra parts, which are ignored; fewer than five parts fail with a
        // message listing each part, e.g. "AB-1.0-7" gives three parts and is rejected.
        string[] parts = license.Split(new char[] { '-' });
        if (parts.Length < 5)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < parts.Length; i++)
            {
                builder.Append("Part [");
                builder.Append(i);
                builder.Append("] :");
                builder.AppendLine(parts[i]);
            }
            string details = builder.ToString();
            throw new BriderixLicenseException(string.Format("There was an error parsing.\r\n Product License: {0}\r\n{1}", license, details));
        }
        return parts;
    }

    protected string[] ValidateLicenseFields(string license)
    {
        string[] parts = ParseLicenseParts(license);
        string productCode = LicenseManager.GetProductCode();

        // Prefix match ignoring case, so part 0 may carry further characters after the product
        // code.
        if (!parts[0].StartsWith(productCode, StringComparison.OrdinalIgnoreCase))
            throw new BriderixLicenseException(string.Format("The runtime license {0} is for another product.", license));

        Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
        // Version parsing throws its own exceptions, not BriderixLicenseException, when part 1 is
        // not a version. An assembly at 2.1 accepts "2.1" or "2.1.5" but rejects "2.0"; an
        // assembly at major 1 accepts any parseable version.
        Version licenseVersion = new Version(parts[1]);
        if (assemblyVersion.Major != 1)
        {
            if (assemblyVersion.Major != licenseVersion.Major || assemblyVersion.Minor != licenseVersion.Minor)
                throw new BriderixLicenseException("The product license is for another version of the product.");
        }

        // The checksum covers only parts 0–2, so part 4 and later are not checked.
        if (parts[3] != ComputeChecksum(parts))
            throw new BriderixLicenseException("The product license is invalid.");

        return parts;
    }

    protected string ComputeChecksum(string[] parts)
    {
        // ASCII encoding turns non-ASCII characters into '?' before hashing.
        byte[] data = Encoding.ASCII.GetBytes(string.Format("{0}-{1}-{2}", parts[0], parts[1], parts[2]));
        return ComputeCrc32Hex(data);
    }

    protected string ComputeCrc32Hex(byte[] data)
    {
        // input is the caller's array and is overwritten after each round by the CopyTo below.
        byte[] output = new byte[data.Length];
        byte[] input = data;
        ulong[] table = new ulong[256];
        ulong seed = 2938327934ul;

        BuildCrcTable(table);
        // Each round starts again from the same seed but over the previous round's output bytes.
        for (ulong round = 0; round < checksumRounds; round++)
        {
            UpdateCrc(seed, input, output, table);
            output.CopyTo(input, 0);
        }

        string result = "";
        // Low nibble is written before high nibble, so the byte 0x3C (60) gives 60 % 16 = 12 →
        // 'c', then 60 / 16 = 3 → "c3".
        for (int i = 0; i < hexByteCount; i++)
        {
            result += HexDigit((byte)(output[i] % 16)).ToString();
            result += HexDigit((byte)(output[i] / 16)).ToString();
        }
        return result;
    }

    private void BuildCrcTable(ulong[] table)
    {
        // For each of the 256 byte values, eight shift steps are applied, xoring in the constant
        // whenever the low bit is 1; the results feed the lookup in UpdateCrc.
        for (ulong index = 0; index < 256; index++)
        {
            ulong value = index;
            for (ulong bit = 0; bit < 8; bit++)
            {
                if (value % 2 == 1)
                    value = 0xEDB88320ul ^ (value >> 1);
                else
                    value = value >> 1;
            }
            table[index] = value;
        }
    }

    private ulong UpdateCrc(ulong seed, byte[] input, byte[] output, ulong[] table)
    {
        // Each input byte updates the running value, and its low byte goes to position length − 1
        // − i, so output holds the running low bytes in reverse order; with 3 bytes, input[0] sets
        // output[2] and input[2] sets output[0].
        ulong crc = seed ^ 0xFFFFFFFFul;
        for (int i = 0; i < input.Length; i++)
        {
            crc = table[(crc ^ input[i]) % 256] ^ (crc >> 8);
            output[input.Length - i - 1] = (byte)(crc % 256);
        }
        return crc ^ 0xFFFFFFFFul;
    }

    /// <summary>
    /// Maps 0–9 to '0'–'9' and 10–15 to 'a'–'f'; callers pass only nibbles, so larger values do not
    /// arise.
    /// </summary>
    private char HexDigit(byte value)
    {
        if (value < 10)
            return (char)(value + '0');
        return (char)(value - 10 + 'a');
    }

    internal static void VerifyRuntimeLicense(string license)
    {
        // Keys shaped like four digits, an optional P, a version, three digits and six hex
        // characters are rejected up front with a format message, before any base64 decoding.
        Regex oldFormat = new Regex("^(\\d{4}[P]?-(\\d.\\d)-\\d{3}-[0-9a-f]{6})");
        if (oldFormat.IsMatch(license))
            throw new BriderixLicenseException(string.Format("The runtime license {0} is in an old format. Please contact Briderix Communications or reference the online documentation for instructions on generating a new runtime license.", license));

        RSAParameters parameters;
        // The public key parameters come from an embedded resource chosen by the product code.
        using (Stream keyStream = OpenKeyStream())
        {
            parameters = ReadRsaParameters(keyStream);
        }

        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.ImportParameters(parameters);
            using (SHA256.Create())
            {
                byte[] raw = Convert.FromBase64String(license);
                using (MemoryStream stream = new MemoryStream(raw))
                {
                    // Layout: the first four bytes are the payload length as UTF-8 digit text, the
                    // next that many bytes are the payload, and the rest is the signature. For
                    // example, 400 raw bytes starting with "0120" give a 120-byte payload and a
                    // 276-byte signature.
                    byte[] lengthBytes = new byte[4];
                    stream.Read(lengthBytes, 0, 4);
                    int payloadLength = int.Parse(Encoding.UTF8.GetString(lengthBytes));
                    byte[] payload = new byte[payloadLength];
                    byte[] signature = new byte[raw.Length - (payloadLength + 4)];
                    stream.Read(payload, 0, payload.Length);
                    stream.Read(signature, 0, signature.Length);

                    // Signature bytes double as decryption key material, so the signature must be
                    // at least 24 bytes; the RSA check then runs on the decrypted plaintext.
                    payload = DecryptPayload(payload, signature);
                    if (!rsa.VerifyData(payload, "SHA256", signature))
                        throw new BriderixLicenseException(string.Format("The runtime license {0} is invalid.", license));

                    // A trailing "P" on the product code is dropped by keeping its first four
                    // characters; "code-version" must then equal the assembly's string exactly,
                    // e.g. "1234P" with "2.1" becomes "1234-2.1".
                    string[] parts = Encoding.UTF8.GetString(payload).Split(new char[] { '-' });
                    string productCode = parts[0];
                    if (productCode.EndsWith("P"))
                        productCode = productCode.Substring(0, 4);

                    string licensed = string.Format("{0}-{1}", productCode, parts[1]);
                    string expected = LicenseManager.GetProductCodeWithVersion();
                    if (licensed != expected)
                        throw new BriderixLicenseException("Assembly product code/version <" + expected + "> does not match provided runtimeLicense <" + licensed + ">.");
                }
            }
        }
    }

    /// <summary>
    /// Resource name is the assembly name, ".keys.", then the product code;
    /// GetManifestResourceStream returns null when no such resource exists.
    /// </summary>
    internal static Stream OpenKeyStream()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        ProductCodeAttribute attribute = Attribute.GetCustomAttribute(assembly, typeof(ProductCodeAttribute)) as ProductCodeAttribute;
        if (attribute == null)
            throw new InvalidOperationException("The product code could not be found.");
        return assembly.GetManifestResourceStream(assembly.GetName().Name + ".keys." + attribute.ProductCode);
    }

    /// <summary>
    /// Reads the decrypting stream until Read returns 0; the buffer leaves 8 bytes beyond the input
    /// length, and the result is trimmed to the bytes actually produced.
    /// </summary>
    internal static byte[] DecryptPayload(byte[] data, byte[] key)
    {
        using (MemoryStream input = new MemoryStream(data))
        {
            CryptoStream decryptor = new CryptoStream(input, CreateTransform(false, key), CryptoStreamMode.Read);
            byte[] buffer = new byte[data.Length + 8];
            int total = 0;
            int read = -1;
            while (read != 0)
            {
                read = decryptor.Read(buffer, total, buffer.Length - total);
                total += read;
            }

            byte[] result = new byte[total];
            Array.Copy(buffer, 0, result, 0, total);
            return result;
        }
    }

    /// <summary>
    /// Deserializes the key from XML with default reader quotas; a result of the wrong type or null
    /// raises InvalidOperationException.
    /// </summary>
    internal static RSAParameters ReadRsaParameters(Stream stream)
    {
        XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(stream, new XmlDictionaryReaderQuotas());
        RSAParametersSerializable parameters = new DataContractSerializer(typeof(RSAParametersSerializable)).ReadObject(reader, true) as RSAParametersSerializable;
        if (parameters == null)
            throw new InvalidOperationException("The runtime key could not be verified.");
        reader.Close();
        return parameters.RSAParameters;
    }

    /// <summary>
    /// The first 16 bytes become the TripleDES key and the next 8 the IV; later bytes are ignored
    /// and anything shorter than 24 bytes is rejected. The transform is returned to the caller,
    /// which owns it.
    /// </summary>
    private static ICryptoTransform CreateTransform(bool encrypt, byte[] keyMaterial)
    {
        if (keyMaterial.Length < 24)
            throw new Exception("Invalid runtime signature.");

        byte[] key = new byte[16];
        byte[] iv = new byte[8];
        Array.Copy(keyMaterial, 0, key, 0, 16);
        Array.Copy(keyMaterial, 16, iv, 0, 8);

        using (TripleDES algorithm = TripleDES.Create())
        {
            if (encrypt)
                return algorithm.CreateEncryptor(key, iv);
            return algorithm.CreateDecryptor(key, iv);
        }
    }
}
