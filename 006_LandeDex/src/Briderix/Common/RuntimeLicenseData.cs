using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using LandeDex;

namespace Briderix.Common
   {
   /// <summary>
   /// Contains contextual information about runtime licenses.
   /// </summary>
   [DataContract]
   internal class RuntimeLicenseData
      {
      private string email;
      private string name;
      private string activationCode;
      private DateTime trialExpirationDate;
      private string trialExpirationCode;
      private string productKey;
      private string product;
      private string platform;
      private string runtimeLicense;

      [DataMember]
      internal string Email
         {
         get => email;
         set => email = value;
         }

      [DataMember]
      internal string Name
         {
         get => name;
         set => name = value;
         }

      [DataMember]
      internal string ActivationCode
         {
         get => activationCode;
         set => activationCode = value;
         }

      [DataMember]
      internal DateTime TrialExpirationDate
         {
         get => trialExpirationDate;
         set => trialExpirationDate = value;
         }

      [DataMember]
      internal string TrialExpirationCode
         {
         get => trialExpirationCode;
         set => trialExpirationCode = value;
         }

      [DataMember]
      internal string ProductKey
         {
         get => productKey;
         set => productKey = value;
         }

      [DataMember]
      internal string Product
         {
         get => product;
         set => product = value;
         }

      [DataMember]
      internal string Platform
         {
         get => platform;
         set => platform = value;
         }

      [DataMember]
      internal string RuntimeLicense
         {
         get => runtimeLicense;
         set => runtimeLicense = value;
         }

      /// <summary>
      /// Initializes a new instance of the <see cref="RuntimeLicenseData"/> class.
      /// </summary>
      /// <param name="assembly">The assembly.</param>
      internal RuntimeLicenseData(Assembly assembly)
         {
         var productAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(
            assembly,
            typeof(AssemblyProductAttribute));

         var productCodeType = assembly.GetType("Briderix.Common.ProductCodeAttribute");
         var codeAttribute = Attribute.GetCustomAttribute(assembly, productCodeType);

         var assemblyVersion = assembly.GetName().Version;

         // Same "<product> <major>.<minor>" form as TryGetLicenseFilePath and ApplyProductKey, so
         // the .lic file name matches, e.g. "X 6.1" gives "X 6.1.lic". Throws
         // NullReferenceException if the assembly has no AssemblyProductAttribute.
         Product = productAttribute.Product + " " +
                   assemblyVersion.Major + "." + assemblyVersion.Minor;

         Platform = Environment.OSVersion.VersionString;
         // Ties the license to this machine; LoadLicense rejects the file when this value differs.
         ActivationCode = ComputeMachineHash();
         }

      /// <summary>
      /// Initializes a new instance of the <see cref="RuntimeLicenseData"/> class.
      /// </summary>
      internal RuntimeLicenseData()
         {
         Platform = Environment.OSVersion.VersionString;
         ActivationCode = ComputeMachineHash();
         }

      /// <summary>
      /// Gets the default file path for the runtime license file for this product.
      /// </summary>
      /// <returns></returns>
      internal string GetLicenseFilePath()
         {
         // Only this method creates the folder; TryGetLicenseFilePath and LoadAllLicenses build
         // the same path without creating it.
         var dir = $"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}{Path.DirectorySeparatorChar}Briderix Communications";

         if (!Directory.Exists(dir))
            {
            Directory.CreateDirectory(dir);
            }

         return $"{dir}{Path.DirectorySeparatorChar}{Product}.lic";
         }

      /// <summary>
      /// Generates the activation code.  This is a 32 bit number generated
      /// from the name of this machine.
      /// </summary>
      internal static string ComputeMachineHash()
         {
         // Only the trimmed, upper-cased machine name feeds the hash, so renaming the machine
         // invalidates saved licenses.
         var macAddress = Environment.MachineName.Trim().ToUpper();

         NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up)
            .Select(x => x.GetPhysicalAddress().ToString())
            .FirstOrDefault();

         var inStr = macAddress;
         using (var md5 = SHA256.Create())
            {
            var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(inStr));
            // Big-endian uint from the first four hash bytes, range 0 to 4294967295; e.g. bytes
            // 0x12 0x34 0x56 0x78 give "305419896".
            var id = ((uint)hash[0] << 24) + ((uint)hash[1] << 16) + ((uint)hash[2] << 8) + (uint)(hash[3]);
            return id.ToString();
            }
         }

      /// <summary>
      /// Converts a license data to a trial license data.  This method
      /// will set TrialExpirationDate to 30 days from now and create the proper
      /// TrialExpirationCode.  The product key will then be empty.
      /// </summary>
      internal void StartTrial()
         {
         // Local time, compared against DateTime.Now in LoadLicense.
         TrialExpirationDate = DateTime.Now.AddDays(30);
         // Ticks are stored encrypted; LoadLicense decrypts them back to a long, so the plaintext
         // must stay a plain integer.
         TrialExpirationCode = EncryptValue(TrialExpirationDate.Ticks.ToString());
         RuntimeLicense = string.Format("TRIAL:{0}", TrialExpirationCode);
         // An empty key makes IsPaidProduct return false.
         ProductKey = string.Empty;
         }

      /// <summary>
      /// Encrypt plaintext.
      /// </summary>
      /// <param name="toEncrypt">The plaintext to encrypt.</param>
      /// <returns> The encrypted string.</returns>
      internal static string EncryptValue(string toEncrypt)
         {
         using (var ms = new MemoryStream())
            {
            var cs = new CryptoStream(ms, GetAlgorithm(true), CryptoStreamMode.Write);
            var data = Encoding.UTF8.GetBytes(toEncrypt);
            cs.Write(data, 0, data.Length);
            // Writes the final padded block into ms; without it the last block would be missing
            // from the output.
            cs.FlushFinalBlock();
            return Convert.ToBase64String(ms.ToArray());
            }
         }

      /// <summary>
      /// Decrypt an encrypted string.
      /// </summary>
      /// <param name="toDecrypt">The encrypted string.</param>
      /// <returns> The decrypted string.</returns>
      internal static string DecryptValue(string toDecrypt)
         {
         var outBuffer = Convert.FromBase64String(toDecrypt);
         using (var ms = new MemoryStream(outBuffer))
            {
            var cs = new CryptoStream(ms, GetAlgorithm(false), CryptoStreamMode.Read);
            // Decrypted output is never longer than the ciphertext, so this buffer always has
            // room.
            var data = new byte[outBuffer.Length + 8];
            int total = 0;
            int read = -1;
            // read starts at -1 so the loop runs at least once; it stops when Read returns 0.
            while (read != 0)
               {
               total += read = cs.Read(data, total, data.Length - total);
               }

            return Encoding.UTF8.GetString(data, 0, total);
            }
         }

      private static ICryptoTransform GetAlgorithm(bool encrypt)
         {
         using (var tripleDES = TripleDES.Create())
            {
            var key = Encoding.ASCII.GetBytes("KEY-PLACEHOLDER!"); // must be 16 or 24 bytes.
            var iv = Encoding.ASCII.GetBytes("IV-PLACE"); // must be 8 bytes.
            if (encrypt)
               {
               return tripleDES.CreateEncryptor(key, iv);
               }
            else
               {
               return tripleDES.CreateDecryptor(key, iv);
               }
            }
         }

      /// <summary>
      /// Serializes the specified instance to the filesystem into the BRIDERIX share folder in local app data folder. File name is the same name as the product
      /// </summary>
      /// <returns>The path of the written license file.</returns>
      internal string SaveLicenseFile()
         {
         var serializer = new DataContractSerializer(typeof(RuntimeLicenseData));

         var writerSettings = new XmlWriterSettings
            {
            Encoding = Encoding.UTF8,
            Indent = true,
            CheckCharacters = false,
            NewLineHandling = NewLineHandling.Entitize,
            };

         var licenseFile = GetLicenseFilePath();

         // FileMode.Create overwrites any existing license for the same product and version.
         using (var stream = new FileStream(licenseFile, FileMode.Create))
            {
            using (var writer = XmlWriter.Create(stream, writerSettings))
               {
               serializer.WriteObject(writer, this);
               }
            }

         return licenseFile;
         }

      /// <summary>
      /// Determines whether a file exists where the configured RuntimeLicenseData file path points.
      /// </summary>
      /// <param name="assembly">The assembly.</param>
      /// <param name="licenseFile">Receives the path of the license file.</param>
      /// <returns>
      ///   <c>true</c> if the developer license file exists; otherwise, <c>false</c>.
      /// </returns>
      internal static bool TryGetLicenseFilePath(Assembly assembly, ref string licenseFile)
         {
         var productAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(
            assembly,
            typeof(AssemblyProductAttribute));

         var assemblyConfiguration = (AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(
              assembly,
              typeof(AssemblyConfigurationAttribute));

         var assemblyVersion = assembly.GetName().Version;

         var dir = $"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}{Path.DirectorySeparatorChar}Briderix Communications";

         var product = productAttribute.Product + " " +
                       assemblyVersion.Major + "." + assemblyVersion.Minor;

         licenseFile = $"{dir}{Path.DirectorySeparatorChar}{product}.lic";
         return File.Exists(licenseFile);
         }

      /// <summary>
      /// Gets the Licensing data for all BRIDERIX Communications products.
      /// </summary>
      internal static List<RuntimeLicenseData> LoadAllLicenses()
         {
         var dir = $"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}{Path.DirectorySeparatorChar}Briderix Communications";

         // Throws DirectoryNotFoundException if the folder was never created by
         // GetLicenseFilePath.
         var files = Directory.GetFiles(dir, "*.lic");

         var licenses = new List<RuntimeLicenseData>();

         foreach (var file in files)
            {
            try
               {
               RuntimeLicenseData licenseData;
               var serializer = new DataContractSerializer(typeof(RuntimeLicenseData));
               using (var stream = File.OpenRead(file))
                  {
                  licenseData = (RuntimeLicenseData)serializer.ReadObject(stream);
                  }

               licenses.Add(licenseData);
               }
            catch
               {
               }
            }

         return licenses;
         }

      /// <summary>
      /// Deserializes the developer license.
      /// </summary>
      /// <param name="assembly">The assembly.</param>
      /// <returns>RuntimeLicenseData.</returns>
      /// <exception cref="LandeDex.BriderixLicenseException">No developer license found.</exception>
      /// <exception cref="LandeDex.BriderixLicenseException">The developer license does not belong to this machine.</exception>
      /// <exception cref="LandeDex.BriderixLicenseException">30-day trial license has expired.</exception>
      internal static RuntimeLicenseData LoadLicense(Assembly assembly)
         {
         var fileName = string.Empty;
         // Checks run in order: file present, machine match, trial expiry; the first failure
         // throws.
         if (!TryGetLicenseFilePath(assembly, ref fileName))
            {
            throw new BriderixLicenseException("No developer license found. You may be missing the runtime .lic file. Use the Briderix License Manager or dotnet-dartlicense .NET tool to activate a developer license.");
            }

         RuntimeLicenseData licenseData;
         var serializer = new DataContractSerializer(typeof(RuntimeLicenseData));
         using (var reader = new StreamReader(fileName, Encoding.UTF8))
            {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(reader.ReadToEnd())))
               {
               licenseData = (RuntimeLicenseData)serializer.ReadObject(stream);
               }
            }

         if (licenseData.ActivationCode != ComputeMachineHash())
            {
            throw new BriderixLicenseException("Could not deserialize the developer license at:" + fileName + ". Use the Briderix License Manager or dotnet-dartlicense .NET tool to re-activate a developer license.");
            }

         // Only trial licenses carry this code; a blank value skips the expiry check.
         if (!string.IsNullOrWhiteSpace(licenseData.TrialExpirationCode))
            {
            // Throws FormatException if the decrypted text is not an integer.
            var trialTicks = Convert.ToInt64(DecryptValue(licenseData.TrialExpirationCode));
            if (trialTicks < DateTime.Now.Ticks)
               {
               throw new BriderixLicenseException("30-day trial license has expired.");
               }
            }

         return licenseData;
         }

      /// <summary>
      /// Determines whether this instance [contains developer license].
      /// </summary>
      /// <returns>true if it is a developer license.</returns>
      internal bool IsPaidProduct()
         {
         if (string.IsNullOrEmpty(ProductKey))
            {
            return false;
            }

         // Paid keys mark the first segment with a trailing "P", e.g. "3010P-6.1-..." is paid,
         // "3010-6.1" is not.
         var part = ProductKey.Split('-')[0];
         return part.EndsWith("P");
         }

      /// <summary>
      /// Applies the specified product key.
      /// </summary>
      /// <param name="productKey">The product key.</param>
      /// <exception cref="LandeDex.BriderixLicenseException">Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).</exception>
      /// <exception cref="LandeDex.BriderixLicenseException">Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).</exception>
      /// <exception cref="LandeDex.BriderixLicenseException">Provided product part number {0} is not valid.</exception>
      /// <exception cref="LandeDex.BriderixLicenseException">Provided product version {0} not supported.</exception>
      internal void ApplyProductKey(string productKey)
         {
         if (string.IsNullOrEmpty(productKey))
            {
            throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");
            }

         var parts = productKey.Split('-');

         // A full product key contains 4 parts, while a trial key contains only 2 parts
         if (parts.Length != 4 && parts.Length != 2)
            {
            throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");
            }

         switch (parts[0])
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

            case "3130":
            case "3130P":
               Product = "PowerTCP SSH and SFTP for .NET";
               break;

            case "3080":
            case "3080P":
               Product = "PowerTCP Telnet for .NET";
               break;

            case "3550":
            case "3550P":
               Product = "PowerSNMP for .NET";
               break;

            default:
               throw new BriderixLicenseException("Provided product part number " + parts[0] + " is not valid.");
            }

         // Version requires at least major.minor, so "6" alone throws; e.g. "6.0" and "5.9" are
         // rejected, "6.1" and "7.0" pass.
         var version = new Version(parts[1]);
         if ((version.Major < 6) ||
            (version.Major == 6 && version.Minor == 0))
            {
            throw new BriderixLicenseException("Provided product version " + parts[1] + " not supported.");
            }

         // Gives the same "<name> <major>.<minor>" form the file path uses.
         Product = Product + " " + version.Major + "." + version.Minor;

         if (parts.Length != 4)
            {
            this.StartTrial();
            }
         }
      }
   }
