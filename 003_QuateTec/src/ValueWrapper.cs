/// <summary>
/// Holds one hv value, set at construction and exposed read-only.
/// </summary>
class ValueWrapper : CipherProcessor<hv>
{
    private readonly hv value;
    internal ValueWrapper(hv a)
    {
        value = a;
    }
    public hv Value
    {
        get
        {
            return value;
        }
    }
}
