/*
 * Encodes or decodes a byte range or a string into a Stream.
 */
using System.IO;

public interface IEncoder
{
    int Encode(byte[] data, int offset, int length, Stream output);

    int Decode(byte[] data, int offset, int length, Stream output);
    
    int DecodeString(string data, Stream output);
}
