/*
 * Block cipher contract: Init with direction, key and algorithm, then process blocks of BlockSize.
 */
using System.Security.Cryptography;

internal interface IBlockCipher
{
    int BlockSize
    {
        get;
    }
    void Init(bool forEncryption, byte[] key, SymmetricAlgorithm algorithm);

    void ProcessBlock(byte[] input, int inputOffset, byte[] output, int outputOffset);
}
