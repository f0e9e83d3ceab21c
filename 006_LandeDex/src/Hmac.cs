using System;
using System.Security.Cryptography;

/// <summary>
/// Computes a hash-based message authentication code (HMAC) on top of an underlying digest.
/// </summary>
internal sealed class HmacDigest : DigestBase
{
    /// <summary>
    /// The inner and outer hashes both run on this one digest, one after the other.
    /// </summary>
    internal DigestBase Inner;
    internal byte[] InnerPad;
    internal byte[] OuterPad;
    /// <summary>
    /// Sized to the full digest; it holds the hashed long key, then the inner result, then the
    /// outer result.
    /// </summary>
    internal byte[] KeyBuffer;
    internal int OutputLength;

    /// <summary>
    /// Gets the length of the produced MAC
    /// </summary>
    public int DigestLength
    {
        get
        {
            return (OutputLength);
        }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="hasher"></param>
    /// <param name="key"></param>
    /// <param name="algSize"></param>
    public HmacDigest(DigestBase hasher, byte[] key, int algSize)
    {
        this.Inner = hasher;
        // May be shorter than the digest, e.g. 12 for the -96 names; Finish copies only that many
        // leading bytes.
        this.OutputLength = algSize;

        this.KeyBuffer = new byte[hasher.DigestLength];
        this.InnerPad = new byte[BlockLength];
        this.OuterPad = new byte[BlockLength];

        // Keys longer than a block are hashed first. For example, a 100-byte key with a 64-byte
        // block becomes a 32-byte SHA-256 digest.
        if (key.Length > BlockLength)
        {
            hasher.Reset();
            hasher.Update(key);
            hasher.Finish(KeyBuffer);
            key = KeyBuffer;
        }

        // Bytes beyond the key stay zero, so short keys are zero-padded to the block.
        Array.Copy(key, 0, InnerPad, 0, key.Length);
        Array.Copy(key, 0, OuterPad, 0, key.Length);

        // The whole block is XORed, including the zero padding, with 0x36 for the inner pad and
        // 0x5c for the outer pad.
        for (int i = 0; i < BlockLength; i++)
        {
            InnerPad[i] ^= 0x36;
            OuterPad[i] ^= 0x5c;
        }

        // The inner hash is primed with the inner pad so message bytes can be fed right away.
        hasher.Update(InnerPad);
    }

    /// <summary>
    /// Gets the internal block size
    /// </summary>
    public int BlockLength
    {
        get
        {
            return (Inner.BlockLength);
        }
    }

    /// <summary>
    /// Adds a single byte to the MAC
    /// </summary>
    public void Update(byte b)
    {
        Inner.Update(b);
    }

    /// <summary>
    /// Adds a buffer to the MAC
    /// </summary>
    public void Update(byte[] buffer)
    {
        Inner.Update(buffer);
    }

    /// <summary>
    /// Adds part of a buffer to the MAC
    /// </summary>
    public void Update(byte[] buffer, int start, int length)
    {
        Inner.Update(buffer, start, length);
    }

    /// <summary>
    /// Resets the hasher
    /// </summary>
    public void Reset()
    {
        Inner.Reset();
        // Restarting must prime the inner pad again, just as the constructor does.
        Inner.Update(InnerPad);
    }

    /// <summary>
    /// Finalize the hash
    /// </summary>
    /// <param name="hash"></param>
    public void Finish(byte[] hash)
    {
        // Finalize inner hash
        Inner.Finish(KeyBuffer);

        // Outer hash over the outer pad and the inner hash
        Inner.Update(OuterPad);
        // Outer hash over the outer pad followed by the inner result; KeyBuffer is then
        // overwritten with the outer result.
        Inner.Update(KeyBuffer);
        Inner.Finish(KeyBuffer);

        // The destination must be OutputLength bytes, not the digest length, e.g. 12 for
        // hmac-sha1-96.
        if (DigestLength != hash.Length)
        {
            throw new Exception("Hasher hash larger that destination buffer.");
        }

        Array.Copy(KeyBuffer, 0, hash, 0, DigestLength);

        // Re-initialize hasher
        Inner.Update(InnerPad);
    }
}

/// <summary>
/// Contains all the supported hashing algorithms supported by this library.
/// </summary>
internal sealed class HmacAlgorithm
{
    /// <summary>
    /// HMAC-SHA-2-512
    /// </summary>
    public const string HmacSha512Name = "hmac-sha2-512";

    /// <summary>
    /// HMAC-SHA-2-512-96
    /// </summary>
    public const string HmacSha512TruncatedName = "hmac-sha2-512-96";

    /// <summary>
    /// HMAC-SHA2-512-ETM
    /// </summary>
    public const string HmacSha512EtmName = "hmac-sha2-512-etm@openssh.com";

    /// <summary>
    /// HMAC-SHA2-256
    /// </summary>
    public const string HmacSha256Name = "hmac-sha2-256";

    /// <summary>
    /// HMAC-SHA2-256 ETM
    /// </summary>
    public const string HmacSha256EtmName = "hmac-sha2-256-etm@openssh.com";

    /// <summary>
    /// HMAC-SHA2-256-96
    /// </summary>
    public const string HmacSha256TruncatedName = "hmac-sha2-256-96";

    /// <summary>
    /// HMAC-SHA-1
    /// </summary>
    public const string HmacSha1Name = "hmac-sha1";

    /// <summary>
    /// HMAC-SHA-1-96
    /// </summary>
    public const string HmacSha1TruncatedName = "hmac-sha1-96";

    /// <summary>
    /// HMAC-MD5
    /// </summary>
    public const string HmacMd5Name = "hmac-md5";

    /// <summary>
    /// HMAC-MD5-96
    /// </summary>
    public const string HmacMd5TruncatedName = "hmac-md5-96";

    /// <summary>
    /// Algorithms
    /// </summary>
    public static readonly string[] SupportedAlgorithms =
    [
        HmacSha512EtmName,
        HmacSha256EtmName,

        HmacSha512Name,
        HmacSha256Name,
        HmacSha1Name,
        HmacSha1TruncatedName,
        HmacMd5Name,
        HmacMd5TruncatedName,
    ];

    private DigestBase hasher;
    private int macLength;
    private bool isEncryptThenMac;

    /// <summary>
    /// Only the two -etm names set this.
    /// </summary>
    internal bool EncryptThenMac
    {
        get { return isEncryptThenMac; }
    }

    /// <summary>
    /// Checks that every algorithm in the array is supported.
    /// </summary>
    /// <param name="algorithms"></param>
    public static void ValidateAlgorithms(string[] algorithms)
    {
        for (int i = 0; i < algorithms.Length; i++)
        {
            // Called only for its exception; the first unknown name throws.
            HmacAlgorithm.GetDigestLength(algorithms[i]);
        }
    }

    /// <summary>
    /// Gets the hash length, or number if bytes in the hash digest, for this algorithm
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public static int GetDigestLength(string name)
    {
        // Returns the full digest size even for -96 names, e.g. 20 for hmac-sha1-96, while
        // GetMacLength gives 12.
        switch (name)
        {

            case "hmac-md5":
            case "hmac-md5-96":
                return 16;
            case "hmac-sha1":
            case "hmac-sha1-96":
                return 20;
            case "hmac-sha2-256":
            case "hmac-sha2-256-etm@openssh.com":
            case "hmac-sha2-256-96":
                return 32;
            case "hmac-sha2-512":
            case "hmac-sha2-512-etm@openssh.com":
            case "hmac-sha2-512-96":
                return 64;
            default:
                throw new ArgumentException("Unknown algorithm " + name);
        }
    }

    /// <summary>
    /// Construct a new HMAC for the specified name and key
    /// </summary>
    /// <param name="name"></param>
    /// <param name="key"></param>
    public HmacAlgorithm(string name, byte[] key)
    {
        isEncryptThenMac = false;
        switch (name)
        {
            case "hmac-sha1-96":
                hasher = new HmacDigest(new DigestWriter(HashFactory.CreateSha1()), key, 12);
                break;
            case "hmac-md5-96":
                hasher = new HmacDigest(new DigestWriter(HashFactory.CreateMd5()), key, 12);
                break;
            case "hmac-sha2-256-96":
                hasher = new HmacDigest(new DigestWriter(HashFactory.CreateSha256()), key, 12);
                break;
            case "hmac-sha2-512-96":
                hasher = new HmacDigest(new DigestWriter(HashFactory.CreateSha512()), key, 12);
                break;
            case "hmac-md5":
                hasher = new HmacDigest(new DigestWriter(HashFactory.CreateMd5()), key, 16);
                break;
            case "hmac-sha1":
                hasher = new HmacDigest(new DigestWriter(HashFactory.CreateSha1()), key, 20);
                break;
            case "hmac-sha2-256":
                hasher = new HmacDigest(new DigestWriter(HashFactory.CreateSha256()), key, 32);
                break;
            case "hmac-sha2-256-etm@openssh.com":
                hasher = new HmacDigest(new DigestWriter(HashFactory.CreateSha256()), key, 32);
                isEncryptThenMac = true;
                break;
            case "hmac-sha2-512":
                hasher = new HmacDigest(new DigestWriter(HashFactory.CreateSha512()), key, 64);
                break;
            case "hmac-sha2-512-etm@openssh.com":
                hasher = new HmacDigest(new DigestWriter(HashFactory.CreateSha512()), key, 64);
                isEncryptThenMac = true;
                break;
            default:
                throw new ArgumentException("Unknown algorithm " + name);
        }
        // This is the possibly truncated output length, not the digest size.
        macLength = hasher.DigestLength;
    }

    public void WriteSequenceNumber(int i)
    {
        // Each MAC starts fresh with the 32-bit big-endian sequence number, so 5 adds 00 00 00 05.
        // Call this before Update for every packet.
        hasher.Reset(); // Reset the hash

        // Convert the the sequence number to bytes and add to hash
        hasher.Update((byte)(i >> 24));
        hasher.Update((byte)(i >> 16));
        hasher.Update((byte)(i >> 8));
        hasher.Update((byte)i);
    }

    public void Update(byte[] buffer, int start, int length)
    {
        hasher.Update(buffer, start, length);
    }

    public void Finish(byte[] buffer)
    {
        // The buffer must be exactly GetMacLength() bytes, or HmacDigest throws.
        hasher.Finish(buffer);
    }

    /// <summary>
    /// Get the length of the message authentication code (MAC) this
    /// Hmac returns.
    /// </summary>
    /// <returns></returns>
    public int GetMacLength()
    {
        return macLength;
    }
}
