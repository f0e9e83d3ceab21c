using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Xml;
using Briderix.Common;
using LandeDex;

/// <summary>
/// Internal class used to manage runtime licenses.
/// </summary>
internal class ProductLicense
   {
   private bool licensed;

   internal bool IsActivated
      {
      get => licensed;
      set => licensed = value;
      }

   // *** Constructors ***

   /// <summary>
   /// Create a new ProductLicense object from a runtime license.
   /// </summary>
   internal ProductLicense(string runtimeLicense)
      {
      // Any validation exception propagates, so no instance is created and IsActivated is never
      // false after construction.
      try
         {
         ValidateProductKey(runtimeLicense);
         }
      catch
         {
         throw;
         }

      IsActivated = true;
      }

   /// <summary>
   /// Parse the information in the license key.
   /// </summary>
   /// <param name="licenseKey">The license key.</param>
   /// <returns></returns>
   protected string[] ParseProductKey(string licenseKey)
      {
      var match = licenseKey.Split('-');
      // At least five dash-separated parts are required; ValidateProductKey reads indexes 0, 1 and
      // 3.
      if (match.Length < 5)
         {
         var sb = new System.Text.StringBuilder();

         // Lists each part in the message, e.g. "a-b" gives "Part [0] :a" and "Part [1] :b".
         for (int i = 0; i < match.Length; i++)
            {
            sb.Append("Part [");
            sb.Append(i); ;
            sb.Append("] :");
            sb.AppendLine(match[i]);
            }

         var partInformation = sb.ToString();
         sb = null;
         throw new BriderixLicenseException(string.Format("There was an error parsing.\r\n Product License: {0}\r\n{1}", licenseKey, partInformation));
         }

      return match;
      }

   protected string[] ValidateProductKey(string runtimeLicense)
      {
      var match = ParseProductKey(runtimeLicense);

      // Make sure the license matches
      var productPart = LicenseStore.GetPrefixCode();

      // Case-insensitive prefix match, so both "3010" and "3010P" pass for the prefix "3010".
      if (!match[0].StartsWith(productPart, StringComparison.OrdinalIgnoreCase))
         {
         throw new BriderixLicenseException(string.Format("The runtime license {0} is for another product.", runtimeLicense));
         }

      // Check the version...
      var version = Assembly.GetExecutingAssembly().GetName().Version;
      var temp = new Version(match[1]);

      // Assemblies with major version 1 skip the version check; otherwise major and minor must
      // both equal the key's part 1.
      if (version.Major != 1)
         {
         if (version.Major != temp.Major || version.Minor != temp.Minor)
            {
            throw new BriderixLicenseException("The product license is for another version of the product.");
            }
         }

      // Make sure the correct checksum id is generated...
      if (match[3] != ComputeKeyHash(match))
         {
         throw new BriderixLicenseException("The product license is invalid.");
         }

      return match;
      }

   /// <summary>
   /// Generates a CheckSum id for the uid passed in-
   /// algorithm can be changed as needed...
   /// </summary>
   /// <param name="match">the matching string array</param>
   /// <returns>checksum id string</returns>
   protected string ComputeKeyHash(string[] match)
      {
      // Creates binary array for the first three parts of the key
      var inBytes = System.Text.Encoding.ASCII.GetBytes(string.Format("{0}-{1}-{2}", match[0], match[1], match[2]));

      return ComputeChecksumHex(inBytes);
      }

   /// <summary>
   /// Computes the CRC32 checksum using the CRC32 algorithm...
   /// </summary>
   /// <param name="inBytes">binary array to compute CRC32 from</param>
   /// <returns>string representation of CRC32 code</returns>
   protected string ComputeChecksumHex(byte[] inBytes)
      {
      // customizable constants
      var passInitialValue = 2938327934u;
      var outBytes = new byte[inBytes.Length];
      // inArray is the caller's array, so each pass overwrites the bytes passed in.
      var inArray = inBytes;

      var crcTable = new uint[256];

      CreateChecksumTable(crcTable);

      string hashID;

      // compute checksum: multiple passes
      for (ulong i = 0; i < passes; i++)
         {
         Crc(passInitialValue, inArray, outBytes, crcTable);

         // outBytes is the final output
         // inArray is the input for next iteration
         outBytes.CopyTo(inArray, 0);
         }

      // create hex string from output...
      hashID = string.Empty;
      // Three bytes become six lowercase hex chars, low nibble first; e.g. 0x3A yields "a3".
      for (int i = 0; i < hexLength; i++)
         {
         // Reads outBytes[0..2], so the input must be at least 3 bytes; the "x-y-z" format always
         // gives 5 or more.
         hashID += ByteToHex((byte)(outBytes[i] % 16));
         hashID += ByteToHex((byte)(outBytes[i] / 16));
         }

      return hashID;
      }

   /// <summary>
   /// Populate CRC32 checksum table
   /// </summary>
   /// <param name="crcTable">array where table will be populate</param>
   private void CreateChecksumTable(uint[] crcTable)
      {
      for (uint i = 0; i < 256; i++)
         {
         var crc = i;
         for (uint j = 0; j < 8; j++)
            {
            if (crc % 2 == 1)
               {
               crc = 3988292384u ^ (crc >> 1);
               }
            else
               {
               crc = crc >> 1;
               }
            }

         crcTable[i] = crc;
         }
      }

   private ulong Crc(ulong initialValue, byte[] inArray, byte[] b, uint[] crcTable)
      {
      var tmp = initialValue ^ 4294967295u;
      for (uint i = 0; i < inArray.Length; i++)
         {
         tmp = crcTable[(tmp ^ inArray[i]) % 256] ^ tmp >> 8;
         // Output bytes are written in reverse input order.
         b[inArray.Length - i - 1] = (byte)(tmp % 256);
         }

      return tmp ^ 4294967295u;
      }

   /// <summary>
   /// Returns char representation of byte hex value...
   /// i.e. ByteToHex((byte) 11) = 'b'
   /// </summary>
   /// <param name="b">byte to get char for</param>
   /// <returns>char representation of byte hex value</returns>
   private char ByteToHex(byte b)
      {
      if (b < 10)
         {
         return (char)(b + 48);
         }

      // 10 to 15 map to 'a' to 'f'; e.g. 11 + 87 = 98 = 'b'.
      return (char)(b + 55 + 32);
      }

   /// <summary>
   /// Verifies the specified data.
   /// </summary>
   /// <param name="data">The data.</param>
   /// <exception cref="System.Exception"></exception>
   internal static void VerifySignature(string data)
      {
      RSAParameters deserializedRSAParameters;
      using (var resourceStream = GetPublicKeyStream())
         {
         deserializedRSAParameters = ReadRsaParameters(resourceStream);
         }

      using (var rsaCSP = RSA.Create(deserializedRSAParameters))
         {
         rsaCSP.ImportParameters(deserializedRSAParameters);
         using (var sha256 = SHA256.Create())
            {
            //// read the license as a byte array:
            var inBuffer = Convert.FromBase64String(data);
            using (var ms = new MemoryStream(inBuffer))
               {
               //// read the length
               var lengthArray = new byte[4];
               // The blob starts with the signed part's length as 4 ASCII digits, e.g. "0128" is
               // 128 bytes, followed by the signed part and then the content.
               ms.Read(lengthArray, 0, 4);
               var length = int.Parse(System.Text.Encoding.UTF8.GetString(lengthArray));
               var signBuffer = new byte[length];
               var contentBuffer = new byte[inBuffer.Length - (length + 4)];

               //// read the signed content
               ms.Read(signBuffer, 0, signBuffer.Length);

               //// read the content
               ms.Read(contentBuffer, 0, contentBuffer.Length);

               //// decrypt the signed content
               signBuffer = DecryptPayload(signBuffer, contentBuffer);

               // The decrypted part is the signed data and the content bytes are the signature,
               // verified with SHA-256 and PKCS#1 padding.
               if (!rsaCSP.VerifyData(signBuffer, contentBuffer, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                  {
                  throw new Exception(string.Format("The runtime license {0} is invalid.", data));
                  }

               var match = System.Text.Encoding.UTF8.GetString(signBuffer).Split('-');

               var contentPart = match[0];

               // remove 'P' if any
               if (contentPart.EndsWith("P", StringComparison.Ordinal))
                  {
                  // Keeps only the first four chars, so "3010P" becomes "3010" and paid and unpaid
                  // keys compare equally.
                  contentPart = contentPart.Substring(0, 4);
                  }

               // E.g. "3010P-6.1-..." gives "3010-6.1", which must equal LicenseStore.GetKey().
               var key = string.Format("{0}-{1}", contentPart, match[1]);

               var assemblyKey = LicenseStore.GetKey();

               if (key != assemblyKey)
                  {
                  throw new BriderixLicenseException("Assembly product code/version <" + assemblyKey + "> does not match provided runtimeLicense <" + key + ">.");
                  }

               return;
               }
            }
         }
      }

   internal static Stream GetPublicKeyStream()
      {
      var entryAssembly = Assembly.GetExecutingAssembly();

      var codeAttribute = Attribute.GetCustomAttribute(entryAssembly, typeof(ProductCodeAttribute)) as ProductCodeAttribute
         ?? throw new InvalidOperationException("The product code could not be found.");
      // Resource name is "<assembly name>.keys.<product code>"; GetManifestResourceStream returns
      // null when no such resource is embedded.
      var resourceName = entryAssembly.GetName().Name + ".keys." + codeAttribute.ProductCode;
      return entryAssembly.GetManifestResourceStream(resourceName);
      }

   internal static byte[] DecryptPayload(byte[] signedData, byte[] contentData)
      {
      using (var ms = new MemoryStream(signedData))
         {
         var cs = new CryptoStream(ms, GetAlgorithm(false, contentData), CryptoStreamMode.Read);
         var data = new byte[signedData.Length + 8];
         int total = 0;
         int read = -1;
         while (read != 0)
            {
            total += read = cs.Read(data, total, data.Length - total);
            }

         // Trims the output to the bytes actually decrypted, unlike DecryptValue, which decodes a
         // range.
         var result = new byte[total];
         Array.Copy(data, 0, result, 0, total);
         return result;
         }
      }

   internal static RSAParameters ReadRsaParameters(Stream inStream)
      {
      var reader = XmlDictionaryReader.CreateTextReader(inStream, new XmlDictionaryReaderQuotas());
      var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(RSAParametersSerializable));
      // The second argument makes ReadObject check the root element name against the serializable
      // type first.
      if (!(serializer.ReadObject(reader, true) is RSAParametersSerializable rsaSerializable))
         {
         throw new InvalidOperationException("The runtime key could not be verified.");
         }

      reader.Close();

      return rsaSerializable.RSAParameters;
      }

   private static readonly int hexLength = 3;
   private static readonly ulong passes = 10;

   private static ICryptoTransform GetAlgorithm(bool encrypt, byte[] associatedData)
      {
      using (var tripleDES = TripleDES.Create())
         {
         if (associatedData.Length < 24)
            {
            throw new Exception("Invalid runtime signature.");
            }

         // The first 16 bytes give the key and the next 8 the IV; any bytes after 24 are ignored.
         var key = new byte[16];
         var iv = new byte[8];
         Array.Copy(associatedData, 0, key, 0, 16);
         Array.Copy(associatedData, 16, iv, 0, 8);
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
   }
