using System;
using System.Collections;
using System.Text;
using System.Security.Cryptography;

/// <summary>
/// Registry of the supported symmetric ciphers.
/// </summary>
internal class CipherRegistry
{
        /// <summary>
        /// Describes a supported cipher.
        /// </summary>
        internal class CipherInfo
        {
                /// <summary>
                /// The name is matched exactly and case-sensitively by FindCipher.
                /// </summary>
                internal String Name;
                /// <summary>
                /// BlockSize and KeySize are in bytes; for example, aes256-cbc uses 16-byte blocks
                /// and a 32-byte key.
                /// </summary>
                internal int BlockSize;
                internal int KeySize;

                /// <summary>
                /// Initializes a new instance of the <see cref="CipherRegistry.CipherInfo"/> class.
                /// </summary>
                /// <param name="name">The name.</param>
                /// <param name="block_size">Size of the block.</param>
                /// <param name="key_size">Size of the key.</param>
                public CipherInfo(String name, int block_size, int key_size)
                {
                        Name = name;
                        BlockSize = block_size;
                        KeySize = key_size;
                }
        }

        /// <summary>
        /// Filled once by the static constructor; its order is the order SupportedCiphers reports.
        /// </summary>
        internal static ArrayList Ciphers;

        /// <summary>
        /// Gets the algorithms.
        /// </summary>
        /// <value>The algorithms.</value>
        public static String[] SupportedCiphers
        {
                get
                {
                        // A fresh array is built on each call, so callers can change it without
                        // affecting the registry.
                        String[] arr = new String[Ciphers.Count];
                        for (int j = 0; j < Ciphers.Count; j++)
                        {
                                CipherInfo def = (CipherInfo)Ciphers[j];
                                StringBuilder sb = new StringBuilder(def.Name);
                                arr[j] = sb.ToString();
                        }
                        return arr;
                }
        }

        /// <summary>
        /// Checks that every algorithm in the array is supported.
        /// </summary>
        /// <param name="algorithms">The algorithms.</param>
        public static void ValidateCiphers(String[] algorithms)
        {
                // FindCipher is called only for its exception, so the first unknown name throws
                // ArgumentException. An empty array passes.
                for (int i = 0; i < algorithms.Length; i++)
                {
                        FindCipher(algorithms[i]);
                }
        }

        /// <summary>
        /// Get a cipher transform given the algorithm name, the key and the IV.
        /// </summary>
        /// <param name="name">Algorithm name ending in "-cbc" or "-ctr".</param>
        /// <param name="encrypt">if set to <c>true</c> [encrypt].</param>
        /// <param name="key">The key.</param>
        /// <param name="iv">IV.</param>
        /// <param name="provider">The provider.</param>
        /// <returns>an instance ready for encrypting or decrypting.</returns>
        /// <exception cref="System.ArgumentException">Cannot instantiate  + name</exception>
        public static ICipherTransform CreateCipher(String name, bool encrypt, byte[] key, byte[] iv, SymmetricAlgorithm provider)
        {
                try
                {
                        SymmetricCipherEngine aes = new SymmetricCipherEngine();

                        // Only the suffix selects the mode; the prefix is not inspected here. Key
                        // and IV lengths must already match what GetKeySize and GetBlockSize
                        // report for the name.
                        if (name.EndsWith("-cbc"))
                        {
                                aes.Initialize(encrypt, key, provider);
                                // For CBC the engine runs in the requested direction, because
                                // decryption needs the inverse block transform.
                                return new CbcCipher(aes, iv, encrypt);
                        }
                        else if (name.EndsWith("-ctr"))
                        {
                                // CTR always runs the block cipher forward, so the engine is set
                                // up for encryption even when decrypting.
                                aes.Initialize(true, key, provider);
                                return new CtrMode(aes, iv);
                        }
                        else
                        {
                                throw new ArgumentException("Cannot instantiate " + name);
                        }

                }
                catch (Exception e)
                {
                        // This also catches the ArgumentException thrown just above, so every
                        // failure reaches the caller as ArgumentException naming the algorithm.
                        throw new ArgumentException("Cannot instantiate " + name, e);
                }
        }

        /// <summary>
        /// Gets the selected algorithm.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The cipher.</returns>
        /// <exception cref="System.ArgumentException">Unknown algorithm  + name</exception>
        private static CipherInfo FindCipher(String name)
        {
                for (int i = 0; i < Ciphers.Count; i++)
                {
                        CipherInfo def = (CipherInfo)Ciphers[i];
                        // The first exact match wins, so a duplicate name would shadow later
                        // entries.
                        if (def.Name.Equals(name))
                        {
                                return def;
                        }
                }
                throw new ArgumentException("Unknown algorithm " + name);
        }

        /// <summary>
        /// Gets the size of the data block.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public static int GetBlockSize(String name)
        {
                // Unknown names throw ArgumentException instead of returning a size.
                return FindCipher(name).BlockSize;
        }

        /// <summary>
        /// Gets the size of the key.
        /// </summary>
        /// <param name="c">The c.</param>
        /// <returns></returns>
        public static int GetKeySize(String c)
        {
                return FindCipher(c).KeySize;
        }

        static CipherRegistry()
        {
                Ciphers = ArrayList.Synchronized(new ArrayList(10));
                // Each name carries its mode suffix, which CreateCipher uses to choose CBC or CTR.
                Ciphers.Add(new CipherInfo("aes128-cbc", 16, 16));
                Ciphers.Add(new CipherInfo("3des-cbc", 8, 24));
                Ciphers.Add(new CipherInfo("aes192-cbc", 16, 24));
                Ciphers.Add(new CipherInfo("aes256-cbc", 16, 32));
                Ciphers.Add(new CipherInfo("aes128-ctr", 16, 16));
                Ciphers.Add(new CipherInfo("3des-ctr", 8, 24));
                Ciphers.Add(new CipherInfo("aes192-ctr", 16, 24));
                Ciphers.Add(new CipherInfo("aes256-ctr", 16, 32));
        }
}
