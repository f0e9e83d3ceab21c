using System;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Math;

/// <summary>
/// Collects written data and hashes it with the wrapped hash algorithm when finished.
/// </summary>
internal class DigestWriter : DigestBase
{
    /// <summary>
    /// All input is kept in memory and hashed only in Finish, so memory grows with the data
    /// written.
    /// </summary>
    private MemoryStream data;
    private System.Security.Cryptography.HashAlgorithm hasher;

    /// <summary>
    /// Gets the digest length in bytes
    /// </summary>
    public int DigestLength
    {
        get
        {
            // HashSize is in bits; SHA-256 gives 256 / 8 = 32 bytes.
            return (hasher.HashSize / 8);
        }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="hasher"></param>
    public DigestWriter(HashAlgorithm hasher)
    {
        this.hasher = hasher;
        Reset();
    }

    /// <summary>
    /// Gets the size of the internal block.
    /// </summary>
    public int InternalBlockSize
    {
        get
        {
            /* Crude test of the name of the hash algorithm */
            string name = hasher.GetType().Name.ToString();
            // Chosen by type-name substring: 64 for SHA-1, MD5 and SHA-256, otherwise 128.
            if (name.Contains("SHA1") || name.Contains("MD5"))
            {
                return (64);
            }
            if (name.Contains("SHA256"))
            {
                return (64);
            }
            else
            {
                return (128);
            }

        }
    }

    /// <summary>
    /// Start reading into a new memory stream
    /// </summary>
    public void Reset()
    {
        data = new MemoryStream();
    }

    /// <summary>
    /// Adds part of a buffer
    /// </summary>
    /// <param name="spool"></param>
    /// <param name="start"></param>
    /// <param name="length"></param>
    public void Update(byte[] spool, int start, int length)
    {
        data.Write(spool, start, length);
    }

    /// <summary>
    /// Adds a buffer
    /// </summary>
    /// <param name="buffer"></param>
    public void Update(byte[] buffer)
    {
        data.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Adds a single byte
    /// </summary>
    /// <param name="b"></param>
    public void Update(byte b)
    {
        data.WriteByte(b);
    }

    /// <summary>
    /// Adds a length-prefixed byte string
    /// </summary>
    /// <param name="b"></param>
    public void WriteBytes(byte[] b)
    {
        // A 4-byte big-endian length comes first; a 3-byte array writes 00 00 00 03 and then the
        // bytes.
        WriteUInt32(b.Length);
        Update(b);
    }

    /// <summary>
    /// Adds a big-endian 32-bit integer
    /// </summary>
    /// <param name="i"></param>
    public void WriteUInt32(int i)
    {
        // Most significant byte first; each cast keeps the low 8 bits, so 0x01020304 writes 01 02
        // 03 04.
        Update((byte)(i >> 24));
        Update((byte)(i >> 16));
        Update((byte)(i >> 8));
        Update((byte)i);
    }

    /// <summary>
    /// Adds a big integer as a length-prefixed byte string
    /// </summary>
    /// <param name="i"></param>
    public void WriteBigInteger(BigInteger i)
    {
        // ToByteArray gives signed big-endian bytes, adding a leading zero when the top bit is
        // set; for example, 128 becomes 00 80.
        WriteBytes(i.ToByteArray());
    }

    /// <summary>
    /// Hashes the collected data into the given buffer
    /// </summary>
    /// <param name="hash"></param>
    public void Finish(byte[] hash)
    {
        // Rewinds so ComputeHash reads everything written since Reset.
        data.Position = 0;
        byte[] dhash = hasher.ComputeHash(data);
        // The output buffer must match the digest size exactly.
        if (dhash.Length != hash.Length)
        {
            throw new Exception();
        }
        dhash.CopyTo(hash, 0);
        // The buffered data is dropped after each digest so the writer can be reused.
        Reset();
    }

    /// <summary>
    /// Final hash function
    /// </summary>
    /// <returns></returns>
    public byte[] ComputeDigest()
    {
        byte[] buf = new byte[DigestLength];
        Finish(buf);
        return (buf);
    }
}
