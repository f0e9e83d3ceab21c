/*
 * Keeps a per-machine developer license record, stored as an XML file in a folder under the user's
 * local application data. A record gets its product name either from an assembly's product
 * attribute and version or from a product key. It is stamped with an identifier derived from the
 * machine name and written out by Save. LoadLicense reads the file for an assembly and rejects it
 * if the stored identifier differs from the current machine's or if an encrypted trial expiry has
 * passed. EncryptText and DecryptText are a matched Triple DES pair with Base64 text, used for the
 * trial expiry.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using QuateTec;

namespace Briderix.Common {
	/// <summary>
	/// DataContractSerializer writes and reads only the DataMember properties and runs no
	/// constructor when reading, so a loaded ActivationCode is the value saved on the original
	/// machine.
	/// </summary>
	[DataContract]
	internal class RuntimeLicenseData {
		#region Properties

		[DataMember]
		internal string Email { get; set;}

		[DataMember]
		internal string Name { get; set; }

		[DataMember]
		internal string ActivationCode { get; set; }

		/// <summary>
		/// StartTrial sets this to local time plus 30 days, but LoadLicense checks the encrypted
		/// TrialExpirationCode, not this date.
		/// </summary>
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

		[DataMember]
		internal string RuntimeLicense { get; set; }

		#endregion Properties

		#region Constructors

		internal RuntimeLicenseData(Assembly assy)
		{
			var product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assy, typeof(AssemblyProductAttribute));
			Type productCodeType = assy.GetType("Briderix.Common.ProductCodeAttribute");
			var productCode = Attribute.GetCustomAttribute(assy, productCodeType);

			var version = assy.GetName().Version;
			Product = product.Product + " " + version.Major.ToString() + "." + version.Minor.ToString();
			Platform = Environment.OSVersion.VersionString;
			ActivationCode = ComputeMachineId();
		}

		/// <summary>
		/// Product stays null until SetProductKey fills it, so call that before GetLicenseFilePath
		/// or Save.
		/// </summary>
		internal RuntimeLicenseData()
		{
			Platform = Environment.OSVersion.VersionString;
			ActivationCode = ComputeMachineId();
		}

		#endregion Constructors

		#region Methods

		/// <summary>
		/// The folder is created on demand; because concatenating a null Product adds nothing, an
		/// unset Product yields a file named just ".lic".
		/// </summary>
		internal string GetLicenseFilePath()
		{
			var directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";
			if (!Directory.Exists(directory)) {
				Directory.CreateDirectory(directory);
			}

			return directory + Path.DirectorySeparatorChar + Product + ".lic";
		}

		/// <summary>
		/// Takes the first four bytes of SHA-256 over the trimmed, upper-cased machine name as a
		/// big-endian unsigned number in decimal, so the value is stable while the name is
		/// unchanged; hash bytes 01 02 03 04 give "16909060".
		/// </summary>
		internal static string ComputeMachineId()
		{
			var mname = Environment.MachineName.Trim().ToUpper();
			var nic = NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.OperationalStatus == OperationalStatus.Up).Select(n => n.GetPhysicalAddress().ToString()).FirstOrDefault();
			using (var sha = SHA256.Create()) {
				var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(mname));
				return ((((uint)hash[0]) << 24) + (((uint)hash[1]) << 16) + (((uint)hash[2]) << 8) + hash[3]).ToString();
			}
		}

		/// <summary>
		/// A license started this way carries an encrypted expiry in TrialExpirationCode, which
		/// LoadLicense decrypts and compares with the current ticks; ProductKey is cleared.
		/// </summary>
		internal void StartTrial()
		{
			TrialExpirationDate = DateTime.Now.AddDays(30);
			TrialExpirationCode = EncryptText(TrialExpirationDate.Ticks.ToString());
			RuntimeLicense = string.Format("TRIAL:{0}", TrialExpirationCode);
			ProductKey = string.Empty;
		}

		/// <summary>
		/// The default Triple DES mode pads the UTF-8 bytes to whole 8-byte blocks; FlushFinalBlock
		/// writes that last padded block before the buffer is read, and without it the output would
		/// be cut short.
		/// </summary>
		internal static string EncryptText(string plainText)
		{
			using (var memoryStream = new MemoryStream()) {
				var cryptoStream = new CryptoStream(memoryStream, Create3DesCryptoTransform(true), CryptoStreamMode.Write);
				var plainBytes = Encoding.UTF8.GetBytes(plainText);
				cryptoStream.Write(plainBytes, 0, plainBytes.Length);
				cryptoStream.FlushFinalBlock();

				return Convert.ToBase64String(memoryStream.ToArray());
			}
		}

		/// <summary>
		/// Padding is removed on decryption, so the plaintext is never longer than the ciphertext
		/// and a buffer of its length plus 8 holds it all; bad Base64 throws FormatException and a
		/// wrong key or padding throws CryptographicException.
		/// </summary>
		internal static string DecryptText(string msg)
		{
			var source = Convert.FromBase64String(msg);
			using (var memoryStream = new MemoryStream(source)) {
				var cryptoStream = new CryptoStream(memoryStream, Create3DesCryptoTransform(false), CryptoStreamMode.Read);
				var bytes = new Byte[source.Length + 8];
				var num = 0;
				int num2;
				while ((num2 = cryptoStream.Read(bytes, num, bytes.Length - num)) != 0) {
					num += num2;
				}

				return Encoding.UTF8.GetString(bytes, 0, num);
			}
		}

		/// <summary>
		/// Both directions use the same key and IV, which is what lets DecryptText reverse
		/// EncryptText output; the returned transform is used after the algorithm object is
		/// disposed.
		/// </summary>
		private static ICryptoTransform Create3DesCryptoTransform(bool encrypt)
		{
			using (var tripDes = TripleDES.Create()) {
				var key = Encoding.ASCII.GetBytes("KEY-PLACEHOLDER!");
				var iv = Encoding.ASCII.GetBytes("IV-PLACE");
				if (encrypt) {
					return tripDes.CreateEncryptor(key, iv);
				}
				return tripDes.CreateDecryptor(key, iv);
			}
		}

		/// <summary>
		/// FileMode.Create overwrites any earlier license for the same product name.
		/// </summary>
		internal string Save()
		{
			var ser = new DataContractSerializer(typeof(RuntimeLicenseData));

			//use the .NET XmlWriter to pretty print
			var xws = new XmlWriterSettings();
			xws.Indent = true;
			// Entitize writes newlines inside values as character references so they read back
			// unchanged.
			xws.NewLineHandling = NewLineHandling.Entitize;
			xws.CheckCharacters = false;
			xws.Encoding = Encoding.UTF8;

			var licPath = GetLicenseFilePath();
			using (var stream = new FileStream(licPath, FileMode.Create)) {
				using (var writer = XmlWriter.Create(stream, xws)) {
					ser.WriteObject(writer, this);
				}
			}

			return licPath;
		}

		/// <summary>
		/// Builds the same path as GetLicenseFilePath without an instance and without creating the
		/// folder; licFile is set even when the result is false, so callers can name the missing
		/// file.
		/// </summary>
		internal static bool TryGetLicensePath(Assembly assy, ref string licFile)
		{
			var product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assy, typeof(AssemblyProductAttribute));
			var version = assy.GetName().Version;
			var configuration = (AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(assy, typeof(AssemblyConfigurationAttribute));
			var directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";
			var licName = product.Product + " " + version.Major.ToString() + "." + version.Minor.ToString();
			licFile = directory + Path.DirectorySeparatorChar + licName + ".lic";
			return File.Exists(licFile);
		}

		/// <summary>
		/// Directory.GetFiles throws if the folder has never been created; files that fail to open
		/// or parse are skipped, and no machine or trial checks are made on the rest.
		/// </summary>
		internal static System.Collections.Generic.List<RuntimeLicenseData> LoadAllLicenses()
		{
			string directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";
			var licenseFiles = Directory.GetFiles(directory, "*.lic");
			var licenses = new System.Collections.Generic.List<RuntimeLicenseData>();
			foreach (var licenseFile in licenseFiles) {
				try {
					RuntimeLicenseData briderixLicense;
					var ser = new DataContractSerializer(typeof(RuntimeLicenseData));
					using (FileStream stream = File.OpenRead(licenseFile)) {
						briderixLicense = (RuntimeLicenseData)ser.ReadObject(stream);
					}

					licenses.Add(briderixLicense);
				}
				catch {
					//file cannot be read or was improperly formatted
				}
			}

			return licenses;
		}

		/// <summary>
		/// Checks run in this order: the file must exist, then parse, then match this machine, then
		/// have an unexpired trial code if it has one.
		/// </summary>
		internal static RuntimeLicenseData LoadLicense(Assembly assy)
		{
			var licFile = "";
			if (!TryGetLicensePath(assy, ref licFile)) {
				throw new BriderixLicenseException("No developer license found. You may be missing the runtime .lic file. Use the Briderix License Manager or dotnet-dartlicense .NET tool to activate a developer license.");
			}

			RuntimeLicenseData briderixLicense;
			var ser = new DataContractSerializer(typeof(RuntimeLicenseData));
			using (var sr = new StreamReader(licFile, Encoding.UTF8)) {
				using (Stream stream = new MemoryStream(Encoding.UTF8.GetBytes(sr.ReadToEnd()))) {
					briderixLicense = (RuntimeLicenseData)ser.ReadObject(stream);
				}
			}

			if (briderixLicense.ActivationCode != ComputeMachineId()) {
				throw new BriderixLicenseException("Could not deserialize the developer license at:" + licFile + ". Use the Briderix License Manager or dotnet-dartlicense .NET tool to re-activate a developer license.");
			}

			// Keys with four groups never call StartTrial, so their empty TrialExpirationCode
			// skips the expiry test entirely.
			if (!string.IsNullOrWhiteSpace(briderixLicense.TrialExpirationCode)) {
				if (Convert.ToInt64(DecryptText(briderixLicense.TrialExpirationCode)) < DateTime.Now.Ticks) {
					throw new BriderixLicenseException("30-day trial license has expired.");
				}
			}

			return briderixLicense;
		}

		/// <summary>
		/// A key such as "3550P-6.1-..." gives true; an empty or null key gives false.
		/// </summary>
		internal bool IsPSuffixedKey()
		{
			if (string.IsNullOrEmpty(ProductKey)) {
				return false;
			}
			var parts = ProductKey.Split('-');
			return parts[0].EndsWith("P");
		}

		/// <summary>
		/// Keys need four dash groups, or two for a trial; a second group such as "6" with no minor
		/// part makes the Version constructor throw an ArgumentException instead of a license
		/// exception.
		/// </summary>
		internal void SetProductKey(string productKey)
		{
			if (string.IsNullOrEmpty(productKey)) {
				throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");
			}

			var parts = productKey.Split('-');
			if (parts.Length != 4 && parts.Length != 2) {
				throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");
			}

			// Each part number and its "P"-suffixed form map to the same product name; any other
			// first group throws.
			switch (parts[0]) {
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

			var version = new Version(parts[1]);
			// Versions below 6, and 6.0 itself, are rejected, so 6.1 and 7.0 pass.
			if (version.Major < 6 || (version.Major==6 && version.Minor==0)){
				throw new BriderixLicenseException("Provided product version " + parts[1] + " not supported.");
			}

			Product = Product + " " + version.Major + "." + version.Minor;

			// A two-group key such as "3550-6.1" sets the product and then starts a 30-day trial.
			if(parts.Length !=4) {
				StartTrial();
			}
		}

		#endregion Methods
	}
}
