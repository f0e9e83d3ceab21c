/*
 * Keeps a per-machine license record that is written with DataContractSerializer to an XML .lic
 * file under the local application data folder, named after the product and its major.minor
 * version. The constructors fill in the platform and an activation code hashed from the machine
 * name. ApplyProductKey sets the product from a key, and a two-part key starts a 30-day trial
 * whose expiry ticks are stored TripleDES-encrypted. SaveLicense writes the record, and
 * LoadDeveloperLicense reads it back and checks the activation code against this machine and the
 * trial expiry against the clock.
 */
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
using Briderix.Sockets;

namespace Briderix.Common
{
	/// <summary>
	/// Only the DataMember properties are serialized; on load the serializer restores them without
	/// running a constructor, so ActivationCode comes from the file.
	/// </summary>
	[DataContract]
	internal class RuntimeLicenseData
	{
		private string _email;

		private string _name;

		private string _activationCode;

		private DateTime _trialExpirationDate;

		private string _trialExpirationCode;

		private string _productKey;

		private string _product;

		private string _platform;

		private string _runtimeLicense;

		[DataMember]
		internal string Email
		{
			get
			{
				return _email;
			}
			set
			{
				_email = value;
			}
		}

		[DataMember]
		internal string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		[DataMember]
		internal string ActivationCode
		{
			get
			{
				return _activationCode;
			}
			set
			{
				_activationCode = value;
			}
		}

		[DataMember]
		internal DateTime TrialExpirationDate
		{
			get
			{
				return _trialExpirationDate;
			}
			set
			{
				_trialExpirationDate = value;
			}
		}

		[DataMember]
		internal string TrialExpirationCode
		{
			get
			{
				return _trialExpirationCode;
			}
			set
			{
				_trialExpirationCode = value;
			}
		}

		[DataMember]
		internal string ProductKey
		{
			get
			{
				return _productKey;
			}
			set
			{
				_productKey = value;
			}
		}

		[DataMember]
		internal string Product
		{
			get
			{
				return _product;
			}
			set
			{
				_product = value;
			}
		}

		[DataMember]
		internal string Platform
		{
			get
			{
				return _platform;
			}
			set
			{
				_platform = value;
			}
		}

		[DataMember]
		internal string RuntimeLicense
		{
			get
			{
				return _runtimeLicense;
			}
			set
			{
				_runtimeLicense = value;
			}
		}

		internal RuntimeLicenseData(Assembly asm)
		{
			AssemblyProductAttribute assemblyProductAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyProductAttribute));
			Type type = asm.GetType("Briderix.Common.ProductCodeAttribute");
			Attribute.GetCustomAttribute(asm, type);
			Version version = asm.GetName().Version;
			Product = assemblyProductAttribute.Product + " " + version.Major + "." + version.Minor;
			Platform = Environment.OSVersion.VersionString;
			ActivationCode = GenerateActivationCode();
		}

		/// <summary>
		/// Product stays null here, so ApplyProductKey must run before GetLicenseFilePath or
		/// SaveLicense, or the file name collapses to ".lic".
		/// </summary>
		internal RuntimeLicenseData()
		{
			Platform = Environment.OSVersion.VersionString;
			ActivationCode = GenerateActivationCode();
		}

		/// <summary>
		/// Creates the folder on first use so SaveLicense can open its FileStream there.
		/// </summary>
		internal string GetLicenseFilePath()
		{
			string text = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";
			if (!Directory.Exists(text))
			{
                Directory.CreateDirectory(text);
			}
			return text + Path.DirectorySeparatorChar + Product + ".lic";
		}

		/// <summary>
		/// Depends only on the trimmed, upper-cased machine name, so "host " and "HOST" give the
		/// same code.
		/// </summary>
		internal static string GenerateActivationCode()
		{
			string text = Environment.MachineName.Trim().ToUpper();
			NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).Select(n => n.GetPhysicalAddress().ToString()).FirstOrDefault();
			using (SHA256 sHA = SHA256.Create())
			{
				byte[] array = sHA.ComputeHash(Encoding.UTF8.GetBytes(text));
				// The first four hash bytes are read big-endian into a uint, e.g.
				// 0x01,0x02,0x03,0x04 gives 16909060, written as decimal text of at most ten
				// digits.
				uint num = ((uint)array[0] << 24) + ((uint)array[1] << 16) + ((uint)array[2] << 8) + (uint)array[3];
				return num.ToString();
			}
		}		

		/// <summary>
		/// Expiry is 30 days from local now. LoadDeveloperLicense checks the encrypted ticks, not
		/// TrialExpirationDate. ProductKey is cleared, so IsProEdition returns false for a trial.
		/// </summary>
		internal void StartTrial()
		{
			DateTime now = DateTime.Now.AddDays(30.0);
			TrialExpirationDate = now;
			TrialExpirationCode = Encrypt(TrialExpirationDate.Ticks.ToString());
			RuntimeLicense = $"TRIAL:{TrialExpirationCode}";
			ProductKey = string.Empty;
		}

		/// <summary>
		/// FlushFinalBlock writes the last padded block before the buffer is read, and the
		/// ciphertext is returned as Base64 so it fits in the XML file.
		/// </summary>
		internal static string Encrypt(string input)
		{
			using (MemoryStream memoryStream = new MemoryStream())
			{
				CryptoStream cryptoStream = new CryptoStream(memoryStream, GetCryptoTransform(encryptMode: true), CryptoStreamMode.Write);
				byte[] bytes = Encoding.UTF8.GetBytes(input);
				cryptoStream.Write(bytes, 0, bytes.Length);
				cryptoStream.FlushFinalBlock();
				return Convert.ToBase64String(memoryStream.ToArray());
			}
		}

		/// <summary>
		/// Throws FormatException on text that is not Base64. The output of Encrypt is the expected
		/// input.
		/// </summary>
		internal static string Decrypt(string input)
		{
			byte[] array = Convert.FromBase64String(input);
			using (MemoryStream stream = new MemoryStream(array))
			{
				CryptoStream cryptoStream = new CryptoStream(stream, GetCryptoTransform(encryptMode: false), CryptoStreamMode.Read);
				// The plaintext is never longer than the ciphertext, so this buffer holds all of
				// it.
				byte[] array2 = new byte[array.Length + 8];
				int num = 0;
				int num2 = -1;
				// Read may return fewer bytes than asked, so the loop adds them up until a read
				// returns 0.
				while (num2 != 0)
				{
					num += (num2 = cryptoStream.Read(array2, num, array2.Length - num));
				}
				return Encoding.UTF8.GetString(array2, 0, num);
			}
		}

		/// <summary>
		/// The key and IV are fixed in code, so a value encrypted in one run decrypts in another.
		/// </summary>
		private static ICryptoTransform GetCryptoTransform(bool encryptMode)
		{
			using (TripleDES tripleDES = TripleDES.Create())
			{
				byte[] rgbKey = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER!");
				byte[] rgbIV = Encoding.ASCII.GetBytes("IV_PLACE");
				if (encryptMode)
				{
					return tripleDES.CreateEncryptor(rgbKey, rgbIV);
				}
				return tripleDES.CreateDecryptor(rgbKey, rgbIV);
			}
		}

		/// <summary>
		/// FileMode.Create overwrites any earlier license for the same product and version, and the
		/// path written is returned.
		/// </summary>
		internal string SaveLicense()
		{
			DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(RuntimeLicenseData));
			XmlWriterSettings settings = new XmlWriterSettings
			{
				Indent = true,
				CheckCharacters = false,
				NewLineHandling = NewLineHandling.Entitize,
				Encoding = Encoding.UTF8
			};
			string licenseFilePath = GetLicenseFilePath();
			using (FileStream fileStream = new FileStream(licenseFilePath, FileMode.Create))
			{
				using (XmlWriter writer = XmlWriter.Create(fileStream, settings))
				{
					dataContractSerializer.WriteObject(writer, this);
				}
			}
			return licenseFilePath;
		}

		/// <summary>
		/// Rebuilds the path GetLicenseFilePath uses, without creating the folder. The out path is
		/// set even when the method returns false.
		/// </summary>
		internal static bool TryGetLicensePath(Assembly asm, ref string licenseFilePath)
		{
			AssemblyProductAttribute assemblyProductAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyProductAttribute));
			Version version = asm.GetName().Version;
			AssemblyConfigurationAttribute assemblyConfigurationAttribute = (AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyConfigurationAttribute));
			string text = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";
			string text2 = assemblyProductAttribute.Product + " " + version.Major + "." + version.Minor;
			licenseFilePath = text + Path.DirectorySeparatorChar + text2 + ".lic";
			return File.Exists(licenseFilePath);
		}

		/// <summary>
		/// Files that fail to open or deserialize are skipped. Directory.GetFiles throws
		/// DirectoryNotFoundException if no license was ever saved.
		/// </summary>
		internal static List<RuntimeLicenseData> LoadAllLicenses()
		{
			string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string[] files = Directory.GetFiles(folderPath + Path.DirectorySeparatorChar + "Briderix Communications", "*.lic");
			List<RuntimeLicenseData> list = new List<RuntimeLicenseData>();
			string[] array = files;
			foreach (string path in array)
			{
				try
				{
					DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(RuntimeLicenseData));
					RuntimeLicenseData item;
					using (FileStream fileStream = File.OpenRead(path))
					{
						item = (RuntimeLicenseData)dataContractSerializer.ReadObject(fileStream);
					}
					list.Add(item);
				}
				catch
				{
				}
			}
			return list;
		}

		/// <summary>
		/// Checks run in order: the file exists, it belongs to this machine, and any trial has not
		/// expired. Each failure throws BriderixLicenseException.
		/// </summary>
		internal static RuntimeLicenseData LoadDeveloperLicense(Assembly asm)
		{
			string licenseFilePath = "";
			if (!TryGetLicensePath(asm, ref licenseFilePath))
			{
				throw new BriderixLicenseException("No developer license found. Use the Briderix License Manager or dotnet-dartlicense .NET tool to activate a developer license.");
			}
			RuntimeLicenseData runtimeLicenseData = null;
			DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(RuntimeLicenseData));
            // The whole file is read as UTF-8 text and then re-encoded into a MemoryStream for the
            // serializer.
            using (StreamReader streamReader = new StreamReader(licenseFilePath, Encoding.UTF8))
			{
				using (Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(streamReader.ReadToEnd())))
				{
					runtimeLicenseData = (RuntimeLicenseData)dataContractSerializer.ReadObject(stream);
				}
			}
			// A file copied from a machine with another name fails here, because the stored code
			// was hashed from that machine's name.
			if (runtimeLicenseData.ActivationCode != GenerateActivationCode())
			{
				throw new BriderixLicenseException("Could not deserialize the developer license at:" + licenseFilePath + ". Use the Briderix License Manager or dotnet-dartlicense .NET tool to re-activate a developer license.");
			}
			// Records without a TrialExpirationCode never expire. Otherwise the decrypted tick
			// count is compared with local DateTime.Now, the same clock StartTrial used.
			if (!string.IsNullOrWhiteSpace(runtimeLicenseData.TrialExpirationCode) && Convert.ToInt64(Decrypt(runtimeLicenseData.TrialExpirationCode)) < DateTime.Now.Ticks)
			{
				throw new BriderixLicenseException("30-day trial license has expired.");
			}
			return runtimeLicenseData;
		}

		/// <summary>
		/// The first key segment decides, e.g. "3010P-8.0-..." gives true and "3010-8.0-..." gives
		/// false.
		/// </summary>
		internal bool IsProEdition()
		{
			if (string.IsNullOrEmpty(ProductKey))
			{
				return false;
			}
			return ProductKey.Split('-')[0].EndsWith("P");
		}

		/// <summary>
		/// Accepts four dash-separated parts, or two parts (part number and version), which start a
		/// trial. The P suffix maps to the same product as the plain number.
		/// </summary>
		internal void ApplyProductKey(string key)
		{
			if (string.IsNullOrEmpty(key))
			{
				throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");
			}
			string[] array = key.Split('-');
			if (array.Length != 4 && array.Length != 2)
			{
				throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");
			}
			switch (array[0])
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
			case "3130":
			case "3130P":
				Product = "PowerTCP SSH and SFTP for .NET";
				break;
			case "3040":
			case "3040P":
				Product = "PowerTCP Mail for .NET";
				break;
			case "3550":
			case "3550P":
				Product = "PowerSNMP for .NET";
				break;
			case "3080":
			case "3080P":
				Product = "PowerTCP Telnet for .NET";
				break;
			default:
				throw new BriderixLicenseException("Provided product part number " + array[0] + " is not valid.");
			}
			// Version needs at least major.minor, so "8" alone throws ArgumentException. "7.5" is
			// rejected below, and "8.2" makes Product "... 8.2".
			Version version = new Version(array[1]);
			if (version.Major < 8)
			{
				throw new BriderixLicenseException("Provided product version " + array[1] + " not supported.");
			}
			Product = Product + " " + version.Major + "." + version.Minor;
			// A two-part key such as "3010-8.2" has no serial parts, so it becomes a 30-day trial.
			if (array.Length != 4)
			{
				StartTrial();
			}
		}
	}
}
