/// <summary>
/// Hash contract giving digest and block sizes. Update bytes, then DoFinal fills output.
/// </summary>
internal interface IHashFunction
{
    int DigestSize
    {
        get;
    }
    int BlockSize
    {
        get;
    }

    void Update(byte input);

    void Update(byte[] input);

    void Update(byte[] input, int offset, int length);

    void Reset();

    void DoFinal(byte[] output);
}
