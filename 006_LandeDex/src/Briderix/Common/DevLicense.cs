/*
 * Manages a per-machine developer licence stored as a DataContract XML file under the user's local
 * application data. A licence is built either from an assembly's product attribute and version or
 * from a product key. SetProductKey checks a key against a six-character code derived from
 * repeated table-driven CRC-32 passes, and a two-part key starts a 30-day trial instead. The
 * licence is bound to the machine through GetDeviceId and, for trials, through an expiry tick
 * count encrypted with TripleDES. Write saves the licence to a path built from Product, and Read
 * finds the file by the same naming, then rejects it on a device mismatch or an expired trial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using LandeDex;

namespace Briderix.Common
{
    /// <summary>
    /// Only members marked DataMember are saved to the file, so the two code constants below never
    /// appear in it.
    /// </summary>
    [DataContract]
    class DevLicense
    {
        /// <summary>
        /// Defines how large the code will be.
        /// </summary>
        private static readonly int CODE_LENGTH = 3;
        /// <summary>
        /// Defines how strong the code will be
        /// </summary>
        private static readonly ulong CODE_STRENGTH = 10;

        [DataMember]
        internal string Email { get; set; }
        [DataMember]
        internal string Name { get; set; }
        [DataMember]
        internal string ActivationCode { get; set; }
        [DataMember]
        internal DateTime TrialExpirationDate { get; set; }
        [DataMember]
        internal string TrialExpirationCode { get; set; }
        [DataMember]
        internal string ProductKey { get; set; }
        [DataMember]
        internal string Product { get; set; }
        [DataMember]
        internal string Platform { get; set; }

        /// <summary>
        /// Names the licence "&lt;product attribute&gt; &lt;major&gt;.&lt;minor&gt;", the same name
        /// TryGetLicensePath builds, so a licence written after this constructor is the one Read
        /// loads for that assembly.
        /// </summary>
        internal DevLicense(Assembly briderixAssembly)
        {
            AssemblyProductAttribute productAtt = (AssemblyProductAttribute)Attribute.GetCustomAttribute(briderixAssembly, typeof(AssemblyProductAttribute));
            Type productCodeAttType = briderixAssembly.GetType("Briderix.Common.ProductCodeAttribute");
            var productCodeAtt = Attribute.GetCustomAttribute(briderixAssembly, productCodeAttType);
            var version = briderixAssembly.GetName().Version;
            Product = productAtt.Product + " " + version.Major.ToString() + "." + version.Minor.ToString();
            Platform = Environment.OSVersion.VersionString;
            // ActivationCode records this machine's id so that Read can compare it again on load.
            ActivationCode = GetDeviceId();
        }

        /// <summary>
        /// Leaves Product unset, so it must be filled, for example by SetProductKey, before
        /// GetLicensePath or Write build the file name from it.
        /// </summary>
        internal DevLicense()
        {
            Platform = Environment.OSVersion.VersionString;
            ActivationCode = GetDeviceId();
        }

        internal string GetLicensePath()
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Northwind Components";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path + Path.DirectorySeparatorChar + Product + ".lic";
        }

        internal void SetProductKey(string productKey)
        {
            if (string.IsNullOrEmpty(productKey))
            {
                throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");
            }
            // A full key has four dash-separated parts: part number, version, a third field and
            // the check code. Two parts (part number and version) request a trial.
            var arr = productKey.Split('-');
            if (arr.Length != 4 && arr.Length != 2)
            {
                throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");
            }
            Version version;
            // A part number with a trailing P maps to the same product name as the one without it;
            // IsProPackage later reads that suffix.
            switch (arr[0])
            {
                case "3010":
                case "3010P":
                    Product = "PowerTCP Sockets for .NET";
                    break;
                case "3020":
                case "3020P":
                    Product = "PowerTCP Emulation for .NET";
                    break;
                case "3030":
                case "3030P":
                    Product = "PowerTCP FTP for .NET";
                    break;
                case "3040":
                case "3040P":
                    Product = "PowerTCP Mail for .NET";
                    break;
                case "3080":
                case "3080P":
                    Product = "PowerTCP Telnet for .NET";
                    break;
                case "3130":
                case "3130P":
                    Product = "PowerTCP SSH and SFTP for .NET";
                    break;
                case "3550":
                case "3550P":
                    Product = "PowerSNMP for .NET";
                    break;
                default:
                    throw new BriderixLicenseException("Provided product part number " + arr[0] + " is not valid.");
            }
            // arr[1] must parse as a Version with at least a major and a minor part, or the
            // Version constructor throws its own exception rather than a licence exception. "6.1"
            // passes, while "6.0" and "5.9" are refused.
            version = new Version(arr[1]);
            if (version.Major < 6 || (version.Major == 6 && version.Minor == 0))
            {
                throw new BriderixLicenseException("Provided product version " + arr[1] + " not supported.");
            }
            Product = Product + " " + version.Major + "." + version.Minor;
            if (arr.Length == 4)
            {
                // The check code is recomputed from the first three parts joined by dashes; for a
                // key "A-B-C-D", D must equal CreateCode("A-B-C").
                if (arr[3] != CreateCode(arr[0] + "-" + arr[1] + "-" + arr[2]))
                {
                    throw new BriderixLicenseException("Provided product hash " + arr[3] + " is invalid. Please try again.");
                }
            }
            else
            {
                SetTrial();
            }
        }

        static string CreateCode(string basekey)
        {
            return CreateCode(Encoding.ASCII.GetBytes(basekey));
        }

        /// <summary>
        /// Runs CODE_STRENGTH rounds, each CRC-32 hashing the current bytes into result, which then
        /// becomes the next round's input. loopEncrypt aliases input, so the caller's array is
        /// overwritten, and input must be at least CODE_LENGTH bytes long.
        /// </summary>
        static string CreateCode(byte[] input)
        {
            byte[] result = new byte[input.Length];
            byte[] loopEncrypt = input;
            ulong[] crcTable = new ulong[256];
            ulong crc = 0xAF0BCBFE;

            BuildCRCTable(crcTable);

            for (ulong counter = 0; counter < CODE_STRENGTH; counter++)
            {
                CRC32(crc, loopEncrypt, result, crcTable);
                result.CopyTo(loopEncrypt, 0);
            }

            string code = "";
            // Turns the first three bytes into six characters, low nibble first; for example, 0x3A
            // gives 'a' then '3', so "a3".
            for (int i = 0; i < CODE_LENGTH; i++)
            {
                code += CharValue((byte)(result[i] % 16));
                code += CharValue((byte)(result[i] / 16));
            }

            return code;
        }

        /// <summary>
        /// Fills the usual reflected CRC-32 lookup table: each of the 256 entries is its index
        /// shifted right eight times, with polynomial 0xEDB88320 XORed in whenever the dropped bit
        /// is 1.
        /// </summary>
        private static void BuildCRCTable(ulong[] crcTable)
        {
            ulong temp;

            for (ulong i = 0; i < 256; i++)
            {
                temp = i;

                for (ulong j = 0; j < 8; j++)
                {
                    if (temp % 2 == 1)
                    {
                        temp = 0xEDB88320 ^ (temp >> 1);
                    }
                    else
                    {
                        temp = temp >> 1;
                    }
                }
                crcTable[i] = temp;
            }
        }

        private static ulong CRC32(ulong crc, byte[] input, byte[] result, ulong[] crcTable)
        {
            // The seed is inverted on entry as in ordinary CRC-32, and each table index uses only
            // the low byte of the running value.
            ulong temp = crc ^ 0xFFFFFFFF;

            for (uint i = 0; i < input.Length; i++)
            {
                temp = crcTable[(temp ^ input[i]) % 0x100] ^ (temp >> 8);
                // After input byte i, the low byte of the running value goes to position
                // Length-1-i, so result fills back to front and must be at least as long as input.
                result[input.Length - i - 1] = (byte)(temp % 0x100);
            }

            return temp ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// Maps 0-9 to '0'-'9' (48 is '0') and 10-15 to 'a'-'f' (10+87 is 97, 'a').
        /// </summary>
        private static char CharValue(byte b)
        {
            if (b < 10)
            {
                return (char)(b + 48);
            }

            return (char)(b + 87);
        }

        internal static string GetDeviceId()
        {
            // Trimming and upper-casing make the id independent of letter case and surrounding
            // spaces in the machine name.
            var hashId = Environment.MachineName.Trim().ToUpper();
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(hashId));
                // The first four hash bytes, read big-endian, form an unsigned 32-bit number
                // written in decimal; bytes 01 02 03 04 give "16909060".
                var activationCode = ((uint)hash[0] << 24) + ((uint)hash[1] << 16) + ((uint)hash[2] << 8) + (uint)hash[3];
                return activationCode.ToString();
            }
        }

        internal void SetTrial()
        {
            // The expiry uses local time to match DateTime.Now in Read, and Read checks the
            // encrypted tick count, not TrialExpirationDate.
            TrialExpirationDate = DateTime.Now.AddDays(30);
            TrialExpirationCode = Encrypt(TrialExpirationDate.Ticks.ToString());
            // Clearing ProductKey makes IsProPackage return false for a trial.
            ProductKey = string.Empty;
        }

        internal static string Encrypt(string dataToEncrypt)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                var cryptoTransform = GetEncryptor(true);
                CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
                byte[] dataToEncryptBytes = Encoding.UTF8.GetBytes(dataToEncrypt);
                cryptoStream.Write(dataToEncryptBytes, 0, dataToEncryptBytes.Length);
                // FlushFinalBlock writes the padded last block before the memory stream is read
                // out; without it, the ciphertext would be cut short.
                cryptoStream.FlushFinalBlock();
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        internal static string Decrypt(string dataToDecrypt)
        {
            byte[] dataToDecryptBytes = Convert.FromBase64String(dataToDecrypt);
            using (MemoryStream memoryStream = new MemoryStream(dataToDecryptBytes))
            {
                var cryptoTransform = GetEncryptor(false);
                CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read);
                // Decrypted text is never longer than its ciphertext, so this buffer is large
                // enough. Read may return fewer bytes per call and returns 0 at the end.
                var decryptedResult = new byte[dataToDecryptBytes.Length + 8];
                int offset = 0;
                // Starting at -1 makes the loop run at least once.
                int bytesRead = -1;
                while (bytesRead != 0)
                {
                    offset += bytesRead = cryptoStream.Read(decryptedResult, offset, decryptedResult.Length - offset);
                }
                return Encoding.UTF8.GetString(decryptedResult, 0, offset);
            }
        }

        private static ICryptoTransform GetEncryptor(bool encrypt)
        {
            using (TripleDES tripleDesAlgorithm = TripleDES.Create())
            {
                // Key and IV are fixed ASCII bytes, so Encrypt and Decrypt only match because both
                // go through this method. TripleDES takes a 16- or 24-byte key and an 8-byte IV.
                var key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");
                var vector = Encoding.ASCII.GetBytes("IV_PLACE");
                if (encrypt)
                    return tripleDesAlgorithm.CreateEncryptor(key, vector);
                return tripleDesAlgorithm.CreateDecryptor(key, vector);
            }
        }

        internal string Write()
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(DevLicense));
            var xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            // Entitizing newlines keeps them intact when the file is deserialized again.
            xmlWriterSettings.CheckCharacters = false;
            xmlWriterSettings.NewLineHandling = NewLineHandling.Entitize;
            var assemblyLicensePath = GetLicensePath();
            // FileMode.Create replaces any existing licence file of the same name.
            using (FileStream fs = new FileStream(assemblyLicensePath, FileMode.Create))
            using (XmlWriter writer = XmlWriter.Create(fs, xmlWriterSettings))
            {
                serializer.WriteObject(writer, this);
            }
            return assemblyLicensePath;
        }

        /// <summary>
        /// Builds "&lt;product attribute&gt; &lt;major&gt;.&lt;minor&gt;.lic" in the licence folder
        /// and reports whether that file exists. filepath is set even when the method returns
        /// false.
        /// </summary>
        internal static bool TryGetLicensePath(Assembly briderixAssembly, ref string filepath)
        {
            AssemblyProductAttribute productAtt = (AssemblyProductAttribute)Attribute.GetCustomAttribute(briderixAssembly, typeof(AssemblyProductAttribute));
            var version = briderixAssembly.GetName().Version;
            _ = (AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(briderixAssembly, typeof(AssemblyConfigurationAttribute));
            var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Northwind Components";
            var fileName = productAtt.Product + " " + version.Major.ToString() + "." + version.Minor.ToString();
            filepath = path + Path.DirectorySeparatorChar + fileName + ".lic";
            return File.Exists(filepath);
        }

        internal static List<DevLicense> GetLicensePaths()
        {
            DataContractSerializer serializer;
            var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Northwind Components";
            // Directory.GetFiles throws if the folder was never created, which is the case before
            // any Write or GetLicensePath call.
            var paths = Directory.GetFiles(path, "*.lic");
            var licenses = new List<DevLicense>();
            // Each file is deserialized as it is, without the device and trial checks that Read
            // performs.
            foreach(var lic in paths)
            {
                DevLicense deserializdLicense;
                serializer = new DataContractSerializer(typeof(DevLicense));
                using (FileStream fs = File.OpenRead(lic))
                {
                    deserializdLicense = (DevLicense)serializer.ReadObject(fs);
                }
                licenses.Add(deserializdLicense);
            }
            return licenses;
        }

        internal static DevLicense Read(Assembly briderixAssembly)
        {
            string filePath = String.Empty;
            if (!TryGetLicensePath(briderixAssembly, ref filePath))
            {
                throw new BriderixLicenseException("No developer license found. You may be missing the runtime .lic file. Use the Northwind License Manager or dotnet-northwindlicense .NET tool to activate a developer license.");
            }
            
            DevLicense deserializdLicense;
            DataContractSerializer serializer = new DataContractSerializer(typeof(DevLicense));
            using (FileStream fs = File.OpenRead(filePath))
            {
                // DataContractSerializer does not run constructors, so ActivationCode here is the
                // stored value, not the current machine's id.
                deserializdLicense = (DevLicense)serializer.ReadObject(fs);
            }
            // A file copied from another machine fails here because its stored id differs.
            if (deserializdLicense.ActivationCode != GetDeviceId())
            {
                throw new BriderixLicenseException("Could not deserialize the developer license at:" + filePath + ". Use the Northwind License Manager or dotnet-northwindlicense .NET tool to re-activate a developer license.");
            }
            // Only trial licences carry an expiry code, so full licences skip the time check.
            if (!String.IsNullOrWhiteSpace(deserializdLicense.TrialExpirationCode))
            {
                // Decrypt returns the tick string that SetTrial encrypted, which is then compared
                // with the current local time in ticks.
                if (Convert.ToInt64(Decrypt(deserializdLicense.TrialExpirationCode)) < DateTime.Now.Ticks)
                {
                    throw new BriderixLicenseException("30-day trial license has expired.");
                }
            }

            return deserializdLicense;
        }

        internal bool IsProPackage()
        {
            if (string.IsNullOrEmpty(ProductKey)) return false;
            var arr = ProductKey.Split('-');
            // The part number comes before the first dash, and a P suffix, as in the part numbers
            // SetProductKey accepts, marks the pro package.
            return arr[0].EndsWith("P");
        }
    }
}
