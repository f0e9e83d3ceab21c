/*
 * Keeps a per-machine developer license record and reads and writes it as DataContract XML in a
 * .lic file under the local application data folder, named after the product and its major.minor
 * version. A new license takes the platform string and a machine-bound activation code when it is
 * constructed. AddProductKey then sets the product name and either checks a full key's short
 * CRC-based hash or, for a two-part key, starts a 30-day trial whose expiry ticks are stored
 * TripleDES-encrypted. The parameterless constructor leaves Product unset, so AddProductKey must
 * run before GetFilepath or Serialize. LoadFromFile goes the other way: it finds the file from the
 * assembly's attributes, deserializes it, and rejects a record from another machine or an expired
 * trial.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using Briderix.Telnet;

namespace Briderix.Common {
    /// <summary>
    /// Only the properties marked DataMember go into the XML, and DataContractSerializer does not
    /// run a constructor when reading. A loaded instance's Platform and ActivationCode are
    /// therefore whatever the file holds, which is why LoadFromFile recomputes the activation code
    /// to compare.
    /// </summary>
    [DataContract]
    class DevLicense
    {
        /// <summary>
        /// Number of hash bytes shown in a key's last part, at two hex digits each, so a full key
        /// has hash_length + 1 = 4 dash-separated parts and a 6-character hash.
        /// </summary>
        private static readonly int hash_length = 3;
        /// <summary>
        /// Number of CRC rounds ComputeHash chains, each round feeding the previous round's output
        /// back in.
        /// </summary>
        private static readonly ulong number = 10;

        string email;
        string name;
        string activationCode;
        DateTime trialExpirationDate;
        string trialExpirationCode;
        string productKey;
        string product;
        string platform;

        [DataMember]
        internal string Email {
            get { return email; }
            set { email = value; }
        }

        [DataMember]
        internal string Name {
            get { return name; }
            set { name = value; }
        }

        [DataMember]
        internal string ActivationCode {
            get { return activationCode; }
            set { activationCode = value; }
        }

        [DataMember]
        internal DateTime TrialExpirationDate {
            get { return trialExpirationDate; }
            set { trialExpirationDate = value; }
        }

        [DataMember]
        internal string TrialExpirationCode {
            get { return trialExpirationCode; }
            set { trialExpirationCode = value; }
        }

        [DataMember]
        internal string ProductKey {
            get { return productKey; }
            set { productKey = value; }
        }

        [DataMember]
        internal string Product {
            get { return product; }
            set { product = value; }
        }

        [DataMember]
        internal string Platform {
            get { return platform; }
            set { platform = value; }
        }

        internal DevLicense(System.Reflection.Assembly asm)
        {
            var product_attr = (AssemblyProductAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyProductAttribute));
            var pc_attr_type = asm.GetType("Briderix.Common.ProductCodeAttribute");
            var pc_attr = Attribute.GetCustomAttribute(asm, pc_attr_type);
            var version = asm.GetName().Version;
            Product = product_attr.Product + " " + version.Major.ToString() + "." + version.Minor.ToString();
            Platform = Environment.OSVersion.VersionString;
            ActivationCode = ComputeActivationCode();
        }

        internal DevLicense()
        {
            Platform = Environment.OSVersion.VersionString;
            ActivationCode = ComputeActivationCode();
        }

        internal string GetFilepath()
        {
            // Creates the folder on demand so Serialize's FileStream can open the file; Exists and
            // Instances build the same folder path without creating it.
            string directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            return directory + Path.DirectorySeparatorChar + Product + ".lic";
        }

        /// <summary>
        /// Accepts either a four-part key (part number, version, a third part, hash) or a two-part
        /// key (part number, version) that starts a trial; the part number picks the product name,
        /// and a trailing "P" marks the edition that IsPRO reads later.
        /// </summary>
        internal void AddProductKey(string product_key)
        {
            if (string.IsNullOrEmpty(product_key))
            {
                throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");
            }
            string[] parts = product_key.Split('-');
            // Only 2 or 4 parts pass, so a three-part key such as "3080-7.2-abc" throws here.
            if (parts.Length != hash_length + 1 && parts.Length != 2)
            {
                throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");
            }
            switch (parts[0])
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
                    throw new BriderixLicenseException("Provided product part number " + parts[0] + " is not valid.");
            }
            // Version(string) needs at least major.minor, so a part like "7" or "abc" throws a
            // library exception here rather than a BriderixLicenseException.
            Version v = new Version(parts[1]);
            // Rejects every major below 6 and exactly 6.0: "5.9" and "6.0" fail, while "6.1" and
            // "7.0" pass.
            if (v.Major < 6 || ((v.Major == 6) && (v.Minor == 0)))
            {
                throw new BriderixLicenseException("Provided product version " + parts[1] + " not supported.");
            }
            Product += " " + v.Major.ToString() + "." + v.Minor.ToString();
            // With four parts, the hash of "part0-part1-part2" must equal part3 exactly, lowercase
            // hex digits included; a match returns without touching the trial fields.
            if (parts.Length == hash_length + 1)
            {
                // check hash
                if (parts[3] != ComputeHash(parts[0] + "-" + parts[1] + "-" + parts[2]))
                {
                    throw new BriderixLicenseException("Provided product hash " + parts[3] + " is invalid. Please try again.");
                }
                return;
            }
            else
            {
                // A two-part key is a trial request, so the expiry is set and ProductKey is
                // cleared.
                SetTrialExpiration();
            }
        }

        private static string ComputeHash(string s)
        {
            return ComputeHash(Encoding.ASCII.GetBytes(s));
        }

        /// <summary>
        /// Runs the table CRC over the input ten times, each pass writing per-byte checksum low
        /// bytes into data and copying them back over input, then prints the first hash_length
        /// bytes as hex. The caller's array is overwritten during the rounds.
        /// </summary>
        private static string ComputeHash(byte[] bytes)
        {
            byte[] data = new byte[bytes.Length];
            byte[] input = bytes;
            ulong[] table = new ulong[256];
            ulong seed = 2938327934;

            BuildTable(table);
            for (ulong round = 0; round < number; round++)
            {
                ComputeCrc(seed, input, data, table);
                // Makes the next round hash this round's output instead of the original bytes.
                data.CopyTo(input, 0);
            }

            // get hexadecimal representation
            string hex = "";
            int i = 0;
            while ((i < hash_length))
            {
                // The low nibble is written before the high nibble, so a byte 0x3A becomes "a3",
                // not "3a".
                hex += Parse((byte)(data[i] % 16)).ToString();
                hex += Parse((byte)(data[i] / 16)).ToString();
                i++;
            }
            return hex;
        }

        /// <summary>
        /// Fills the 256-entry lookup for the reflected polynomial: each entry is its index shifted
        /// right eight times, xoring in the generator whenever the bit shifted out is 1.
        /// </summary>
        private static void BuildTable(ulong[] table)
        {
            // This is the official polynomial used by CRC32 in PKZip.
            // Often the polynomial is shown reversed as 0x04C11DB7.
            ulong generator = 0xEDB88320;

            // Create CRC table 
            for (ulong i = 0; i < 256; i++)
            {
                ulong crc = i;
                for (ulong j = 8; j > 0; j--)
                {
                    if ((crc & 1) == 1)
                        crc = (crc >> 1) ^ generator;
                    else
                        crc >>= 1;
                }
                table[i] = crc;
            }
        }

        /// <summary>
        /// A table-driven CRC with the seed inverted at the start. Besides the final value it
        /// records the checksum's low byte after each input byte: the byte for input[0] goes to
        /// output's last slot and the byte for the last input goes to output[0]. ComputeHash's
        /// leading bytes therefore depend on the whole input.
        /// </summary>
        private static ulong ComputeCrc(ulong seed, byte[] input, byte[] output, ulong[] table)
        {
            ulong checksum = seed ^ 0xFFFFFFFF;
            // process each byte
            uint pointer = 0;
            while (pointer < input.Length)
            {
                checksum = (checksum >> 8) ^ table[(checksum ^ input[pointer]) % 256];
                output[(input.Length - 1) - pointer] = (byte)(checksum % 256);
                pointer++;
            }
            return checksum ^ 0xFFFFFFFF;
        }

        private static char Parse(byte value)
        {
            // Maps 0..15 to '0'..'9' and 'a'..'f'; for example, 11 gives 'b'.
            if (value < 10)
                return (char)(value + '0');
            else
                return (char)(value + 'a' - 10);
        }

        /// <summary>
        /// The machine name is trimmed and uppercased, so case or padding differences give the same
        /// code. The first four SHA-1 bytes, taken big-endian, give an unsigned decimal between 0
        /// and 4294967295.
        /// </summary>
        internal static string ComputeActivationCode()
        {
            string machine = Environment.MachineName.Trim().ToUpper();
            // hash it using SHA1
            using (var sha = SHA1.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(machine));
                return ((((uint)h[0] << 24) |
                    ((uint)h[1] << 16) |
                    ((uint)h[2] << 8) |
                    ((uint)h[3])).ToString());
            }
        }

        internal void SetTrialExpiration()
        {
            // Uses local time, and LoadFromFile also compares against DateTime.Now, so both ends
            // use the same clock basis.
            DateTime date = DateTime.Now.AddDays(30);
            TrialExpirationDate = date;
            // Stores the expiry ticks encrypted. TrialExpirationDate stays readable, but
            // LoadFromFile checks only the encrypted code.
            TrialExpirationCode = Encrypt(TrialExpirationDate.Ticks.ToString());
            ProductKey = string.Empty;
        }

        internal static string Encrypt(string clearText)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // Uses the fixed key and IV from TripleDes, so Decrypt reverses it;
                // FlushFinalBlock writes the padded last block before memory is read.
                CryptoStream encrypt_stream = new CryptoStream(memory, TripleDes(true), CryptoStreamMode.Write);
                byte[] data = Encoding.UTF8.GetBytes(clearText);
                encrypt_stream.Write(data, 0, data.Length);
                encrypt_stream.FlushFinalBlock();
                return Convert.ToBase64String(memory.ToArray());
            }
        }

        internal static string Decrypt(string encryptedText)
        {
            byte[] binary = Convert.FromBase64String(encryptedText);
            using (MemoryStream memory = new MemoryStream(binary))
            {
                CryptoStream decrypt_stream = new CryptoStream(memory, TripleDes(false), CryptoStreamMode.Read);
                // After padding is removed, the plaintext is no longer than the ciphertext, so
                // binary.Length + 8 leaves room; the loop reads until Read returns 0.
                byte[] data = new byte[binary.Length+8];
                int size = 0;
                int read = -1;
                while (read != 0)
                {
                    size += read = decrypt_stream.Read(data, size, data.Length - size);
                }
                return Encoding.UTF8.GetString(data, 0, size);
            }
        }

        private static ICryptoTransform TripleDes(bool encrypt)
        {
            using (var sc = TripleDES.Create())
            {
                // Both arrays must suit TripleDES (a 16-byte key and an 8-byte IV here); changing
                // either makes existing license files undecryptable.
                byte[] key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER!");
                byte[] iv = Encoding.ASCII.GetBytes("IV_PLACE");
                if (encrypt)
                    return sc.CreateEncryptor(key, iv);
                else
                    return sc.CreateDecryptor(key, iv);
            }
        }

        internal string Serialize()
        {
            var serializer = new DataContractSerializer(typeof(DevLicense));
            var settings = new XmlWriterSettings
            {
                Indent = true,
                NewLineHandling = NewLineHandling.Entitize,
                CheckCharacters = false
            };
            // FileMode.Create overwrites any existing license for the same product.
            using (var stream = new FileStream(GetFilepath(), System.IO.FileMode.Create))
            using (var writer = XmlWriter.Create(stream, settings))
            {
                serializer.WriteObject(writer, this);
            }
            return GetFilepath();
        }

        /// <summary>
        /// Builds the path without creating the folder and returns it through filepath even when
        /// the file is missing, so callers can report it.
        /// </summary>
        internal static bool Exists(Assembly asm, ref string filepath)
        {
            var product_attr = (AssemblyProductAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyProductAttribute));
            var version = asm.GetName().Version;
            var config_attr = (AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyConfigurationAttribute));
            string directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";
            string product = product_attr.Product + " " + version.Major.ToString() + "." + version.Minor.ToString();
            filepath = directory + Path.DirectorySeparatorChar + product + ".lic";
            return File.Exists(filepath);
        }

        internal static List<DevLicense> Instances()
        {
            string directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";
            // GetFiles throws if the folder has never been created, and one unreadable .lic file
            // makes the whole call throw.
            string[] licenses = Directory.GetFiles(directory, "*.lic");
            List<DevLicense> instances = new List<DevLicense>();
            foreach (string license in licenses)
            {
                DevLicense instance;
                var serializer = new DataContractSerializer(typeof(DevLicense));
                using (var stream = File.OpenRead(license))
                {
                    instance = (DevLicense)serializer.ReadObject(stream);
                }
                instances.Add(instance);
            }
            return instances;
        }

        internal static DevLicense LoadFromFile(Assembly asm)
        {
            string filepath = "";
            if (!Exists(asm, ref filepath))
            {
                throw new BriderixLicenseException("No developer license found. You may be missing the runtime .lic file. Use the Briderix License Manager or dotnet-dartlicense .NET tool to activate a developer license.");
            }

            DevLicense devLic;
            var serializer = new DataContractSerializer(typeof(DevLicense));
            using (var stream = File.OpenRead(filepath))
            {
                devLic = (DevLicense)serializer.ReadObject(stream);
            }
            // Ties the file to this machine: the stored code must equal the one computed from the
            // current machine name, so a copied file fails here.
            if (devLic.ActivationCode != ComputeActivationCode())
            {
                throw new BriderixLicenseException("Could not deserialize the developer license at:" + filepath + ". Use the Briderix License Manager or dotnet-dartlicense .NET tool to re-activate a developer license.");
            }
            // Only trial records carry an expiry code, and a blank one skips the time check. The
            // decrypted text is a tick count set at creation to now plus 30 days, and once that
            // instant passes the load throws.
            if (!string.IsNullOrWhiteSpace(devLic.TrialExpirationCode) &&
                 Convert.ToInt64(Decrypt(devLic.TrialExpirationCode)) < DateTime.Now.Ticks)
            {
                throw new BriderixLicenseException("30-day trial license has expired.");                
            }

            return devLic;
        }

        internal bool IsPRO()
        {
            // Trial keys leave ProductKey empty, so trials are never PRO.
            if (string.IsNullOrEmpty(this.ProductKey))
            {
                return false;
            }
            string[] parts;
            parts = this.ProductKey.Split('-');
            // For example, "3080P-7.2-..." gives true and "3080-7.2-..." gives false.
            return parts[0].EndsWith("P");
        }
    }
}
