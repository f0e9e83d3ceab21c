/*
 * Holds one product's runtime license and stores it as a DataContract XML file in the local
 * application data folder, with a name built from the product name and major.minor version. A
 * license starts from an assembly or from a product key given to SetProductKey, may start a 30-day
 * trial, and is then written by Save. LoadLicense reads the file back for an assembly and rejects
 * it when the stored activation code differs from this machine's fingerprint or when a stored
 * trial date has passed. Trial dates are kept as TripleDES-encrypted tick counts in Base64, so
 * Encrypt and Decrypt must use the same transform settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Net.NetworkInformation;
using System.Xml;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Briderix.Telnet;

namespace Briderix.Common
{
    /// <summary>
    /// Only members marked DataMember are written by Save and read back by LoadLicense and
    /// LoadAllLicenses, so a new field needs the attribute to survive a save and load.
    /// </summary>
    [DataContractAttribute]
    internal class RuntimeLicenseData
    {
        private string email;

        [DataMemberAttribute]
        internal string Email
        {
            get { return email; }
            set { email = value; }
        }

        private string name;

        [DataMemberAttribute]
        internal string Name
        {
            get { return name; }
            set { name = value; }
        }

        private string activationCode;

        [DataMemberAttribute]
        internal string ActivationCode
        {
            get { return activationCode; }
            set { activationCode = value; }
        }

        private DateTime trialExpirationDate;

        [DataMemberAttribute]
        internal DateTime TrialExpirationDate
        {
            get { return trialExpirationDate; }
            set { trialExpirationDate = value; }
        }

        private string trialExpirationCode;

        [DataMemberAttribute]
        internal string TrialExpirationCode
        {
            get { return trialExpirationCode; }
            set { trialExpirationCode = value; }
        }

        private string productKey;

        [DataMemberAttribute]
        internal string ProductKey
        {
            get { return productKey; }
            set { productKey = value; }
        }

        private string product;

        [DataMemberAttribute]
        internal string Product
        {
            get { return product; }
            set { product = value; }
        }

        private string platform;

        [DataMemberAttribute]
        internal string Platform
        {
            get { return platform; }
            set { platform = value; }
        }

        private string runtimeLicense;

        [DataMemberAttribute]
        internal string RuntimeLicense
        {
            get { return runtimeLicense; }
            set { runtimeLicense = value; }
        }

        internal RuntimeLicenseData(System.Reflection.Assembly assembly)
        {
            System.Reflection.AssemblyProductAttribute product = (System.Reflection.AssemblyProductAttribute)Attribute.GetCustomAttribute(
                assembly, typeof(System.Reflection.AssemblyProductAttribute));

            Type productCodeAttributeType = assembly.GetType("Briderix.Common.ProductCodeAttribute");
            Attribute.GetCustomAttribute(assembly, productCodeAttributeType);
            Version version = assembly.GetName().Version;
            Product = product.Product + " " + version.Major.ToString() + "." + version.Minor.ToString();
            Platform = Environment.OSVersion.VersionString;
            ActivationCode = GetMachineFingerprint();
        }

        /// <summary>
        /// Leaves Product unset, so SetProductKey (or a direct assignment) must run before
        /// GetLicenseFilePath or Save. With Product still null, the string concatenation yields the
        /// file name ".lic".
        /// </summary>
        internal RuntimeLicenseData()
        {
            Platform = Environment.OSVersion.VersionString;
            ActivationCode = GetMachineFingerprint();
        }

        /// <summary>
        /// Creates the folder when it is missing, so Save can open the file without failing on a
        /// missing directory.
        /// </summary>
        internal string GetLicenseFilePath()
        {
            String dataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            String fileDir = dataPath + Path.DirectorySeparatorChar + "Briderix Communications";
            if(!Directory.Exists(fileDir))
                Directory.CreateDirectory(fileDir);

            return fileDir + Path.DirectorySeparatorChar + Product + ".lic";
        }

        /// <summary>
        /// Hashes the trimmed, upper-cased machine name with SHA-256, so case and surrounding
        /// spaces in the name do not change the result.
        /// </summary>
        internal static string GetMachineFingerprint()
        {
            string activationSeed = Environment.MachineName.Trim().ToUpper();
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up)
                .Select(x => x.GetPhysicalAddress().ToString())
                .FirstOrDefault();

            using (var sha1 = SHA256.Create())
            {
                byte[] crapSauce = sha1.ComputeHash(Encoding.UTF8.GetBytes(activationSeed));

                // Reads the first four hash bytes big-endian into a uint, for example 0x12, 0x34,
                // 0x56, 0x78 gives 0x12345678, returned as "305419896". The same machine name
                // always yields the same code.
                uint activationCode = ((uint)crapSauce[0] << 24) + ((uint)crapSauce[1] << 16) + ((uint)crapSauce[2] << 8) + (uint)crapSauce[3];

                return activationCode.ToString();
            }
        }

        /// <summary>
        /// Sets the expiry to 30 days from local now and clears ProductKey, so IsProfessionalKey
        /// returns false for a trial.
        /// </summary>
        internal void StartTrial()
        {
            DateTime trialExpirationDate = DateTime.Now.AddDays(30); //30-days
            TrialExpirationDate = trialExpirationDate;
            // Stores the expiry tick count as encrypted text, and LoadLicense decrypts it to test
            // the trial. The plain TrialExpirationDate is also saved, but LoadLicense never checks
            // it.
            TrialExpirationCode = RuntimeLicenseData.Encrypt(TrialExpirationDate.Ticks.ToString());
            RuntimeLicense = String.Format("TRIAL:{0}", TrialExpirationCode);
            ProductKey = string.Empty;
        }

        /// <summary>
        /// Encrypts the UTF-8 bytes of the message and returns them as Base64. FlushFinalBlock
        /// writes the padded last block, and without it the MemoryStream would be missing the final
        /// cipher block.
        /// </summary>
        internal static string Encrypt(string message)
        {
            using (MemoryStream ms = new MemoryStream())
            using (CryptoStream cryptoStream = new CryptoStream(ms, GetCryptoTransform(true), CryptoStreamMode.Write))
            {
                byte[] messageBytes = Encoding.UTF8.GetBytes(message);
                cryptoStream.Write(messageBytes, 0, messageBytes.Length);
                cryptoStream.FlushFinalBlock();

                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Reverses Encrypt: Base64 decode, then decrypt, then decode as UTF-8. Malformed Base64 or
        /// a wrong padding block throws, and LoadLicense does not catch either.
        /// </summary>
        internal static string Decrypt(string encryptedMessage)
        {
            byte[] messageBytes = Convert.FromBase64String(encryptedMessage);
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(messageBytes))
            using (CryptoStream cryptoStream = new CryptoStream(ms, GetCryptoTransform(false), CryptoStreamMode.Read))
            {
                // Decrypted output is no longer than the cipher bytes, so this buffer is large
                // enough for the plaintext.
                var cryptogramBytes = new byte[messageBytes.Length + 8];

                int totalBytesRead = 0;
                int bytesRead = -1;
                // Keeps reading until Read returns 0, because one Read call may return only part
                // of the plaintext.
                while (bytesRead != 0)
                {
                    totalBytesRead += (bytesRead = cryptoStream.Read(cryptogramBytes, totalBytesRead, cryptogramBytes.Length - totalBytesRead));
                }

                return Encoding.UTF8.GetString(cryptogramBytes, 0, totalBytesRead);
            }
        }

        /// <summary>
        /// Encrypt and Decrypt both get their transform from here, using the same fixed key and IV,
        /// so text encrypted by one can be decrypted by the other.
        /// </summary>
        private static ICryptoTransform GetCryptoTransform(bool encrypt)
        {
            using (TripleDES tdes = TripleDES.Create())
            {
                byte[] key = System.Text.Encoding.ASCII.GetBytes("KEY_PLACEHOLDER!");
                byte[] iv = System.Text.Encoding.ASCII.GetBytes("IV_PLACE");
                if (encrypt)
                    return tdes.CreateEncryptor(key, iv);
                return tdes.CreateDecryptor(key, iv);
            }
        }

        /// <summary>
        /// Overwrites any existing file for this product (FileMode.Create) and returns its full
        /// path.
        /// </summary>
        internal string Save()
        {
            var serializer = new DataContractSerializer(typeof(RuntimeLicenseData));
            var settings = new XmlWriterSettings();
            settings.Encoding = System.Text.Encoding.UTF8;
            settings.Indent = true;
            settings.CheckCharacters = false;
            // Line breaks inside values are written as character entities, so they keep their
            // exact form when the file is read back.
            settings.NewLineHandling = NewLineHandling.Entitize;

            string licenseFilePath = GetLicenseFilePath();
            using (FileStream stream = new FileStream(licenseFilePath, FileMode.Create))
            using (var xmlWriter = XmlWriter.Create(stream, settings))
            {
                serializer.WriteObject(xmlWriter, this);
            }

            return licenseFilePath;
        }

        /// <summary>
        /// Only builds the path and checks that the file exists. Unlike GetLicenseFilePath, it does
        /// not create the folder or read the file.
        /// </summary>
        internal static bool TryGetLicensePath(System.Reflection.Assembly assembly, ref string runtimeLicensePath)
        {
            System.Reflection.AssemblyProductAttribute product = (System.Reflection.AssemblyProductAttribute)Attribute.GetCustomAttribute(
                assembly, typeof(System.Reflection.AssemblyProductAttribute));

            System.Reflection.AssemblyConfigurationAttribute configuration = (System.Reflection.AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(
                assembly, typeof(System.Reflection.AssemblyConfigurationAttribute));

            string licenseDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            licenseDirectory += Path.DirectorySeparatorChar + "Briderix Communications";

            Version version = assembly.GetName().Version;
            string product2 = product.Product + " " + version.Major.ToString() + "." + version.Minor.ToString();
            runtimeLicensePath = licenseDirectory + Path.DirectorySeparatorChar + product2 + ".lic";

            return File.Exists(runtimeLicensePath);
        }

        /// <summary>
        /// Directory.GetFiles throws when the folder does not exist yet, because this method does
        /// not create it.
        /// </summary>
        internal static List<RuntimeLicenseData> LoadAllLicenses()
        {
            String dataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string fileDir = dataPath + Path.DirectorySeparatorChar + "Briderix Communications";

            string[] licenseFiles = Directory.GetFiles(fileDir, "*.lic");

            var licenses = new List<RuntimeLicenseData>();

            foreach (string licenseFile in licenseFiles)
            {
                // A file that cannot be opened or deserialized is skipped, so the list holds only
                // readable licenses. Fingerprint and trial expiry are not checked here.
                try
                {
                    RuntimeLicenseData license;
                    var serializer = new DataContractSerializer(typeof(RuntimeLicenseData));
                    using (FileStream stream = File.OpenRead(licenseFile))
                    {
                        license = (RuntimeLicenseData)serializer.ReadObject(stream);
                    }

                    licenses.Add(license);
                }
                catch
                {
                    continue;
                }
            }

            return licenses;
        }

        internal static RuntimeLicenseData LoadLicense(System.Reflection.Assembly assembly)
        {
            string runtimeLicenseFilePath = "";
            if (!TryGetLicensePath(assembly, ref runtimeLicenseFilePath))
                throw new BriderixLicenseException("No developer license found. Use the Briderix License Manager or dotnet-dartlicense .NET tool to activate a developer license.");

            RuntimeLicenseData runtimeLicenseData;
            var serializer = new DataContractSerializer(typeof(RuntimeLicenseData));
            // Reads the whole file as UTF-8 text and re-encodes it into a MemoryStream before
            // deserializing it.
            using (StreamReader file = new StreamReader(runtimeLicenseFilePath, System.Text.Encoding.UTF8))
            using (Stream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(file.ReadToEnd())))
            {
                runtimeLicenseData = (RuntimeLicenseData)serializer.ReadObject(stream);
            }
            // A license copied from another machine fails here, because its stored activation code
            // came from a different machine name.
            if (runtimeLicenseData.ActivationCode != GetMachineFingerprint())
                throw new BriderixLicenseException("Could not deserialize the developer license at:" + runtimeLicenseFilePath + ". Use the Briderix License Manager or dotnet-dartlicense .NET tool to re-activate a developer license.");

            // An empty or whitespace trial code marks a license with no expiry, so the date check
            // is skipped.
            if (!string.IsNullOrWhiteSpace(runtimeLicenseData.TrialExpirationCode))
            {
                // Compares decrypted ticks with local now. A value that does not decrypt or is not
                // an integer throws a cryptographic or format exception instead of
                // BriderixLicenseException.
                if (Convert.ToInt64(Decrypt(runtimeLicenseData.TrialExpirationCode)) < DateTime.Now.Ticks)
                    throw new BriderixLicenseException("30-day trial license has expired.");
            }

            return runtimeLicenseData;
        }

        /// <summary>
        /// Tests only the first dash-separated segment, so "3030P-8.0-…" counts as professional and
        /// "3030-8.0-…" does not.
        /// </summary>
        internal bool IsProfessionalKey()
        {
            if (string.IsNullOrEmpty(ProductKey))
                return false;

            string[] parts = ProductKey.Split('-');
            return parts[0].EndsWith("P");
        }

        /// <summary>
        /// Accepts a full key with four parts or a two-part "part-version" key. Only Product
        /// changes here, plus the trial fields for a two-part key.
        /// </summary>
        internal void SetProductKey(string value)
        {
            if (string.IsNullOrEmpty(value))
                throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");

            string[] productKeyParts = value.Split('-');
            if (productKeyParts.Length != 4 && productKeyParts.Length != 2)
                throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");

            // A part number with or without the trailing P maps to the same product name, and any
            // other part number throws.
            switch (productKeyParts[0])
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
                    throw new BriderixLicenseException("Provided product part number " + productKeyParts[0] + " is not valid.");
            }

            // The second segment must parse as a Version with at least major and minor, such as
            // "8.2". A value like "8" or "abc" throws from the Version constructor.
            Version version = new Version(productKeyParts[1]);
            // Rejects versions below 8, so "7.5" fails and "8.0" passes.
            if (version.Major < 8)
                throw new BriderixLicenseException("Provided product version " + productKeyParts[1] + " not supported.");

            // Gives the same "name major.minor" form that the assembly constructor builds, so a
            // key for version 8.2 creates a file name ending in " 8.2.lic".
            Product = Product + " " + version.Major.ToString() + "." + version.Minor.ToString();

            // A two-part key, for example "3080-8.2", carries no license parts, so it starts a
            // 30-day trial.
            if (productKeyParts.Length != 4)
            {
                StartTrial();
            }
        }
    }
}
