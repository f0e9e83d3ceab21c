/// <summary>
/// Keeps the fcihp given at construction; lwbfd passes it to target.ypqin, not ypqim, and returns
/// that call's result.
/// </summary>
internal class fciid : fciia
{

    internal readonly fcihp pdnrb;

    internal fciid(fcihp value)
    {
        pdnrb = value;
    }

    public virtual fcihu lwbfd(fcihu target)
    {
        return target.ypqin(pdnrb);
    }
}
