/// <summary>
/// IDigest with DoFinal and DoOutput overloads that take an explicit length.
/// </summary>
public interface IXof : IDigest
{
    int DoFinal(byte[] output, int offset, int length);

    int DoOutput(byte[] output, int offset, int length);
}
