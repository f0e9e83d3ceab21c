/// <summary>
/// Translates bytes between buffers in both directions. Separate calls report the encoded and
/// decoded block sizes.
/// </summary>
public interface ITranslator
{
    int GetEncodedBlockSize();

    int Encode(byte[] input, int inputOffset, int length, byte[] output, int outputOffset);

    int GetDecodedBlockSize();

    int Decode(byte[] input, int inputOffset, int length, byte[] output, int outputOffset);
}
