/// <summary>
/// Receives one block, read from a byte array at an offset.
/// </summary>
internal interface IBlockSink
{
    void WriteBlock(byte[] data, int offset);
}
