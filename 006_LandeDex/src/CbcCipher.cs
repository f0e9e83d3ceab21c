using System;
using System.Security.Cryptography;

/// <summary>
/// Implements the cipher block chaining (CBC) mode over a block cipher.
/// </summary>
internal class CbcCipher : ICipherTransform
{
    /// <summary>
    /// Only chaining state is added here; the wrapped cipher transforms one block per call and
    /// keeps its own key.
    /// </summary>
    private ICipherTransform cipher;
    private int blockLength;
    private bool encrypt;
    /// <summary>
    /// Holds the previous ciphertext block, or the IV before the first block, and is the chaining
    /// value in both directions.
    /// </summary>
    private byte[] whitener;
    private byte[] thisIV;

    /// <summary>
    /// Gets the length of the block.
    /// </summary>
    /// <value>The length of the block.</value>
    public int IvLength
    {
        get
        {
            return blockLength;
        }
    }

    /// <summary>
    /// Does nothing; the underlying cipher is already initialized.
    /// </summary>
    /// <param name="b">if set to <c>true</c> [b].</param>
    /// <param name="key">The key.</param>
    /// <param name="provider">The provider.</param>
    public void Initialize(
        bool b
        , byte[] key
        , SymmetricAlgorithm provider
        )
    {

    }

    /// <summary>
    /// Initializes a new CBC Mode cipher.
    /// </summary>
    /// <param name="cipher">Cipher to use.</param>
    /// <param name="iv">Initialization vector.</param>
    /// <param name="encrypt">If <code>true</code> encrypt else decrypt.</param>
    public CbcCipher(ICipherTransform cipher, byte[] iv, bool encrypt)
    {
        this.cipher = cipher;
        this.blockLength = cipher.IvLength;
        this.encrypt = encrypt;

        // The IV must be exactly one block long, because both XOR loops walk exactly blockLength
        // bytes of the chaining buffer.
        if (blockLength != iv.Length)
        {
            throw new ArgumentException("IV must be " + blockLength
                  + " bytes long. (currently " + iv.Length + ")");
        }

        this.whitener = new byte[blockLength];
        this.thisIV = new byte[blockLength];

        // The IV is copied, so later changes to the caller's array do not alter the chain.
        Array.Copy(iv, 0, whitener, 0, blockLength);
    }

    /// <summary>
    /// Encrypts.
    /// </summary>
    /// <param name="src">The source.</param>
    /// <param name="srcPos">The source position.</param>
    /// <param name="dest">The dest.</param>
    /// <param name="destPos">The dest position.</param>
    private void Encrypt(
        byte[] src,
        int srcPos,
        byte[] dest,
        int destPos
        )
    {
        for (int i = 0; i < blockLength; i++)
        {
            // The plaintext is XORed into the chaining value in place, so whitener becomes the
            // input block for the cipher.
            whitener[i] ^= src[srcPos + i];
        }

        cipher.TransformBlock(whitener, 0, dest, destPos);
        // Copying the output back makes this ciphertext the chaining value for the next block.
        Array.Copy(dest, destPos, whitener, 0, blockLength);
    }

    /// <summary>
    /// Decrypts.
    /// </summary>
    /// <param name="src">The source.</param>
    /// <param name="srcPos">The source position.</param>
    /// <param name="dest">The dest.</param>
    /// <param name="destPos">The dest position.</param>
    private void Decrypt(
        byte[] src,
        int srcPos,
        byte[] dest,
        int destPos
        )
    {
        // The ciphertext is saved before the transform because it may overwrite src when src and
        // dest overlap, and it is needed as the next chaining value.
        Array.Copy(src, srcPos, thisIV, 0, blockLength);
        cipher.TransformBlock(src, srcPos, dest, destPos);
        for (int i = 0; i < blockLength; i++)
        {
            dest[destPos + i] ^= whitener[i];
        }
        // Swapping the buffers makes the saved ciphertext the next chaining value without
        // allocating; the old buffer becomes scratch space for the next call.
        byte[] tmp = whitener;
        whitener = thisIV;
        thisIV = tmp;
    }

    /// <summary>
    /// Performs block transformation.
    /// </summary>
    /// <param name="src">Source.</param>
    /// <param name="srcPos">Starting offset of the source byte array.</param>
    /// <param name="dest">Destination.</param>
    /// <param name="destPos">Sarting offset of the destination byte array.</param>
    public void TransformBlock(
        byte[] src,
        int srcPos,
        byte[] dest,
        int destPos
        )
    {
        // The direction is fixed at construction, and each call handles exactly one block at the
        // given offsets.
        if (encrypt)
        {
            Encrypt(src, srcPos, dest, destPos);
            return;
        }
        Decrypt(src, srcPos, dest, destPos);
    }
}
