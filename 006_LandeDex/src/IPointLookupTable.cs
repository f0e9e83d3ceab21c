/// <summary>
/// Table of dlxhp points, read by index and sized by Size.
/// </summary>
internal interface IPointLookupTable
{
    int Size { get; }

    dlxhp Lookup(int index);
}
