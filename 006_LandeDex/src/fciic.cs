/// <summary>
/// Keeps the fcihp given at construction; lwbfd passes it to target.ypqim and returns whatever that
/// call returns.
/// </summary>
internal class fciic : fciia
{
    internal readonly fcihp mfovv;

    internal fciic(fcihp value)
    {
        mfovv = value;
    }

    public virtual fcihu lwbfd(fcihu target)
    {
        return target.ypqim(mfovv);
    }
}
