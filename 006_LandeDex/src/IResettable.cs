/// <summary>
/// Something that can be returned to a starting state by calling Reset.
/// </summary>
internal interface IResettable
{
    void Reset();
}
