/*
 * Keeps a per-machine developer license that is serialized as XML to a .lic file in a folder under
 * the user's local application data, and checks it when it is loaded. Product is set from an
 * assembly's product attribute or from a product key, and the file name is built from it. A
 * four-segment key must end with a short checksum made by HashProductKey, while a two-segment key
 * starts a 30-day trial whose expiry is stored as TripleDES-encrypted tick text. SaveLicense
 * writes the file, and LoadDevLicense reads it back and rejects it if the activation code does not
 * match this machine or the trial has expired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Briderix.Sockets;

namespace Briderix.Common
{
    /// <summary>
    /// DataContractSerializer writes and reads the properties marked DataMember below, not the
    /// backing fields. Deserialization does not run either constructor, so a loaded license holds
    /// only what the file contains.
    /// </summary>
    [DataContract()]
    internal class DevLicense
    {
        #region variables

        private string email;
        private string name;
        private string activationCode;
        private DateTime trialExpirationDate;
        private string trialExpirationCode;
        private string productKey;
        private string productName;
        private string platform;

        /// <summary>
        /// CRC32 turns this many bytes into hex digits, two per byte, so the product key hash is 6
        /// characters long.
        /// </summary>
        private static readonly int Size = 3;
        /// <summary>
        /// The number of rounds CRC32 runs, each one feeding its output bytes back in as the next
        /// round's input.
        /// </summary>
        private static readonly ulong Iterations = 10;

        #endregion

        #region properties

        [DataMember()]
        internal string Email
        {
            set { email = value; }
            get { return email; }
        }

        [DataMember()]
        internal string Name
        {
            set { name = value; }
            get { return name; }
        }

        [DataMember()]
        internal string ActivationCode
        {
            set { activationCode = value; }
            get { return activationCode; }
        }

        [DataMember()]
        internal DateTime TrialExpirationDate
        {
            get { return trialExpirationDate; }
            set { trialExpirationDate = value; }
        }

        [DataMember()]
        internal string TrialExpirationCode
        {
            get { return trialExpirationCode; }
            set { trialExpirationCode = value; }
        }

        [DataMember()]
        internal string ProductKey
        {
            get { return productKey; }
            set { productKey = value; }
        }

        /// <summary>
        /// This is also the base of the .lic file name, so it must be set before DevLicenseFilePath
        /// or SaveLicense is called.
        /// </summary>
        [DataMember()]
        internal string Product
        {
            get { return productName; }
            set { productName = value; }
        }

        [DataMember()]
        internal string Platform
        {
            get { return platform; }
            set { platform = value; }
        }

        #endregion

        #region initializers

        /// <summary>
        /// Product becomes the product attribute plus "Major.Minor", for example "X 7.1" for
        /// version 7.1.3.0. DevLicenseExists builds the same name, so a file saved from this
        /// instance is the one LoadDevLicense looks for.
        /// </summary>
        internal DevLicense(Assembly assembly)
        {
            AssemblyProductAttribute productAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));

            Type pct = assembly.GetType("Briderix.Common.ProductCodeAttribute");
            Attribute productCode = Attribute.GetCustomAttribute(assembly, pct);

            Product = productAttribute.Product + " " + assembly.GetName().Version.Major.ToString() + "." + assembly.GetName().Version.Minor.ToString();

            Platform = Environment.OSVersion.VersionString;

            ActivationCode = GenerateActivationCode();
        }

        /// <summary>
        /// Product stays null here until ActivateProductKey sets it from a key.
        /// </summary>
        internal DevLicense()
        {
            Platform = Environment.OSVersion.VersionString;

            ActivationCode = GenerateActivationCode();
        }

        #endregion

        #region product files

        /// <summary>
        /// Creates the folder if it is missing, so a first save does not fail on a missing
        /// directory.
        /// </summary>
        internal string DevLicenseFilePath()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            return folder + Path.DirectorySeparatorChar + Product + ".lic";
        }

        #endregion

        #region product key activation

        /// <summary>
        /// The key is split on '-'. Its first segment must be a part number listed in the switch,
        /// and its second segment is a version of at least two parts. Four segments mean a full key
        /// that is checked by hash, and two segments mean a trial. Any other count, or a null or
        /// empty key, throws.
        /// </summary>
        internal void ActivateProductKey(string productKey)
        {
            if (string.IsNullOrEmpty(productKey))
            {
                throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");
            }
            var decryptedKey = productKey.Split('-');

            if (decryptedKey.Length != 4 && decryptedKey.Length != 2)
            {
                throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");
            }

            switch (decryptedKey[0])
            {
                case "3550":
                case "3550P":
                    Product = "PowerSNMP for .NET";
                    break;
                case "3040":
                case "3040P":
                    Product = "PowerTCP Mail for .NET";
                    break;
                case "3030":
                case "3030P":
                    Product = "PowerTCP FTP for .NET";
                    break;
                case "3130":
                case "3130P":
                    Product = "PowerTCP SSH and SFTP for .NET";
                    break;
                case "3080":
                case "3080P":
                    Product = "PowerTCP Telnet for .NET";
                    break;
                case "3010":
                case "3010P":
                    Product = "PowerTCP Sockets for .NET";
                    break;
                case "3020":
                case "3020P":
                    Product = "PowerTCP Emulation for .NET";
                    break;
                default:
                    throw new BriderixLicenseException("Provided product part number " + decryptedKey[0] + " is not valid.");
            }

            // new Version throws when the text has fewer than two parts, for example "7", or is
            // not numeric.
            Version productVersion = new Version(decryptedKey[1]);
            // Rejects versions below 6 and exactly 6.0, so 5.9 and 6.0 fail while 6.1 and 7.0
            // pass.
            if (productVersion.Major < 6 || (productVersion.Major == 6 && productVersion.Minor == 0))
            {
                throw new BriderixLicenseException("Provided product version " + decryptedKey[1] + " not supported.");
            }

            // Only major.minor is kept, so "7.1.2" gives "<name> 7.1". This keeps the file name
            // consistent with the assembly-based constructor.
            Product = Product + " " + productVersion.Major.ToString() + "." + productVersion.Minor.ToString();

            if (decryptedKey.Length == 4)
            {
                // The hash covers the first three segments joined with '-'. The comparison is
                // case-sensitive, and HashProductKey only produces lowercase hex letters.
                if (decryptedKey[3] != HashProductKey(decryptedKey[0] + "-" + decryptedKey[1] + "-" + decryptedKey[2]))
                {
                    throw new BriderixLicenseException("Provided product hash " + decryptedKey[3] + " is invalid. Please try again.");
                }
            }
            else
            {
                // A two-segment key starts a fresh 30-day trial.
                ResetTrialLicense();
            }
        }

        /// <summary>
        /// ASCII encoding turns any non-ASCII character into '?' before hashing.
        /// </summary>
        private static string HashProductKey(string productKey)
        {
            return CRC32(Encoding.ASCII.GetBytes(productKey));
        }

        /// <summary>
        /// test refers to the same array as buffer, so the caller's array is overwritten each
        /// round; HashProductKey passes a fresh one. Every round starts from the same seed, and
        /// only the byte contents carry state from one round to the next. The input must be at
        /// least Size bytes long, or the digit loop indexes past buf.
        /// </summary>
        private static string CRC32(byte[] buffer)
        {
            Byte[] buf = new Byte[buffer.Length];
            Byte[] test = buffer;
            ulong[] crcTable = new ulong[256];
            ulong[] table = crcTable;
            ulong crc = 2938327934;
            CreateTable(table);
            for (ulong i = 0; i < Iterations; i++)
            {
                BuildCRC(crc, test, buf, table);
                buf.CopyTo(test, 0);
            }
            // For each of the first Size bytes, the low nibble comes first and then the high
            // nibble. For example, byte 0x3A gives 'a' then '3', which is "a3".
            string crcString = "";
            for (int i = 0; i < Size; i++)
            {
                crcString += GetChar((byte)(buf[i] % 16)).ToString();
                crcString += GetChar((byte)(buf[i] / 16)).ToString();
            }
            return crcString;
        }

        /// <summary>
        /// Builds a 256-entry lookup table for a reflected CRC. Each byte value is shifted right
        /// eight times, and the constant is XORed in whenever the bit shifted out is 1.
        /// </summary>
        private static void CreateTable(ulong[] crcTable)
        {
            ulong crc;
            for (ulong i = 0; i < 256; i++)
            {
                crc = i;
                for (ulong j = 0; j < 8; j++)
                {
                    ulong byte1 = crc % 2;
                    if ((long)byte1 == 1)
                    {
                        crc = 3988292384 ^ (crc >> 1);
                    }
                    else
                    {
                        crc = (crc >> 1);
                    }
                }
                crcTable[i] = crc;
            }
        }

        /// <summary>
        /// The register starts as the seed inverted. After each input byte, its low byte is written
        /// into dataOut from the end backwards. For a 3-byte input, byte 0 fills dataOut[2] and
        /// byte 2 fills dataOut[0]. CRC32 uses dataOut, not the return value.
        /// </summary>
        private static ulong BuildCRC(ulong crc, byte[] data, byte[] dataOut, ulong[] crcTable)
        {
            ulong c1 = crc ^ 0xffffffff;
            ulong byte1;
            for (uint n = 0; n < data.Length; n++)
            {
                byte1 = (c1 ^ data[n]) % 256;
                c1 = crcTable[byte1] ^ (c1 >> 8);
                dataOut[data.Length - n - 1] = (Byte)(c1 % 256);
            }
            return (c1 ^ 0xffffffff);
        }

        /// <summary>
        /// Maps a nibble to a lowercase hex digit. 0-9 add 48 to get '0'-'9', and 10-15 add 87 to
        /// get 'a'-'f'. Callers pass only values from 0 to 15.
        /// </summary>
        private static char GetChar(byte b)
        {
            if (b < 10)
            {
                return ((char)(b + 48));
            }
            else
            {
                return ((char)(b + 87));
            }
        }

        #endregion

        #region license activation

        /// <summary>
        /// Hashes the trimmed, uppercased machine name with SHA-1 and reads its first four bytes
        /// big-endian as a decimal string. For example, a hash starting 01 02 03 04 gives
        /// "16909060". Because the code depends on the machine name, a license file copied to
        /// another machine fails in LoadDevLicense.
        /// </summary>
        internal static string GenerateActivationCode()
        {
            string activationCode = Environment.MachineName.Trim().ToUpper();

            using (SHA1 sha = SHA1.Create())
            {
                byte[] sha256Hash = sha.ComputeHash(Encoding.UTF8.GetBytes(activationCode));
                uint result = ((uint)sha256Hash[0] << 24) + ((uint)sha256Hash[1] << 16) + ((uint)sha256Hash[2] << 8) + ((uint)sha256Hash[3]);
                return result.ToString();
            }
        }

        /// <summary>
        /// Sets the expiry to 30 days from local now, stores its ticks as encrypted text and clears
        /// ProductKey.
        /// </summary>
        internal void ResetTrialLicense()
        {
            TrialExpirationDate = DateTime.Now.AddDays(30);
            TrialExpirationCode = EncodeTrialExpiration(TrialExpirationDate.Ticks.ToString());
            ProductKey = string.Empty;
        }

        /// <summary>
        /// FlushFinalBlock writes the last padded block before the stream's bytes are read. Without
        /// it, the ciphertext would be cut short and could not be decrypted.
        /// </summary>
        internal static string EncodeTrialExpiration(string rawValue)
        {
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                byte[] encryptedBytes;
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, TrialExpirationCryptoTransform(true), CryptoStreamMode.Write))
                {
                    byte[] temp = Encoding.UTF8.GetBytes(rawValue);
                    csEncrypt.Write(temp, 0, temp.Length);
                    csEncrypt.FlushFinalBlock();
                    encryptedBytes = msEncrypt.ToArray();
                    return Convert.ToBase64String(encryptedBytes);
                }
            }
        }

        /// <summary>
        /// A buffer of ciphertext length plus 8 is enough, because the decrypted text is never
        /// longer than the ciphertext. Reading stops when Read returns 0. Input that is not valid
        /// Base64 throws FormatException, and a wrong key or bad padding throws
        /// CryptographicException.
        /// </summary>
        internal static string DecodeTrialExpiration(string encodedValue)
        {
            byte[] bytes = Convert.FromBase64String(encodedValue);
            using (MemoryStream msDecrypt = new MemoryStream(bytes))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, TrialExpirationCryptoTransform(false), CryptoStreamMode.Read))
                {
                    byte[] temp = new byte[bytes.Length + 8];
                    int count = 0;
                    int readCount = -1;
                    while (readCount != 0)
                    {
                        count += readCount = csDecrypt.Read(temp, count, temp.Length - count);
                    }
                    return Encoding.UTF8.GetString(temp, 0, count);
                }
            }
        }

        /// <summary>
        /// The 16-byte key and 8-byte IV are fixed, so EncodeTrialExpiration and
        /// DecodeTrialExpiration round-trip across runs and machines.
        /// </summary>
        private static ICryptoTransform TrialExpirationCryptoTransform(bool encrypt)
        {
            using (TripleDES tDES = TripleDES.Create())
            {
                byte[] key = Encoding.ASCII.GetBytes(".L)ot$eX@sA!8)#]");
                byte[] vector = Encoding.ASCII.GetBytes("v<G(t%9p");
                if (encrypt) return tDES.CreateEncryptor(key, vector);
                else return tDES.CreateDecryptor(key, vector);
            }
        }

        #endregion

        #region license file generation

        /// <summary>
        /// FileMode.Create replaces any existing file for the same Product. Newlines inside values
        /// are written as character entities. The path written is returned to the caller.
        /// </summary>
        internal string SaveLicense()
        {
            // write license file
            DataContractSerializer serializer = new DataContractSerializer(typeof(DevLicense));
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                Indent = true,
                CheckCharacters = false,
                NewLineHandling = NewLineHandling.Entitize
            };
            string licName = DevLicenseFilePath();
            using (FileStream writer = new FileStream(licName, FileMode.Create))
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(writer, settings))
                {
                    serializer.WriteObject(xmlWriter, this);
                }
            }
            return licName;
        }

        #endregion

        #region license file checking

        /// <summary>
        /// Builds the same "&lt;product&gt; Major.Minor.lic" path as the constructor and
        /// DevLicenseFilePath. It sets path even when the file is missing, so the caller can report
        /// where it looked.
        /// </summary>
        internal static bool DevLicenseExists(Assembly assembly, ref string path)
        {
            AssemblyProductAttribute productAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
            Version version = assembly.GetName().Version;
            AssemblyConfigurationAttribute configAttribute = (AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyConfigurationAttribute));
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";

            var product = productAttribute.Product + " " + version.Major.ToString() + "." + version.Minor.ToString();
            var file = folder + Path.DirectorySeparatorChar  + product + ".lic";
            path = file;
            return File.Exists(file);
        }

        /// <summary>
        /// Reads every .lic file in the folder. The folder must already exist, and one unreadable
        /// or malformed file throws and ends the whole listing.
        /// </summary>
        internal static List<DevLicense> DevLicenses()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";
            string[] files = Directory.GetFiles(folder, "*.lic");

            List<DevLicense> licenses = new List<DevLicense>();
            foreach (string file in files)
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(DevLicense));
                DevLicense license;
                using (FileStream reader = File.OpenRead(file))
                {
                    license = (DevLicense)serializer.ReadObject(reader);
                }
                licenses.Add(license);
            }
            return licenses;
        }

        /// <summary>
        /// Checks run in this order: the file exists, it deserializes, its activation code matches
        /// this machine, and an unexpired trial, if any. Each failure throws
        /// BriderixLicenseException, except deserialization errors, which come from the serializer.
        /// </summary>
        internal static DevLicense LoadDevLicense(Assembly assembly)
        {
            string devLicFilePath = "";
            if (!DevLicenseExists(assembly, ref devLicFilePath))
            {
                throw new BriderixLicenseException("No developer license found. You may be missing the runtime .lic file. Use the Briderix License Manager or dotnet-dartlicense .NET tool to activate a developer license.");
            }

            DataContractSerializer serializer = new DataContractSerializer(typeof(DevLicense));
            DevLicense license;
            using (FileStream reader = File.OpenRead(devLicFilePath))
            {
                license = (DevLicense)serializer.ReadObject(reader);
            }

            // check license validity
            if (license.ActivationCode != GenerateActivationCode())
            {
                throw new BriderixLicenseException("Could not deserialize the developer license at:" + devLicFilePath + ". Use the Briderix License Manager or dotnet-dartlicense .NET tool to re-activate a developer license.");
            }
            // An empty or whitespace trial code marks a license without a trial, so no expiry
            // check is made.
            if (!string.IsNullOrWhiteSpace(license.TrialExpirationCode))
            {
                // The decrypted text is the tick count saved by ResetTrialLicense. It is compared
                // with the current local time, so the license has expired once that moment has
                // passed.
                if (Convert.ToInt64(DecodeTrialExpiration(license.TrialExpirationCode)) < DateTime.Now.Ticks)
                {
                    throw new BriderixLicenseException("30-day trial license has expired.");
                }
            }

            return license;
        }

        /// <summary>
        /// Returns true for a key whose first segment ends in 'P', such as "3010P-…". A null or
        /// empty key returns false.
        /// </summary>
        internal bool IsProductKeyProduct()
        {
            if (string.IsNullOrEmpty(ProductKey)) return false;
            var pk = ProductKey.Split('-');
            return pk[0].EndsWith("P");
        }
        #endregion
    }
}
