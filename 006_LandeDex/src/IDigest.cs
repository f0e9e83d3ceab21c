/// <summary>
/// Digest contract: feed bytes with Update or BlockUpdate, then DoFinal writes at offset. Reset
/// restarts it.
/// </summary>
public interface IDigest
{
    string AlgorithmName
    {
        get;
    }

    int GetDigestSize();

    int GetByteLength();

    void Update(byte input);

    void BlockUpdate(byte[] input, int offset, int length);

    int DoFinal(byte[] output, int offset);

    void Reset();
}
