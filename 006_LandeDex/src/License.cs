/*
 * Represents a product license that is created for an assembly or for a developer, activated from
 * a product key or started as a 30-day trial, and stored as XML in a fixed folder under local
 * application data. SetProductKey checks the key's part number and version. For four-part keys it
 * compares the last part with a six-character checksum that ProductHash builds from repeated
 * table-driven CRC rounds; two-part keys call StartTrial instead. The trial expiry is kept as
 * TripleDES-encrypted ticks, which LoadLicense decrypts and compares with the current time. Save
 * names the file after ProductName, so ProductName must be set first; LoadLicense reads the file
 * back and rejects it when GetMachineId differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Runtime.Serialization;
using System.Xml;

using System.Security.Cryptography;

using LandeDex;

///<summary>
/// Used by the various Briderix components to interact with the Briderix License Manager.
/// </summary>
[DataContract()]
class License
{
    string holder;
    string contact;
    string machineId;
    /// <summary>
    /// Plain copy of the expiry; LoadLicense checks only the encrypted copy in
    /// encryptedTrialExpiry.
    /// </summary>
    DateTime trialExpiry;
    string encryptedTrialExpiry;
    string productKey;
    string productName;
    string osVersion;

    /// <summary>
    /// Number of checksum bytes turned into text; each byte gives two characters, so three bytes
    /// give the six-character last part of a key.
    /// </summary>
    private static readonly int compactP = 3;
    /// <summary>
    /// Number of CRC rounds ProductHash runs, each round feeding on the previous round's output.
    /// </summary>
    private static readonly UInt64 compactX = 10;

    [DataMember()]
    internal string Holder
    {
        get { return holder; }
        set { holder = value; }
    }

    [DataMember()]
    internal string Contact
    {
        get { return contact; }
        set { contact = value; }
    }

    [DataMember()]
    internal string MachineId
    {
        get { return machineId; }
        set { machineId = value; }
    }

    [DataMember()]
    internal DateTime TrialExpiry
    {
        get { return trialExpiry; }
        set { trialExpiry = value; }
    }

    [DataMember()]
    internal string EncryptedTrialExpiry
    {
        get { return encryptedTrialExpiry; }
        set { encryptedTrialExpiry = value; }
    }

    [DataMember()]
    internal string ProductKey
    {
        get { return productKey; }
        set { productKey = value; }
    }

    [DataMember()]
    internal string ProductName
    {
        get { return productName; }
        set { productName = value; }
    }

    [DataMember()]
    internal string OsVersion
    {
        get { return osVersion; }
        set { osVersion = value; }
    }

    /// <summary>
    /// Creates an unactivated user license.
    /// </summary>
    /// <param name="asm"></param>
    internal License(Assembly asm)
    {
        var companyAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyProductAttribute));
        var productType = asm.GetType("Briderix.Common.ProductCodeAttribute");
        var productCodeAttribute = Attribute.GetCustomAttribute(asm, productType);

        var ver = asm.GetName().Version;
        // Built the same way as the name in TryGetLicensePath, so Save and LoadLicense find the
        // same file, for example "Product 6.1.lic".
        ProductName = companyAttribute.Product + " " + ver.Major + "." + ver.Minor;
        OsVersion = Environment.OSVersion.VersionString;
        MachineId = GetMachineId();
    }

    /// <summary>
    /// Creates an unactivated developer license.
    /// </summary>
    internal License()
    {
        OsVersion = Environment.OSVersion.VersionString;
        // ProductName stays unset here, so SetProductKey must run before GetLicenseFilePath or
        // Save use it.
        MachineId = GetMachineId();
    }

    /// <summary>
    /// Gets the path to this license.
    /// </summary>
    /// <returns></returns>
    internal string GetLicenseFilePath()
    {
        var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";
        // Creates the folder on demand so that Save can open the file; TryGetLicensePath builds
        // the same folder path without creating it.
        if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        return path + Path.DirectorySeparatorChar + ProductName + ".lic";
    }

    /// <summary>
    /// Activates a license using the provided product key.
    /// </summary>
    /// <param name="key"></param>
    internal void SetProductKey(string key)
    {
        if (String.IsNullOrEmpty(key)) 
            throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");

        // Accepts either four parts (part number, version, a third part and the checksum) or two
        // parts (part number and version), the second form being treated as a trial.
        var splitKey = key.Split('-');
        if (splitKey.Length != 4 && splitKey.Length != 2)
            throw new BriderixLicenseException("Provided product key does not have the correct format (xxxx-xxx-xxx-xxxxxx).");

        // Check part number
        switch (splitKey[0])
        {
            // Each part number has a variant ending in "P" that maps to the same product name;
            // IsProfessional later tells them apart from the stored key.
            case "3550": 
            case "3550P":
                ProductName = "PowerSNMP for .NET"; break;
            case "3040": 
            case "3040P":
                ProductName = "PowerTCP Mail for .NET"; break;
            case "3030":
            case "3030P": 
                ProductName = "PowerTCP FTP for .NET"; break;
            case "3130":
            case "3130P":
                ProductName = "PowerTCP SSH and SFTP for .NET"; break;
            case "3080":
            case "3080P":
                ProductName = "PowerTCP Telnet for .NET"; break;
            case "3010":
            case "3010P":
                ProductName = "PowerTCP Sockets for .NET"; break;
            case "3020":
            case "3020P":
                ProductName = "PowerTCP Emulation for .NET"; break;
            default:
                throw new BriderixLicenseException("Provided product part number " + splitKey[0] + " is not valid.");
        }

        // Check version    
        var keyVersion = new Version(splitKey[1]);
        // Version(string) needs at least major.minor, so a segment such as "61" throws from the
        // Version parser rather than as a license exception. For example 5.9 and 6.0 are rejected,
        // while 6.1 passes.
        if (keyVersion.Major < 6 || (keyVersion.Major == 6 && keyVersion.Minor ==0))
            throw new BriderixLicenseException("Provided product version " + splitKey[1] + " not supported.");
        // ProductName is already overwritten at this point, so it stays changed if the checksum
        // test below throws.
        ProductName = ProductName + " " + keyVersion.Major + "." + keyVersion.Minor;

        // Check product hash
        if (splitKey.Length == 4)
        {
            // The checksum covers the first three parts joined with dashes, exactly as typed, so a
            // change in any of them alters the expected fourth part.
            var productHash = ProductHash(splitKey[0] + "-" + splitKey[1] + "-" + splitKey[2]);
            if (splitKey[3] != productHash)
                throw new BriderixLicenseException("Provided product hash " + splitKey[3] + " is invalid. Please try again.");
        }
        else
        {
            //if it's not really activated it sets the expiration date to 30 days from now.
            StartTrial();

        }
    }

    /// <summary>
    /// Computes the product hash from a string.
    /// </summary>
    /// <param name="product"></param>
    /// <returns></returns>
    static string ProductHash(string product)
    {
        // GetBytes returns a new array, which matters because the byte overload overwrites its
        // input array on each round. The keyed caller always passes at least the part number and
        // two dashes, which is enough for the three bytes read below.
        return ProductHash(Encoding.ASCII.GetBytes(product));
    }

    /// <summary>
    /// Computes the product hash from a byte array.
    /// </summary>
    /// <param name="product"></param>
    /// <returns></returns>
    static string ProductHash(Byte[] product)
    {
        // buffer3 refers to the caller's array itself, so copying buffer2 into it makes each round
        // hash the previous round's output.
        var buffer2 = new byte[product.Length];
        var buffer3 = product;

        // Build CRC Table
        var table = new ulong[256];
        var poly = (UInt64)3988292384;
        BuildCRCTable(table, poly);

        var ulCRC = (UInt64)2938327934;

        // Process every buffer
        for (UInt64 ulBuffers = 0; ulBuffers < compactX; ulBuffers++)
        {
            // The returned CRC is not used; only the per-byte values written into buffer2 carry
            // into the result. Every round starts from the same initial value.
            PartialHash(ulCRC, buffer3, buffer2, table);
            buffer2.CopyTo(buffer3, 0);

        }


        var result = "";
        for (var i = 0; i < compactP; i++)
        {
            // Emits the low nibble before the high one, so a byte of 60 (0x3C) becomes "c3".
            result = result + CompactHex((byte)(buffer2[i] % 16));     // Lower digit
            result = result + CompactHex((byte)(buffer2[i] / 16));      // Higher digit
        }

        return result;

    }
    static void BuildCRCTable(UInt64[] table, UInt64 poly)
    {
        // Loop for each table byte 
        for (UInt64 i = 0; i < 256; i++)
        {
            UInt64 cur = i;
            for (UInt64 j = 0; j < 8; j++)
            {
                // Shifts right eight times per entry and applies the polynomial whenever the
                // dropped bit is 1, giving a right-shifting (reflected) lookup table of 256
                // entries.
                if ((cur % 2) == 1) cur = poly ^ (cur >> 1);
                else cur = cur >> 1;
            }
            table[i] = cur;
        }
    }
    static UInt64 PartialHash(UInt64 ulInitial, byte[] abyInput, byte[] abyResult, UInt64[] table)
    {
        // Inverting before and after the loop is the usual CRC pre- and post-conditioning; values
        // stay within 32 bits because the table entries and the shifted CRC do.
        var ulCRC = ulInitial ^ 0xffffffff;

        // For each input byte update the CRC 1 byte at a time
        for (UInt32 i = 0; i < abyInput.Length; i++)
        {
            ulCRC = table[(ulCRC ^ abyInput[i]) % 256] ^ (ulCRC >> 8);
            // Stores the low byte of the running CRC after each input byte, filling the result
            // from the end backwards, so the last byte processed lands at index 0.
            abyResult[abyInput.Length - i - 1] = (byte)(ulCRC % 256);
        }
        return ulCRC ^ 0xffffffff;

    }

    static char CompactHex(byte val)
    {
        // Convert byte value to hex character
        if (val < 10) return (char)(val + '0');
        // 'W' is 10 below 'a', so values 10 to 15 map to the lowercase letters 'a' to 'f'.
        return (char)(val + 'W');
    }

    /// <summary>
    /// Gets the machine ID.
    /// </summary>
    /// <returns></returns>
    internal static string GetMachineId()
    {
        // Trimming and upper-casing make the ID independent of case and surrounding spaces in the
        // machine name.
        var name = Environment.MachineName.Trim().ToUpper();
        using (var sha1 = SHA1.Create())
        {
            var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(name));
            // Takes the first four hash bytes in big-endian order; for example, bytes 01 02 03 04
            // give 16909060.
            var value = ((UInt32)hash[0] << 24) + ((UInt32)hash[1] << 16) + ((UInt32)hash[2] << 8) + hash[3];
            return value.ToString();
        }
    }

    internal void StartTrial()
    {
        TrialExpiry = DateTime.Now.AddDays(30);
        // Stores the expiry as its tick count in decimal, encrypted, which is the exact form that
        // LoadLicense decrypts and parses with Convert.ToInt64.
        EncryptedTrialExpiry = EncryptString(TrialExpiry.Ticks.ToString());
        // An empty key makes IsProfessional return false for a trial.
        ProductKey = String.Empty;
    }

    /// <summary>
    /// Encrypts a string.
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    internal static string EncryptString(string value)
    {
        using (var ms = new MemoryStream())
        {
            var cs = new CryptoStream(ms, TripleDESCrypto(true), CryptoStreamMode.Write);
            var buffer = Encoding.UTF8.GetBytes(value);
            cs.Write(buffer, 0, buffer.Length);
            // Writes the final padded block before the stream's bytes are read; without it the
            // last block would be missing from the output.
            cs.FlushFinalBlock();
            return System.Convert.ToBase64String(ms.ToArray());
        }
    }

    /// <summary>
    /// Decrypts a string.
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    internal static string DecryptString(string value)
    {
        var buffer = Convert.FromBase64String(value);

        using (var ms = new MemoryStream(buffer))
        {
            var cs = new CryptoStream(ms, TripleDESCrypto(false), CryptoStreamMode.Read);
            // Block padding means the plaintext is never longer than the ciphertext, so this
            // buffer always has room for the whole result.
            var finalBuffer = new byte[buffer.Length + 8];
            var count = 0;
            var readCount = -1;
            while (readCount != 0)
            {
                // Reads until the stream returns 0, since a single Read may return fewer bytes
                // than are available.
                count += readCount = cs.Read(finalBuffer, count, finalBuffer.Length - count);
            }
            return Encoding.UTF8.GetString(finalBuffer, 0, count);
        }
    }

    static ICryptoTransform TripleDESCrypto(bool encrypting)
    {
        using (var tdes = TripleDES.Create())
        {
            var byKey = Encoding.ASCII.GetBytes("PLACEHOLDER_KEY!");
            var byIV = Encoding.ASCII.GetBytes("IV_PLACE");
            // Both directions use the same fixed key and IV, so DecryptString reverses
            // EncryptString across runs and machines.
            return encrypting
                       ? tdes.CreateEncryptor(byKey, byIV)
                       : tdes.CreateDecryptor(byKey, byIV);
        }
    }

    ///<summary>
    /// Writes this user license to disk.
    /// </summary>
    internal string Save()
    {
        // DataContractSerializer writes the internal properties marked with DataMember, which
        // covers all eight of them, both expiry forms included.
        DataContractSerializer serializer = new DataContractSerializer(typeof(License));
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.CheckCharacters = false;
        settings.NewLineHandling = NewLineHandling.Entitize;

        string licensePath = GetLicenseFilePath();

        // FileMode.Create replaces an existing license file of the same name.
        using (FileStream stream = new FileStream(licensePath, FileMode.Create))
        {
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                serializer.WriteObject(writer, this);
            }
        }
        return licensePath;
    }

    /// <summary>
    /// Determines if a user license exists.
    /// </summary>
    /// <param name="asm"></param>
    /// <param name="path"></param>
    /// <returns></returns>
    internal static bool TryGetLicensePath(Assembly asm, ref String path)
    {
        var companyAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyProductAttribute));
        var ver = asm.GetName().Version;
        var conf = (AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(asm, typeof(AssemblyConfigurationAttribute));
        
        var apath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";
        var aname = companyAttribute.Product + " " + ver.Major + "." + ver.Minor;

        path = apath + Path.DirectorySeparatorChar + aname + ".lic";
        // Only reports whether the file exists; the folder is not created here, unlike in
        // GetLicenseFilePath.
        return File.Exists(path);
    }

    /// <summary>
    /// Returns a collection of License found on disk.
    /// </summary>
    /// <returns></returns>
    internal static List<License> LoadAllLicenses() 
    {
        var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "Briderix Communications";
        
        // Get all of the license files in that directory
        var files = Directory.GetFiles(path, "*.lic");
        
        // Create a list to store the licenses.
        var licenses = new List<License>();
        // Files that fail to open or deserialize are skipped silently. Unlike LoadLicense, no
        // machine or expiry checks are made here.
        foreach (var file in files)
        {
            try
            {
                var serializer = new DataContractSerializer(typeof(License));
                License license;
                using (var stream = File.OpenRead(file))
                {
                    license = (License)serializer.ReadObject(stream);
                }
                licenses.Add(license);
            }
            catch { }
        }
        return licenses;
    }

    /// <summary>
    /// Reads a user license from disk.
    /// </summary>
    /// <param name="asm"></param>
    internal static License LoadLicense(Assembly asm)
    {
        var path = "";
        if (!License.TryGetLicensePath(asm, ref path)) 
            throw new BriderixLicenseException("No developer license found. You may be missing the runtime .lic file. Use the Briderix License Manager or dotnet-dartlicense .NET tool to activate a developer license.");

        License info;
        var serializer = new DataContractSerializer(typeof(License));
        using (var stream = File.OpenRead(path))
        {
            info = (License)serializer.ReadObject(stream);
        }

        // A license file copied from another machine fails here, because the ID is derived from
        // the machine name.
        if (info.MachineId != GetMachineId())
            throw new BriderixLicenseException("Could not deserialize the developer license at:"+path+". Use the Briderix License Manager or dotnet-dartlicense .NET tool to re-activate a developer license.");
        // Only trial licenses have an encrypted expiry; an empty or whitespace value skips the
        // expiry check.
        if (!String.IsNullOrWhiteSpace(info.EncryptedTrialExpiry))
        {
            // Compares local-time tick counts, the same clock StartTrial used when it set the
            // expiry.
            if (Convert.ToInt64(DecryptString(info.EncryptedTrialExpiry)) < DateTime.Now.Ticks)
                throw new BriderixLicenseException("30-day trial license has expired.");
        }
        return info;
    }

    /// <summary>
    /// Determines if the product key's part number ends with "P".
    /// </summary>
    /// <returns></returns>
    internal bool IsProfessional()
    {
        if (String.IsNullOrEmpty(ProductKey)) return false;
        // Only the first dash-separated part is checked, for example "3550P-6.1" gives true.
        var part = ProductKey.Split('-')[0];
        return part.EndsWith("P");
    }
}
